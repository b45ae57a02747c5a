using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using WindowCapture.Integration;
using WindowCapture.Models;
using WindowCapture.UI;
using Xunit;
using Timer = System.Windows.Forms.Timer;

namespace WindowCapture.Tests
{
    static class FormDriver
    {
        public static T Field<T>(object form, string name)
        {
            return (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        /// <summary>
        /// Pumps messages until done() holds or ten seconds pass. Under Xvfb without a window
        /// manager there is no active form, so UiThread.Post runs the form's callbacks on the
        /// pool thread at once.
        /// </summary>
        public static void PumpUntil(Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            while (!done() && clock.Elapsed < TimeSpan.FromSeconds(10))
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>Shows the form and pumps until its Shown handlers have run.</summary>
        public static void ShowAndWait(Form form)
        {
            bool shown = false;
            form.Shown += (s, e) => shown = true;
            form.Show();
            PumpUntil(() => shown);
        }

        public static Button ButtonWithText(Control root, string text)
        {
            foreach (Control c in root.Controls)
            {
                if (c is Button && c.Text == text) return (Button)c;
                Button inner = ButtonWithText(c, text);
                if (inner != null) return inner;
            }
            return null;
        }
    }

    /// <summary>The subscription service's answers come from a listener that refuses every key.</summary>
    [Collection("LicenseStore")]
    public class SubscriptionTests : IDisposable
    {
        const string Refusal = "Ключ отозван.";

        readonly string savedUrl = ServerBackend.BaseUrl;
        readonly string savedKey = LicenseInfo.Instance.Key;
        readonly CannedServer server = new CannedServer
        {
            StatusCode = 403,
            Body = "{\"error\":\"license_invalid\",\"message\":\"" + Refusal + "\"}"
        };

        public SubscriptionTests()
        {
            ServerBackend.BaseUrl = server.Url;
            LicenseInfo.Instance.Clear();
        }

        public void Dispose()
        {
            server.Dispose();
            ServerBackend.BaseUrl = savedUrl;
            LicenseInfo.Instance.Key = savedKey;
            LicenseInfo.Instance.Save();
        }

        [Fact]
        public void RefusedKeyIsRolledBackAndTheRefusalShown()
        {
            using (var form = new SubscriptionForm())
            {
                FormDriver.ShowAndWait(form);
                var lnkManual = FormDriver.Field<LinkLabel>(form, "lnkManual");
                typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(lnkManual, new object[] { EventArgs.Empty });
                var txtKey = FormDriver.Field<TextBox>(form, "txtKey");
                var btnApplyKey = FormDriver.Field<Button>(form, "btnApplyKey");
                var lblStatus = FormDriver.Field<Label>(form, "lblStatus");

                // Shorter than 8 characters: refused on the spot, nothing goes out.
                txtKey.Text = "ABC 1";
                btnApplyKey.PerformClick();
                Assert.Equal("Ключ выглядит слишком коротким. Скопируйте его целиком.", lblStatus.Text);
                Assert.Null(server.LastPath);

                txtKey.Text = "ABCD-EFGH-1234";
                btnApplyKey.PerformClick();
                FormDriver.PumpUntil(() => lblStatus.Text == Refusal);

                Assert.Equal(Refusal, lblStatus.Text);
                Assert.Equal("Bearer ABCD-EFGH-1234", server.LastAuthorization);
                Assert.Equal("", LicenseInfo.Instance.Key);
                Assert.Equal("", LicenseInfo.Load().Key);
            }
        }

        [Fact]
        public void DisconnectReleasesWithTheKeyItThenForgets()
        {
            LicenseInfo.Instance.Key = "KEY-TO-RELEASE";
            using (var form = new SubscriptionForm())
            using (var timer = new Timer { Interval = 50 })
            {
                FormDriver.ShowAndWait(form);
                var lblStatus = FormDriver.Field<Label>(form, "lblStatus");
                // The check the form starts on Shown ends first, so the next request seen is the release.
                FormDriver.PumpUntil(() => lblStatus.Text == Refusal);

                // Mono's MessageBox is a form of its own; the timer answers "Yes" in it.
                timer.Tick += (s, e) =>
                {
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList())
                        FormDriver.ButtonWithText(box, "Yes")?.PerformClick();
                };
                timer.Start();
                // The pool is held until Disconnect has cleared the key, so the release runs
                // after the clearing, as it may for a user.
                var hold = new ManualResetEvent(false);
                for (int i = 0; i < 64; i++) ThreadPool.QueueUserWorkItem(_ => hold.WaitOne());
                FormDriver.Field<Button>(form, "btnDisconnect").PerformClick();
                hold.Set();
                FormDriver.PumpUntil(() => server.LastPath == "/v1/release");

                Assert.Equal("/v1/release", server.LastPath);
                Assert.Equal("Bearer KEY-TO-RELEASE", server.LastAuthorization);
                Assert.Equal("", LicenseInfo.Instance.Key);
                Assert.Equal("Подписка отключена на этом компьютере.", lblStatus.Text);
            }
        }

        /// <summary>
        /// TrayApp runs this check at start-up and shows AiService.StatusLine() afterwards; the tray
        /// itself needs the keyboard hook's native library, so the check is called directly.
        /// </summary>
        [Fact]
        public void LicenceCheckOutcomeReachesTheStatusLine()
        {
            LicenseInfo.Instance.Key = "SOME-KEY-1";
            Func<AiService.AiResult> refresh = () =>
            {
                AiService.AiResult result = null;
                AiService.RefreshLicenseAsync(r => result = r);
                FormDriver.PumpUntil(() => result != null);
                return result;
            };

            // A refusal keeps the key but leaves it unconfirmed.
            AiService.AiResult refused = refresh();
            Assert.True(refused.NeedsSubscription);
            Assert.Equal(Refusal, refused.Message);
            Assert.Equal("Подписка не проверена", AiService.StatusLine());

            server.StatusCode = 200;
            server.Body = "{\"quota\":{\"used\":35,\"limit\":40,\"plan_title\":\"Про\"}}";
            Assert.True(refresh().Ok);
            Assert.Equal("Про · осталось 5 рис.", AiService.StatusLine());
        }
    }

    /// <summary>
    /// The settings dialog's subscription entries; the dialog also writes Settings and
    /// TitlePageData on save, which the collection running alone keeps from the other tests.
    /// </summary>
    [Collection("LicenseStore")]
    public class SettingsSubscriptionTests : IDisposable
    {
        readonly AiService.Backend savedMode = AiService.Mode;
        readonly GeminiSettings savedGemini = TitlePageData.Instance.Gemini;
        readonly string savedLegacyKey = TitlePageData.Instance.GeminiApiKey;

        public SettingsSubscriptionTests()
        {
            TitlePageData.Instance.Gemini = new GeminiSettings();
            TitlePageData.Instance.GeminiApiKey = "";
        }

        public void Dispose()
        {
            AiService.Mode = savedMode;
            TitlePageData.Instance.Gemini = savedGemini;
            TitlePageData.Instance.GeminiApiKey = savedLegacyKey;
            TitlePageData.Instance.Save();
        }

        [Fact]
        public void SubscriptionButtonOpensSubscriptionForm()
        {
            int opened = 0;
            using (var dialog = new SettingsDialog())
            using (var timer = new Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    foreach (var form in Application.OpenForms.OfType<SubscriptionForm>().ToList())
                    {
                        opened++;
                        form.Close();
                    }
                };
                timer.Start();
                dialog.Show();
                FormDriver.ButtonWithText(dialog, "Подписка…").PerformClick();
            }
            Assert.Equal(1, opened);
        }

        [Fact]
        public void DeveloperKeyFieldOnlyInDirectKeyModeAndSavedOnAccept()
        {
            AiService.Mode = AiService.Backend.Server;
            using (var dialog = new SettingsDialog())
                Assert.Empty(dialog.Controls.OfType<TextBox>());

            AiService.Mode = AiService.Backend.DirectKey;
            Assert.False(GeminiIntegration.IsConfigured);
            using (var dialog = new SettingsDialog())
            {
                dialog.Show();
                dialog.Controls.OfType<TextBox>().Single().Text = " dev-gemini-key ";
                FormDriver.ButtonWithText(dialog, "Сохранить").PerformClick();
            }

            Assert.True(GeminiIntegration.IsConfigured);
            Assert.Equal("dev-gemini-key", TitlePageData.Load().Gemini.GetCurrentApiKey(null));

            // A file that no longer reads is kept aside before the next save replaces it.
            string file = Path.Combine(TestEnvironment.AppData, "WindowCapture", "titlepage_data.json");
            File.WriteAllText(file, "{ broken");
            TitlePageData.Load().Save();
            Assert.Equal("{ broken", File.ReadAllText(file + ".bak"));
        }
    }
}
