/*
 * Tracks the token use and estimated cost of model responses. Record pulls the token counts out of
 * a raw JSON response by plain text search and prices them with GetPrice's per-model table. It
 * then adds them to static session totals, which SessionSummary formats, and appends a row to a
 * semicolon-separated CSV under the user's application data folder. The totals have private
 * setters, so only Record and AddImageBytes change them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace WindowCapture.Integration
{
    public static class GeminiUsage
    {
        /// <summary>
        /// Each entry holds the USD price per million prompt tokens, then per million output
        /// tokens, in the order EstimateCostUsd reads them; keys are matched as substrings of the
        /// model name.
        /// </summary>
        private static readonly Dictionary<string, double[]> Prices = new Dictionary<string, double[]> {
            { "gemini-2.5-flash-lite", new[] { 0.10, 0.40 } },
            { "gemini-2.5-flash",      new[] { 0.30, 2.50 } },
            { "gemini-2.5-pro",        new[] { 1.25, 10.00 } },
            { "gemini-2.0-flash-lite", new[] { 0.075, 0.30 } },
            { "gemini-2.0-flash",      new[] { 0.10, 0.40 } },
            { "gemini-3.1-flash-lite", new[] { 0.25, 1.50 } },
            { "gemini-3.5-flash-lite", new[] { 0.30, 2.50 } },
            { "gemini-3.5-flash",      new[] { 1.50, 9.00 } },
            { "gemini-3.7-flash",      new[] { 0.75, 3.75 } },
            { "gemini-3.6-flash",      new[] { 0.75, 3.75 } },
            { "gemini-3.1-pro",        new[] { 2.00, 12.00 } },
            { "gemini-3-flash",        new[] { 0.75, 3.75 } },
            { "gemini-3-pro",          new[] { 2.00, 12.00 } },
            { "flash-lite-latest",     new[] { 0.25, 1.50 } },
            { "flash-latest",          new[] { 0.75, 3.75 } },
            { "pro-latest",            new[] { 2.00, 12.00 } },
        };

        /// <summary>
        /// Multiplier for the rouble figures in reports; being a public field, it can be replaced
        /// by callers.
        /// </summary>
        public static double UsdToRub = 95.0;

        private static string logPath;

        /// <summary>
        /// The log path resolves once to %AppData%\WindowCapture\gemini_usage.csv for the current
        /// user.
        /// </summary>
        static GeminiUsage()
        {
            string dir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            logPath = Path.Combine(dir, "WindowCapture", "gemini_usage.csv");
        }

        public static int SessionRequests { get; private set; }
        public static long SessionPromptTokens { get; private set; }
        public static long SessionOutputTokens { get; private set; }
        public static long SessionThoughtTokens { get; private set; }
        public static double SessionCostUsd { get; private set; }
        public static long SessionImageBytes { get; private set; }

        public static void AddImageBytes(long bytes)
        {
            SessionImageBytes += bytes;
        }

        /// <summary>
        /// Returns the placeholder text until a request is recorded, which also keeps the
        /// per-request average from dividing by zero. Thought tokens are included in the cost but
        /// not in the output count shown.
        /// </summary>
        public static string SessionSummary()
        {
            if (SessionRequests == 0) return "Запросов ещё не было";
            return string.Format(CultureInfo.InvariantCulture,
                "{0} запр. | вход {1} ток. | выход {2} ток. | ${3:F5} (~{4:F3} руб.) | ~${5:F5}/запрос",
                SessionRequests,
                SessionPromptTokens,
                SessionOutputTokens,
                SessionCostUsd,
                SessionCostUsd * UsdToRub,
                SessionCostUsd / SessionRequests);
        }

        /// <summary>
        /// Picks the longest key found in the lowercased name, so "gemini-2.5-flash-lite-preview"
        /// matches the 21-character lite key rather than "gemini-2.5-flash" (16). An empty name or
        /// one with no match falls back to 0.30/2.50. A table hit returns the shared array itself,
        /// so callers must not modify it.
        /// </summary>
        public static double[] GetPrice(string model)
        {
            if (string.IsNullOrEmpty(model)) return new[] { 0.30, 2.50 };
            string m = model.ToLowerInvariant();
            double[] matched = null; int matchedLen = 0;
            foreach (var kv in Prices)
            {
                if (m.Contains(kv.Key) && kv.Key.Length > matchedLen)
                { matched = kv.Value; matchedLen = kv.Key.Length; }
            }
            return matched ?? new[] { 0.30, 2.50 };
        }

        public static double EstimateCostUsd(string model, long promptTokens, long outputTokens)
        {
            double[] price = GetPrice(model);
            // Example: 1,200 prompt and 300 output tokens at 0.30/2.50 give 0.0012 × 0.30 + 0.0003
            // × 2.50 = 0.00036 + 0.00075 = 0.00111 USD.
            return (promptTokens / 1_000_000.0) * price[0] + (outputTokens / 1_000_000.0) * price[1];
        }

        /// <summary>Возвращает строку-отчёт по запросу.</summary>
        public static string Record(string model, string operation, string rawResponse)
        {
            if (string.IsNullOrEmpty(rawResponse)) return null;
            int promptTokens = ReadInt(rawResponse, "promptTokenCount");
            int outputTokens = ReadInt(rawResponse, "candidatesTokenCount");
            int thoughtTokens = ReadInt(rawResponse, "thoughtsTokenCount");
            int totalTokens = ReadInt(rawResponse, "totalTokenCount");
            // A response with no usage counts is neither counted nor logged; a thoughts count on
            // its own does not count as usage.
            if (promptTokens == 0 && outputTokens == 0 && totalTokens == 0) return null;

            // Thought tokens are billed at the output rate along with the visible output, but are
            // kept out of SessionOutputTokens.
            long billedOutput = outputTokens + thoughtTokens;
            double cost = EstimateCostUsd(model, promptTokens, billedOutput);

            SessionRequests++;
            SessionPromptTokens += promptTokens;
            SessionOutputTokens += outputTokens;
            SessionThoughtTokens += thoughtTokens;
            SessionCostUsd += cost;

            string report = string.Format(CultureInfo.InvariantCulture,
                "{0} in / {1} out{2} / ${3:F6} (~{4:F4} руб.)",
                promptTokens, outputTokens, thoughtTokens > 0 ? " (+" + thoughtTokens + " think)" : "", cost, cost * UsdToRub);

            // The CSV write comes after the totals are updated and swallows its own errors, so a
            // failed write still leaves the request counted.
            AppendCsv(model, operation, promptTokens, outputTokens, thoughtTokens, totalTokens, cost);
            return report;
        }

        /// <summary>
        /// Finds the first occurrence of the quoted key anywhere in the text, skips the colon and
        /// whitespace, and parses the digits that follow: "promptTokenCount": 1234, gives 1234. A
        /// missing key, a value not starting with a digit, or a number too large for int yields 0.
        /// </summary>
        private static int ReadInt(string json, string key)
        {
            int i = json.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
            if (i < 0) return 0;
            i = json.IndexOf(':', i);
            if (i < 0) return 0;
            i++;
            while (i < json.Length && (json[i] == ' ' || json[i] == '\n' || json[i] == '\r' || json[i] == '\t')) i++;
            int start = i;
            while (i < json.Length && char.IsDigit(json[i])) i++;
            if (i == start) return 0;
            int val;
            return int.TryParse(json.Substring(start, i - start), out val) ? val : 0;
        }

        /// <summary>
        /// Writes the header only when the file does not exist yet, then one row with the local
        /// time, the names as given, the counts and the cost to eight decimals. Invariant
        /// formatting keeps the decimal point a dot.
        /// </summary>
        private static void AppendCsv(string model, string operation,
                                      int prompt, int output, int thoughts, int total, double cost)
        {
            try
            {
                string dir = Path.GetDirectoryName(logPath);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                bool fresh = !File.Exists(logPath);
                StringBuilder sb = new StringBuilder();
                if (fresh) sb.AppendLine("timestamp;model;operation;prompt_tokens;output_tokens;thought_tokens;total_tokens;cost_usd");
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0};{1};{2};{3};{4};{5};{6};{7:F8}",
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), model, operation, prompt, output, thoughts, total, cost));
                File.AppendAllText(logPath, sb.ToString(), Encoding.UTF8);
            }
            catch { }
        }

        public static string LogPath { get { return logPath; } }
    }
}
