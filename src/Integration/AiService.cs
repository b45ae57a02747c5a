/*
 * Routes the AI describe and rephrase requests either straight to GeminiIntegration with a local
 * key or through ServerBackend with a licence, choosing the route once from an environment
 * variable. The Async methods run the work on the thread pool, turn any exception into a failed
 * AiResult and post the outcome to the UI thread through UiThread.Post. Server replies are mapped
 * by Translate into the same AiResult shape the DirectKey branch builds, with flags telling the
 * caller whether to offer a subscription or a takeover.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace WindowCapture.Integration
{
    /// <summary>
    /// Точка входа для ИИ-функции снимка. Два режима под одним фасадом.
    ///
    ///   Server    — обычная установка: ключа на компьютере нет, работа идёт через наш сервер.
    ///   DirectKey — «режим разработчика»: ключ лежит рядом с программой, как раньше. Включается
    ///               только переменной окружения на машине разработчика, так что клиент на других
    ///               компьютерах его не видит.
    /// </summary>
    public static class AiService
    {
        public enum Backend { Server, DirectKey }
        /// <summary>
        /// Set when the type is initialised. As a public field it can be reassigned later, and each
        /// member below reads it at call time.
        /// </summary>
        public static Backend Mode = DetectMode();

        private static Backend DetectMode()
        {
            // Обычным пользователям переменная не выставлена — для них работает сервер.
            try
            {
                // Only the exact string "1" enables DirectKey; an unset variable or any other
                // value keeps Server. Any exception thrown while reading it is swallowed and also
                // falls back to Server.
                string dev = Environment.GetEnvironmentVariable("WINDOWCAPTURE_DEV_KEY_MODE");
                if (dev == "1") return Backend.DirectKey;
            }
            catch { }
            return Backend.Server;
        }

        /// <summary>Готово ли к работе обычного пользователя (есть подписка / ключ задан).</summary>
        public static bool IsReady
        {
            get
            {
                // Readiness means a configured local key in DirectKey mode and a stored licence
                // key in Server mode.
                if (Mode == Backend.DirectKey) return GeminiIntegration.IsConfigured;
                return Models.LicenseInfo.Instance.HasKey;
            }
        }

        public static string NotReadyMessage
        {
            get
            {
                // An empty string signals readiness, so callers can show the message only when it
                // is non-empty.
                if (IsReady) return "";
                return Mode == Backend.DirectKey
                    ? "Ключ разработчика не задан"
                    : "Подписка не подключена. Введите ключ в настройках.";
            }
        }

        /// <summary>Короткая строка для диагностики/сообщений: «Free 0/10» или «режим разработчика».</summary>
        public static string StatusLine()
        {
            if (Mode == Backend.DirectKey) return "Режим разработчика";
            return Models.LicenseInfo.Instance.StatusLine();
        }

        // --- Публичный API, совместимый с тем, что уже вызывает FormMain ---

        public class AiResult
        {
            public bool Ok;
            public string Description;
            public string Caption;
            public string Model;
            public List<string> Texts;
            public string Message;
            public string ActionUrl;
            public bool NeedsSubscription;
            public bool IsBusyElsewhere;
            public bool CanTakeover;
            public string BusyDeviceLabel;
            public int BusyIdleSeconds;

            /// <summary>Текст вопроса про перенос для MessageBox.</summary>
            public string TakeoverPrompt()
            {
                // BusyIdleSeconds is rounded down to whole minutes. 150 seconds gives "2 мин.",
                // while anything under 60 gives the "right now" line.
                string who = string.IsNullOrEmpty(BusyDeviceLabel) ? "другом компьютере" : ("«" + BusyDeviceLabel + "»");
                int m = BusyIdleSeconds / 60;
                string when = m >= 1 ? ("\nПоследняя активность там: " + m + " мин. назад.") : "\nТам работают прямо сейчас.";
                return "Подписка сейчас используется на " + who + "." + when +
                    "\n\nПеренести её на этот компьютер? На том компьютере работа прервётся.";
            }
        }

        /// <summary>
        /// image is read on a pool thread, so it should stay alive and unchanged until onDone runs.
        /// </summary>
        public static void DescribeAsync(Bitmap image, string previousContext, Action<AiResult> onDone,
                                         Action<string> onProgress = null, bool takeover = false)
        {
            System.Threading.ThreadPool.QueueUserWorkItem(delegate(object o)
            {
                AiResult result;
                try { result = Describe(image, previousContext, onProgress, takeover); }
                catch (Exception ex) { result = new AiResult { Ok = false, Message = "Непредвиденная ошибка: " + ex.Message }; }
                // onDone runs exactly once on the UI thread, whether Describe returned or threw.
                UiThread.Post(delegate() { onDone(result); });
            });
        }

        public static void RephraseAsync(List<string> texts, Action<AiResult> onDone, bool takeover = false)
        {
            System.Threading.ThreadPool.QueueUserWorkItem(delegate(object o)
            {
                AiResult result;
                try { result = Rephrase(texts, takeover); }
                catch (Exception ex) { result = new AiResult { Ok = false, Message = "Непредвиденная ошибка: " + ex.Message }; }
                // As with DescribeAsync, exceptions become a failed result and onDone is always
                // posted to the UI thread.
                UiThread.Post(delegate() { onDone(result); });
            });
        }

        /// <summary>
        /// Тихая проверка лицензии. Не списывает квоту. Вызывается при запуске программы,
        /// чтобы кнопки «включился / выключился» не врали до первого генерирования.
        /// </summary>
        public static void RefreshLicenseAsync(Action<AiResult> onDone)
        {
            System.Threading.ThreadPool.QueueUserWorkItem(delegate(object o)
            {
                AiResult result;
                try
                {
                    // DirectKey has no licence to check, so the result is Ok without contacting
                    // the server.
                    if (Mode == Backend.DirectKey)
                    {
                        // В режиме ключа лицензии нет — считаем состояние «готово».
                        result = new AiResult { Ok = true };
                    }
                    else
                    {
                        result = Translate(ServerBackend.CheckLicense());
                    }
                }
                catch (Exception ex) { result = new AiResult { Ok = false, Message = ex.Message }; }
                UiThread.Post(delegate() { onDone(result); });
            });
        }

        /// <summary>Отдать запущенную для сеанса подписку серверу. Не блокирует выход.</summary>
        public static void Release()
        {
            // Only Server mode holds a session on the server; in DirectKey mode this does nothing.
            if (Mode == Backend.Server) ServerBackend.ReleaseAsync();
        }

        // --- Реализация ---

        private static AiResult Describe(Bitmap image, string previousContext, Action<string> onProgress, bool takeover)
        {
            if (Mode == Backend.DirectKey)
            {
                // Локальный ключ, прямой запрос к Gemini.
                // Прогресс приходит из фонового потока — в UI надо вернуть явно.
                Action<string> reprogress = onProgress == null ? (Action<string>)null
                    : delegate(string m) { UiThread.Post(delegate() { onProgress(m); }); };
                var r = GeminiIntegration.GenerateDescriptionWithFallback(image, previousContext, reprogress);
                // A null reply means failure. The integration's last error is used when present,
                // with a fixed message otherwise.
                if (r == null)
                    return new AiResult { Ok = false, Message = (GeminiIntegration.LastError ?? "Модель не ответила") };
                // The tuple's three items are taken as description, caption and model name, in
                // that order.
                return new AiResult { Ok = true, Description = r.Item1, Caption = r.Item2, Model = r.Item3 };
            }

            // The takeover flag goes only to the server path; the DirectKey branch ignores it.
            return Translate(ServerBackend.Describe(image, previousContext, takeover));
        }

        private static AiResult Rephrase(List<string> texts, bool takeover)
        {
            if (Mode == Backend.DirectKey)
            {
                var r = GeminiIntegration.RephraseTextsWithFallback(texts);
                if (r == null)
                    return new AiResult { Ok = false, Message = (GeminiIntegration.LastError ?? "Модель не ответила") };
                return new AiResult { Ok = true, Texts = r };
            }
            return Translate(ServerBackend.Rephrase(texts, takeover));
        }

        private static AiResult Translate(ServerBackend.Result r)
        {
            if (r.Ok)
            {
                return new AiResult { Ok = true, Description = r.Description, Caption = r.Caption, Model = r.Model, Texts = r.Texts };
            }
            // Licence, quota and device-limit statuses all ask the user to subscribe. DeviceBusy
            // is kept apart so the caller can offer to move the subscription using CanTakeover and
            // the busy-device details.
            bool needsSub = r.Status == ServerBackend.Status.NoLicense
                         || r.Status == ServerBackend.Status.LicenseInvalid
                         || r.Status == ServerBackend.Status.LicenseExpired
                         || r.Status == ServerBackend.Status.QuotaExceeded
                         || r.Status == ServerBackend.Status.DeviceLimit;
            return new AiResult
            {
                Ok = false,
                Message = r.Message,
                ActionUrl = r.ActionUrl,
                NeedsSubscription = needsSub,
                IsBusyElsewhere = r.Status == ServerBackend.Status.DeviceBusy,
                CanTakeover = r.CanTakeover,
                BusyDeviceLabel = r.BusyDeviceLabel,
                BusyIdleSeconds = r.BusyIdleSeconds,
            };
        }
    }
}
