/*
 * Drives the real settings and welcome dialogs in the test process and checks what ends up in
 * settings.ini under roaming AppData. A modal dialog blocks the test's call, so a WinForms Timer
 * ticking every 50 ms finds the open form in Application.OpenForms and clicks its button. Ticks
 * still arrive during the modal message loop on the same thread. Named finds controls by Name and
 * ButtonWithText finds buttons by caption. The Settings collection keeps these tests from
 * overlapping with others that change Settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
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

        /// <summary>
        /// Searches depth-first and returns the first button with that caption, or null if no
        /// button has it.
        /// </summary>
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
            // Clearing the flag makes ShowIfFirstRun open the window.
            Settings.FirstRunDone = false;
            var seen = new HashSet<Form>();
            using (var timer = new Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    foreach (var form in Application.OpenForms.OfType<WelcomeForm>().ToList())
                    {
                        seen.Add(form);
                        // Pressing "Начать" closes the modal window and lets ShowIfFirstRun
                        // return.
                        ButtonWithText(form, "Начать").PerformClick();
                    }
                };
                timer.Start();

                WelcomeForm.ShowIfFirstRun();
                Assert.True(Settings.FirstRunDone);
                // The flag is written to the file as FirstRunDone=1.
                Assert.Contains("FirstRunDone=1", File.ReadAllLines(IniPath));

                // Done once: the second call must not open the window again.
                WelcomeForm.ShowIfFirstRun();
            }
            // seen is a set of forms, so a single entry means the second call opened no window.
            Assert.Single(seen);
        }

        private static T Named<T>(Control root, string name) where T : Control
        {
            // Find searches all descendants; Single throws unless exactly one control has the
            // name.
            return (T)root.Controls.Find(name, true).Single();
        }

        [Fact]
        public void SaveWritesTheEditsToSettingsIni()
        {
            // The test starts from defaults saved to disk, so only the dialog's edits can change
            // the file.
            Settings.ResetDefaults();
            Settings.Save();
            using (var dialog = new SettingsDialog())
            using (var timer = new Timer { Interval = 50 })
            {
                dialog.Show();
                Named<DarkNumeric>(dialog, "CornerRadius").Value = 20;
                Named<CheckBox>(dialog, "ShowHints").Checked = false;

                // The swatch opens DarkColorPicker modally; the timer types a colour into it and
                // presses OK. Pure green survives the picker's HSB round trip exactly.
                timer.Tick += (s, e) =>
                {
                    foreach (var picker in Application.OpenForms.OfType<DarkColorPicker>().ToList())
                    {
                        picker.Controls.OfType<TextBox>().Single().Text = "#00FF00";
                        ButtonWithText(picker, "OK").PerformClick();
                    }
                };
                timer.Start();
                // This click returns only after the timer has filled in the picker and pressed OK.
                Named<Button>(dialog, "ArrowColor").PerformClick();

                ButtonWithText(dialog, "Сохранить").PerformClick();
            }

            string[] ini = File.ReadAllLines(IniPath);
            Assert.Contains("CornerRadius=20", ini);
            Assert.Contains("ShowHints=0", ini);
            // The colour is stored as eight hex digits of ARGB, with alpha FF first.
            Assert.Contains("ArrowColor=FF00FF00", ini);
        }

        [Fact]
        public void CancelAfterEditsAndDefaultsLeavesSettingsAsTheyWere()
        {
            Settings.ResetDefaults();
            Settings.CornerRadius = 30;
            Settings.Save();
            // The file text is captured after CornerRadius 30 is saved, so Cancel must leave it
            // byte for byte the same.
            string before = File.ReadAllText(IniPath);

            using (var dialog = new SettingsDialog())
            {
                dialog.Show();
                Named<DarkNumeric>(dialog, "DimAlpha").Value = 10;
                // "По умолчанию" resets only the dialog's controls, for example CornerRadius back
                // to 12. Settings itself keeps 30 and 120 until the dialog saves.
                ButtonWithText(dialog, "По умолчанию").PerformClick();
                Assert.Equal(12, Named<DarkNumeric>(dialog, "CornerRadius").Value);
                ButtonWithText(dialog, "Отмена").PerformClick();
            }

            Assert.Equal(30, Settings.CornerRadius);
            Assert.Equal(120, Settings.DimAlpha);
            Assert.Equal(before, File.ReadAllText(IniPath));
        }

        /// <summary>
        /// Each key maps to a hook code and a display name: 164, 162 and 160 are left Alt, Ctrl and
        /// Shift, and Q keeps its own code 81.
        /// </summary>
        [Theory]
        [InlineData(Keys.Menu, 164, "Alt")]
        [InlineData(Keys.ControlKey, 162, "Ctrl")]
        [InlineData(Keys.ShiftKey, 160, "Shift")]
        [InlineData(Keys.LWin, 91, "Win")]
        [InlineData(Keys.Q, 81, "Q")]
        public void CapturedKeyBecomesTheHookCode(Keys key, int code, string name)
        {
            Settings.ResetDefaults();
            // Zeroing the key and clearing its name makes the asserted values come from the
            // captured key alone.
            Settings.ActivationKey = 0;
            Settings.ActivationKeyName = "";
            try
            {
                using (var dialog = new SettingsDialog())
                {
                    dialog.Show();
                    // The key KeyCaptureDialog would return, fed to the dialog's handler for it.
                    typeof(SettingsDialog).GetMethod("SetCapturedKey", BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(dialog, new object[] { key });
                    ButtonWithText(dialog, "Сохранить").PerformClick();
                }

                Assert.Equal(code, Settings.ActivationKey);
                Assert.Equal(name, Settings.ActivationKeyName);
                // Saving also sets KeyBindings.CaptureKey, which is reset in finally so other
                // tests get the default.
                Assert.Equal(key, KeyBindings.CaptureKey);
                Assert.Contains("ActivationKey=" + code, File.ReadAllLines(IniPath));
            }
            finally
            {
                KeyBindings.ResetDefaults();
            }
        }
    }
}
