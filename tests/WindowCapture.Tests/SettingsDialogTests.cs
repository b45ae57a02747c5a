using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using WindowCapture.Models;
using WindowCapture.UI;
using Xunit;

namespace WindowCapture.Tests
{
    [Collection("Settings")]
    public class SettingsDialogTests
    {
        private static string IniPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WindowCapture", "settings.ini"); }
        }

        private static Button ButtonWithText(Control root, string text)
        {
            foreach (Control c in root.Controls)
            {
                if (c is Button && c.Text == text) return (Button)c;
                Button inner = ButtonWithText(c, text);
                if (inner != null) return inner;
            }
            return null;
        }

        [Fact]
        public void WelcomeShowsOnlyOnFirstRunAndRemembersIt()
        {
            Settings.FirstRunDone = false;
            var seen = new HashSet<Form>();
            using (var timer = new Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    foreach (var form in Application.OpenForms.OfType<WelcomeForm>().ToList())
                    {
                        seen.Add(form);
                        ButtonWithText(form, "Начать").PerformClick();
                    }
                };
                timer.Start();

                WelcomeForm.ShowIfFirstRun();
                Assert.True(Settings.FirstRunDone);
                Assert.Contains("FirstRunDone=1", File.ReadAllLines(IniPath));

                // Done once: the second call must not open the window again.
                WelcomeForm.ShowIfFirstRun();
            }
            Assert.Single(seen);
        }
    }
}
