/*
 * Runs GeminiIntegration against a local HttpListener that plays the service on a loopback port.
 * The constructor points GeminiIntegration.BaseUrl at that port and starts a background thread.
 * The thread records each request's path, x-goog-api-key header and body in calls, and replies
 * with whatever the current answer delegate returns. The constructor also clears the keys and
 * settings held in TitlePageData.Instance. Each test sets answer, calls the code under test, then
 * checks both the returned value and the recorded requests. Ok and Error build the JSON replies.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using WindowCapture.Integration;
using WindowCapture.Models;
using Xunit;

namespace WindowCapture.Tests
{
    /// <summary>
    /// xUnit runs tests in one collection one after another; BaseUrl and TitlePageData.Instance are
    /// static, so these tests must not overlap with others that touch them.
    /// </summary>
    [Collection("GeminiIntegration")]
    public class GeminiIntegrationTests : IDisposable
    {
        /// <summary>Одна записанная просьба к поддельному Gemini.</summary>
        class Call { public string Path; public string Key; public string Body; }

        readonly HttpListener listener = new HttpListener();
        readonly List<Call> calls = new List<Call>();
        /// <summary>
        /// Serve calls this for every request, so a test must assign it before the code under test
        /// sends anything.
        /// </summary>
        Func<Call, Tuple<int, string>> answer;

        public GeminiIntegrationTests()
        {
            // Binding to port 0 lets the system choose a free port; the probe is stopped so that
            // HttpListener can take the same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            GeminiIntegration.BaseUrl = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(GeminiIntegration.BaseUrl + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();

            // An empty legacy key and a fresh GeminiSettings with no keys give each test the same
            // start, which NoKeyIsNotConfigured depends on.
            TitlePageData.Instance.GeminiApiKey = "";
            TitlePageData.Instance.Gemini = new GeminiSettings();
        }

        void Serve()
        {
            // Dispose closes the listener, which makes GetContext throw; the catch then ends this
            // thread.
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); } catch { return; }
                var call = new Call { Path = ctx.Request.Url.AbsolutePath, Key = ctx.Request.Headers["x-goog-api-key"] };
                using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) call.Body = r.ReadToEnd();
                // The lock guards the list while the server thread adds to it.
                lock (calls) calls.Add(call);
                Tuple<int, string> a = answer(call);
                byte[] bytes = Encoding.UTF8.GetBytes(a.Item2);
                ctx.Response.StatusCode = a.Item1;
                ctx.Response.ContentType = "application/json";
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }

        /// <summary>
        /// Backslashes, quotes and newlines are escaped so the text fits inside a JSON string. The
        /// reply has a first part flagged thought:true. The tests expect only the second part in
        /// the result, so thought parts must be left out.
        /// </summary>
        static Tuple<int, string> Ok(string text)
        {
            string escaped = text.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n");
            return Tuple.Create(200, "{\"candidates\":[{\"content\":{\"role\":\"model\",\"parts\":[" +
                "{\"text\":\"обдумываю\",\"thought\":true},{\"text\":\"" + escaped + "\"}]}}]," +
                "\"usageMetadata\":{\"promptTokenCount\":100,\"candidatesTokenCount\":20,\"totalTokenCount\":120}}");
        }

        static Tuple<int, string> Error(int code)
        {
            return Tuple.Create(code, "{\"error\":{\"code\":" + code + ",\"message\":\"fail\"}}");
        }

        /// <summary>
        /// Sends a blank 40×30 bitmap with a context of 500 'x' followed by " КОНЕЦ". The result
        /// holds the caption, the picture name and the model that answered.
        /// </summary>
        static Tuple<string, string, string> Describe(Action<string> onProgress = null)
        {
            using (var bmp = new Bitmap(40, 30))
            {
                return GeminiIntegration.GenerateDescriptionWithFallback(bmp, new string('x', 500) + " КОНЕЦ", onProgress);
            }
        }

        [Fact]
        public void DescribeSplitsMarkersAndStoresWorkingModel()
        {
            TitlePageData.Instance.Gemini.AddApiKey("k1");
            // The caption sits between %CAPTION% markers and the name between %PICNAME% markers.
            // The expected result keeps %PICNUM% in the caption and drops "Рисунок 1 — " from the
            // name.
            answer = c => Ok("%CAPTION%Окно показано на рисунке %PICNUM%.%CAPTION%\n%PICNAME%Рисунок 1 — Окно настроек%PICNAME%");

            var r = Describe();

            Assert.Equal("Окно показано на рисунке %PICNUM%.", r.Item1);
            Assert.Equal("Окно настроек", r.Item2);
            Assert.Equal("gemini-3.1-flash-lite", r.Item3);
            Assert.Null(GeminiIntegration.LastError);
            // The first model tried is gemini-3.1-flash-lite, and its name forms the request path
            // /v1beta/models/<model>:generateContent.
            Assert.Equal("/v1beta/models/gemini-3.1-flash-lite:generateContent", calls[0].Path);
            Assert.Equal("k1", calls[0].Key);
            Assert.Contains("\"inlineData\"", calls[0].Body);
            Assert.Contains("КОНЕЦ", calls[0].Body);
            // The end of the context arrives but a run of 400 'x' does not, so the context is cut
            // from its start before sending.
            Assert.DoesNotContain(new string('x', 400), calls[0].Body);
            Assert.Equal("gemini-3.1-flash-lite", TitlePageData.Instance.Gemini.LastWorkingModel);
        }

        [Fact]
        public void RateLimitedKeySwitchesToNextKey()
        {
            GeminiSettings g = TitlePageData.Instance.Gemini;
            g.AddApiKey("k1");
            g.AddApiKey("k2");
            // k1 gets 429, so the request is repeated with k2. A reply without markers becomes the
            // whole caption with no picture name, and the key index moves to 1.
            answer = c => c.Key == "k1" ? Error(429) : Ok("Только описание");

            var r = Describe();

            Assert.Equal("Только описание", r.Item1);
            Assert.Null(r.Item2);
            Assert.Equal(new[] { "k1", "k2" }, calls.ConvertAll(c => c.Key));
            Assert.Equal(1, g.CurrentApiKeyIndex);
        }

        [Fact]
        public void UnknownModelFallsBackAndIsSkippedLater()
        {
            GeminiSettings g = TitlePageData.Instance.Gemini;
            g.AddApiKey("k1");
            // A 404 on the first model makes the code fall back to gemini-2.5-flash-lite.
            // onProgress gets that model's name once, and the first model is marked Broken.
            answer = c => c.Path.Contains("gemini-3.1-flash-lite") ? Error(404) : Ok("%CAPTION%Текст%CAPTION%");
            var progress = new List<string>();

            var r = Describe(progress.Add);

            Assert.Equal("gemini-2.5-flash-lite", r.Item3);
            Assert.Equal(new[] { "gemini-2.5-flash-lite" }, progress);
            Assert.Equal(ModelStatusType.Broken, g.GetModelStatus("gemini-3.1-flash-lite"));

            // With LastWorkingModel cleared, the next call sends exactly one request, so the
            // Broken model is skipped and not tried again.
            calls.Clear();
            g.LastWorkingModel = null;
            Assert.NotNull(Describe());
            Assert.Single(calls);
        }

        [Fact]
        public void RephraseKeepsOrderAndRejectsWrongCount()
        {
            TitlePageData.Instance.Gemini.AddApiKey("k1");
            var texts = new List<string> { "Первый текст", "Второй текст" };

            // The JSON array arrives inside a markdown code fence and must still parse, with the
            // order of the texts kept.
            answer = c => Ok("```json\n[\"Текст номер один\", \"Текст номер два\"]\n```");
            Assert.Equal(new[] { "Текст номер один", "Текст номер два" }, GeminiIntegration.RephraseTextsWithFallback(texts));
            Assert.Contains("Второй текст", calls[0].Body);

            // One item for two input texts makes the result null and sets LastError.
            answer = c => Ok("[\"Только один\"]");
            Assert.Null(GeminiIntegration.RephraseTextsWithFallback(texts));
            Assert.NotNull(GeminiIntegration.LastError);
        }

        [Fact]
        public void NoKeyIsNotConfigured()
        {
            // With no keys and an empty legacy key nothing is configured; the legacy GeminiApiKey
            // alone is enough to count.
            Assert.False(GeminiIntegration.IsConfigured);
            TitlePageData.Instance.GeminiApiKey = "legacy";
            Assert.True(GeminiIntegration.IsConfigured);
        }
    }
}
