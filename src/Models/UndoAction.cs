/*
 * Pairs a type label with the affected object as one undo entry.
 */
namespace WindowCapture.Models
{
    public class UndoAction
    {
        public string Type;
        public object Item;

        public UndoAction(string type, object item)
        {
            Type = type;
            Item = item;
        }
    }
}
