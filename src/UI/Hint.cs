/*
 * Holds one pair of strings, a gesture and the action it triggers, both set by the constructor.
 */
using System;
using System.Windows.Forms;

namespace WindowCapture.UI
{
    public class Hint
    {
        public string Gesture;
        public string Action;

        public Hint(string gesture, string action)
        {
            Gesture = gesture;
            Action = action;
        }
    }
}
