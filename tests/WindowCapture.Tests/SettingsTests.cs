/*
 * Round-trips Settings and KeyBindings through settings.ini and keybindings.ini under
 * TestEnvironment.AppData. It checks that the files stay culture-neutral and that bad lines are
 * skipped. Dispose restores the culture, resets both classes, puts AudioVolume back to 0.85 and
 * deletes both files, so each test starts without them.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using WindowCapture.Models;
using Xunit;

namespace WindowCapture.Tests
{
    [Collection("Settings")]
    public class SettingsTests : IDisposable
    {
        static readonly string Dir = Path.Combine(TestEnvironment.AppData, "WindowCapture");
        readonly CultureInfo savedCulture = Thread.CurrentThread.CurrentCulture;

        public void Dispose()
        {
            Thread.CurrentThread.CurrentCulture = savedCulture;
            Settings.ResetDefaults();
            Settings.AudioVolume = 0.85f;
            KeyBindings.ResetDefaults();
            File.Delete(Path.Combine(Dir, "settings.ini"));
            File.Delete(Path.Combine(Dir, "keybindings.ini"));
        }

        [Fact]
        public void SaveThenLoadUnderCommaCultureKeepsValues()
        {
            // ru-RU uses a comma as the decimal mark. Save must still write "2.5", and Load must
            // read it back.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("ru-RU");
            Settings.ArrowWidth = 2.5f;
            Settings.AudioVolume = 0.3f;
            Settings.ArrowColor = Color.FromArgb(128, 1, 2, 3);
            Settings.BlurTintColor = Color.FromArgb(255, 250, 20, 10);
            Settings.Save();

            // Values are reset before Load, so the asserted values can only come from the file.
            Settings.ResetDefaults();
            Settings.AudioVolume = 0.85f;
            Settings.Load();

            Assert.Equal(2.5f, Settings.ArrowWidth);
            Assert.Equal(0.3f, Settings.AudioVolume);
            Assert.Equal(Color.FromArgb(128, 1, 2, 3).ToArgb(), Settings.ArrowColor.ToArgb());
            Assert.Equal(Color.FromArgb(255, 250, 20, 10).ToArgb(), Settings.BlurTintColor.ToArgb());
            // The file itself stays culture-neutral, so it reads the same on any machine.
            Assert.Contains("ArrowWidth=2.5", File.ReadAllLines(Path.Combine(Dir, "settings.ini")));
        }

        [Fact]
        public void LoadSkipsBadLinesAndReadsCommaDecimals()
        {
            // Under the invariant culture "0,25" is still read as 0.25.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            Settings.ResetDefaults();
            Directory.CreateDirectory(Dir);
            // Each bad line keeps its setting's default: ArrowColor stays 255,220,60,60 and
            // CornerRadius stays 12. The keyless "=5" is ignored. "TRUE" reads as true and "no" as
            // false, and DimAlpha after them is still applied.
            File.WriteAllLines(Path.Combine(Dir, "settings.ini"), new[]
            {
                "ArrowColor=zz",
                "AudioVolume=0,25",
                "=5",
                "CornerRadius=abc",
                "ShowHints=TRUE",
                "ShowWindowBorder=no",
                "DimAlpha=77"
            });
            // ShowHints starts false, so a true result shows the file's "TRUE" was read.
            Settings.ShowHints = false;

            Settings.Load();

            Assert.Equal(Color.FromArgb(255, 220, 60, 60).ToArgb(), Settings.ArrowColor.ToArgb());
            Assert.Equal(0.25f, Settings.AudioVolume);
            Assert.Equal(12, Settings.CornerRadius);
            Assert.True(Settings.ShowHints);
            Assert.False(Settings.ShowWindowBorder);
            Assert.Equal(77, Settings.DimAlpha);
        }

        /// <summary>
        /// Six digits give alpha 255, and eight digits put alpha in the first pair. A leading '#'
        /// is optional in both.
        /// </summary>
        [Theory]
        [InlineData("FF8000", 255, 255, 128, 0)]
        [InlineData("#102030", 255, 16, 32, 48)]
        [InlineData("80FF8000", 128, 255, 128, 0)]
        [InlineData("#00102030", 0, 16, 32, 48)]
        public void ColorFromHexReadsSixAndEightDigits(string hex, int a, int r, int g, int b)
        {
            Assert.Equal(Color.FromArgb(a, r, g, b).ToArgb(), Settings.ColorFromHex(hex).ToArgb());
        }

        [Fact]
        public void KeyBindingsSaveThenLoadKeepsValues()
        {
            // A Ctrl modifier combination and an extra mouse button both survive the round trip.
            // Undo, which is never set, keeps its default Z.
            KeyBindings.CaptureKey = Keys.F9;
            KeyBindings.CopyAndClose = Keys.Control | Keys.C;
            KeyBindings.DrawArrow = MouseButtons.XButton1;
            KeyBindings.Save();

            KeyBindings.ResetDefaults();
            KeyBindings.Load();

            Assert.Equal(Keys.F9, KeyBindings.CaptureKey);
            Assert.Equal(Keys.Control | Keys.C, KeyBindings.CopyAndClose);
            Assert.Equal(MouseButtons.XButton1, KeyBindings.DrawArrow);
            Assert.Equal(Keys.Z, KeyBindings.Undo);
        }
    }
}
