using System;

namespace WindowCapture.Integration {
    internal static class Com {
        /// <summary>
        /// Reads a property by name through late-bound reflection, so it works on objects whose
        /// type is only known at runtime; args serve as index arguments, and a null target returns
        /// null instead of throwing.
        /// </summary>
        public static object Get(object target, string name, params object[] args) {
            if (target == null) return null;
            return target.GetType().InvokeMember(name, System.Reflection.BindingFlags.GetProperty, null, target, args);
        }

        /// <summary>
        /// For SetProperty, InvokeMember takes the value to assign as the last element of args,
        /// after any index arguments.
        /// </summary>
        public static void Set(object target, string name, params object[] args) {
            if (target == null) return;
            target.GetType().InvokeMember(name, System.Reflection.BindingFlags.SetProperty, null, target, args);
        }

        public static object Call(object target, string name, params object[] args) {
            if (target == null) return null;
            return target.GetType().InvokeMember(name, System.Reflection.BindingFlags.InvokeMethod, null, target, args);
        }

        /// <summary>
        /// Any lookup or conversion failure yields 0, which looks the same as a real zero.
        /// </summary>
        public static int GetInt(object target, string name, params object[] args) {
            try { return Convert.ToInt32(Get(target, name, args)); } catch { return 0; }
        }

        public static float GetFloat(object target, string name, params object[] args) {
            try { return Convert.ToSingle(Get(target, name, args)); } catch { return 0f; }
        }

        public static string GetString(object target, string name, params object[] args) {
            // A null value and a failed lookup both give an empty string.
            try { object v = Get(target, name, args); return v == null ? "" : v.ToString(); } catch { return ""; }
        }

        public static bool TrySet(object target, string name, params object[] args) {
            try { Set(target, name, args); return true; } catch { return false; }
        }

        /// <summary>
        /// Converts to points at 72 per inch: 25.4 mm gives 72, and Cm(2.54) gives 72 as well.
        /// </summary>
        public static float Mm(float mm) { return mm * 72.0f / 25.4f; }
        public static float Cm(float cm) { return cm * 72.0f / 2.54f; }
    }

    public class WordDocumentInfo {
        public string Name;
        public string FullPath;
        public object DocumentObject;
        public override string ToString() { return Name; }
    }

    public class DocumentTextItem {
        public int ParagraphIndex;
        public string OriginalText;
        public string TextToRephrase;
        public bool IsCaption;
        public string CaptionPrefix;
        public string NewText;
        /// <summary>
        /// Each item starts accepted unless something clears it.
        /// </summary>
        public bool Accepted = true;
    }
}
