/*
 * COM-visible object that script calls to route video mouse gestures to the EditorForm.
 */
using System.Runtime.InteropServices;

namespace WindowCapture.UI {
    [ComVisible(true)]
    public class VideoScriptBridge {
        private EditorForm form;
        public VideoScriptBridge(EditorForm f) { form = f; }
        public void OnVolumeWheel(int delta) {
            // Only the sign of delta counts: positive raises volume by 0.05, while zero or
            // negative lowers it by 0.05.
            form.AdjustVideoVolume(delta>0?0.05f:-0.05f);
        }
        public void OnDoubleClick() {
            form.ToggleVideoPlayback();
        }
        public void OnRmbSeekStart(int x) { form.StartRmbSeek(x); }
        public void OnRmbSeekMove(int x) { form.UpdateRmbSeek(x); }
        public void OnRmbSeekEnd() { form.EndRmbSeek(); }
    }
}
