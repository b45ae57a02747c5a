/*
 * Shows a captured screen region, or an image file from disk with folder browsing, in a borderless
 * translucent window. The AnnotationCanvas child draws the image and annotations through a
 * scale-and-offset viewport that CenterImage and the zoom timer compute. The capture constructor
 * crops the full-screen bitmap to a path. The file constructor scans the folder, loads the image
 * and preloads neighbours on the thread pool. Both run CreateBlurredBitmap, InitFonts,
 * InitializeForm and FinalizeInit in that order. Keys produce the output: a Space tap copies and
 * closes, a Space hold opens the Word insert panel, and Ctrl+Space sends the image for a
 * description and inserts it into Word.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using WindowCapture.App;
using WindowCapture.Detection;
using WindowCapture.Effects;
using WindowCapture.Helpers;
using WindowCapture.Integration;
using WindowCapture.Models;
using WindowCapture.Native;

namespace WindowCapture.UI;

/// <summary>
/// Every field is used on the UI thread except imageCache, which the preload worker also writes
/// from the thread pool under a lock on the dictionary itself.
/// </summary>
public class EditorForm : Form
{
    /// <summary>
    /// The image being shown and edited; its size equals bounds.Size. UpdateImageContent disposes
    /// the previous one when browsing, so anything that must outlive a swap takes a clone.
    /// </summary>
    private Bitmap captured;
    /// <summary>
    /// No blur is applied here: CreateBlurredBitmap fills it with captured under a black layer of
    /// Settings.DimAlpha. It serves as the dimmed background behind highlights, so it must be
    /// rebuilt whenever captured or that setting changes.
    /// </summary>
    private Bitmap blurredBitmap;
    /// <summary>
    /// The capture shape shifted to the bitmap origin; in viewer mode it is just the image
    /// rectangle.
    /// </summary>
    private GraphicsPath clipPath;
    /// <summary>
    /// In capture mode, the screen rectangle the path covered; in viewer mode, the image size at
    /// origin 0,0. Later code reads its Width and Height for sizing, centring and zoom maths.
    /// </summary>
    private Rectangle bounds;
    private bool isRectangular;
    /// <summary>
    /// The scale currently drawn. ZoomTimer_Tick moves it toward targetZoom, and ApplyZoomDirect
    /// sets both at once. InitializeForm may lower it below 1 to fit a large image on open.
    /// </summary>
    private float zoomLevel = 1.0f;
    private System.Windows.Forms.Timer zoomTimer;
    /// <summary>
    /// The zoom the animation is heading to. ApplyZoom multiplies this value rather than zoomLevel,
    /// so several quick steps compound even while an animation is still running.
    /// </summary>
    private float targetZoom;
    /// <summary>
    /// Zoom is clamped to 5%..5000%. Each key or wheel step multiplies it by 1.25, and every 16 ms
    /// tick closes 35% of the remaining gap.
    /// </summary>
    private const float zoomMin = 0.05f;
    private const float zoomMax = 50.0f;
    private const float zoomFactor = 1.25f;
    private const float ZoomInterpolationFactor = 0.35f;
    private Panel scrollContainer;
    private AnnotationCanvas canvas;
    /// <summary>
    /// Index of the glass button pressed with the left button, or -1. The action runs only if the
    /// release lands on the same button.
    /// </summary>
    private int hoverBtnClickIndex = -1;
    /// <summary>
    /// Indexes 0..3 mean the same in all three arrays: settings, minimize, maximize/restore and
    /// close, as InitGlassButtons builds them. GetGlassBtnRect puts index 3 rightmost.
    /// </summary>
    private Action[] hoverBtnActions;
    private float[] hoverBtnGlow;
    private bool[] hoverBtnHovered;
    private Point lastCursorClientPt;
    private System.Windows.Forms.Timer glassLeaveTimer;
    /// <summary>
    /// Zoom label opacity. It is held at 1 for ZoomFadeDelayMs after the last zoom change and then
    /// faded over ZoomFadeDurationMs by zoomFadeTimer.
    /// </summary>
    private float zoomIndicatorAlpha;
    private System.Windows.Forms.Timer zoomFadeTimer;
    private DateTime zoomLastChangeTime;
    private bool formDragging;
    private Point formDragStart;
    /// <summary>
    /// Region detector over captured. SetScreen is called again whenever UpdateImageContent
    /// replaces captured, so Alt detection works on the image being shown.
    /// </summary>
    private Detector editorDetector;
    /// <summary>
    /// Alt-detection state: altPressed while Alt is held and a rectangle is tracked,
    /// autoDetectedRect in image pixels, and altWasReleasedOnce, which stays false until the first
    /// release when the editor opened with Alt already down.
    /// </summary>
    private bool altPressed;
    private Rectangle autoDetectedRect;
    private bool altWasReleasedOnce;
    /// <summary>
    /// The output area in image pixels, starting as the whole image. Clipboard, save and the AI
    /// insert crop the composite to it, and SetCropRect changes it.
    /// </summary>
    private Rectangle cropRect;
    private System.Windows.Forms.Timer spaceHoldTimer;
    private bool spaceHeld;
    /// <summary>
    /// Set while the Word insert panel is open. It blocks the Space-tap copy and all Alt handling
    /// in EditorForm_KeyUp.
    /// </summary>
    private bool wordDialogOpen;
    private DateTime spaceDownTime;
    private InsertPanel insertPanel;
    private List<UndoAction> undoStack = new List<UndoAction>();
    private bool quickAIInProgress;
    private bool viewerMode;
    private string currentFilePath;
    /// <summary>
    /// Browsable media files of the opened file's folder, sorted case-insensitively.
    /// currentFileIndex points into this array and also keys imageCache.
    /// </summary>
    private string[] folderFiles;
    private int currentFileIndex;
    /// <summary>
    /// ScanFolderFiles joins the three lists to choose browsable files. The file constructor and
    /// BrowseFile test the video and audio lists to choose between the player path and the image
    /// path.
    /// </summary>
    private static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tiff", ".tif", ".webp", ".ico" };
    private static readonly string[] VideoExtensions = { };
    private static readonly string[] AudioExtensions = { };

    private bool isVideoFile;
    private System.Windows.Forms.Timer fileNameFadeTimer;
    private float fileNameAlpha;
    private bool isAudioFile;
    private System.Windows.Forms.Timer videoUpdateTimer;
    private double videoDuration;
    private double videoCurrentTime;
    private double prevVideoTime;
    private DateTime lastVideoUpdateTime;
    private bool videoSeeking;
    private bool volumeSeeking;
    /// <summary>
    /// Mouse state on the video overlay: a left press becomes a scrub after 5 px of movement, and a
    /// right drag steps through folder files.
    /// </summary>
    private bool lmbDown;
    private bool rmbDown;
    private int lmbStartX;
    private int rmbStartX;
    private bool rmbSwitched;
    /// <summary>
    /// Drawn playback position as a fraction 0..1 of videoDuration.
    /// </summary>
    private float seekBarProgress;
    private bool videoPlaying = true;
    private bool videoMuted;
    private float videoVolume = 1.0f;
    private float videoControlsAlpha = 1.0f;
    private DateTime videoLastMouseMove;
    private System.Windows.Forms.Timer videoControlsFadeTimer;
    private bool videoControlBarHovered;
    private DoubleBufferedPanel videoOverlay;
    /// <summary>
    /// The viewport last handed to the canvas: the image's top-left corner in canvas pixels, and
    /// its scale.
    /// </summary>
    private float canvasDrawX = 0f;
    private float canvasDrawY = 0f;
    private float canvasDrawScale = 1.0f;
    private bool rmbSeeking;
    private int rmbSeekStartX;
    private double rmbSeekStartTime;
    /// <summary>
    /// Volume label opacity. AdjustVideoVolume sets it to 1, and PaintVolumeIndicator lowers it
    /// while painting.
    /// </summary>
    private float volumeIndicatorAlpha;
    private DateTime volumeLastChangeTime;
    /// <summary>
    /// Glass caption buttons are 34x24 px with a 1 px gap, laid out from the right edge of the
    /// scroll container.
    /// </summary>
    private const int HoverBtnW = 34;
    private const int HoverBtnH = 24;
    private const int HoverBtnGap = 1;
    /// <summary>
    /// A button's glow is 1 within 12 px of its centre and falls off quadratically to 0 at 170 px.
    /// </summary>
    private const float GlowMaxRadius = 170f;
    private const float GlowFullRadius = 12f;
    private const int ZoomFadeDelayMs = 900;
    private const int ZoomFadeDurationMs = 400;
    private const int SpaceHoldThreshold = 250;
    private const int VideoControlBarH = 50;
    /// <summary>
    /// Number of neighbours preloaded on each side of the current file. Cached entries more than
    /// CacheRadius + 2 steps away, counted around the wrap, are evicted.
    /// </summary>
    private const int CacheRadius = 5;
    /// <summary>
    /// Width in px of the inner strip where WM_NCHITTEST reports a resize edge instead of client
    /// area.
    /// </summary>
    private const int RESIZE_BORDER = 8;
    /// <summary>
    /// Win32 message and hit-test codes answered by WndProc.
    /// </summary>
    private const int WM_NCACTIVATE = 0x0086;
    private const int WM_NCCALCSIZE = 0x0083;
    private const int WM_NCHITTEST = 0x0084;
    private const int HTCLIENT = 1;
    private const int HTLEFT = 10;
    private const int HTRIGHT = 11;
    private const int HTTOP = 12;
    private const int HTTOPLEFT = 13;
    private const int HTTOPRIGHT = 14;
    private const int HTBOTTOM = 15;
    private const int HTBOTTOMLEFT = 16;
    private const int HTBOTTOMRIGHT = 17;
    private const int WM_ERASEBKGND = 0x0014;
    /// <summary>
    /// True when the system did not round the window corners, so ScrollContainer_Paint draws the
    /// rounded shape itself.
    /// </summary>
    private bool isWin10RoundedCorners;
    private bool hintsForced;
    private DateTime hintsShownAt = DateTime.Now;
    /// <summary>
    /// Static, so the embedded font is loaded at most once per process and shared by all editors.
    /// </summary>
    private static System.Drawing.Text.PrivateFontCollection _fonts;
    private static System.Drawing.FontFamily _bebasFont;
    /// <summary>
    /// Decoded bitmaps keyed by folder index, each owned by the cache; readers take clones. The
    /// preload worker writes here from the thread pool, so every access locks the dictionary.
    /// </summary>
    private Dictionary<int, Bitmap> imageCache;
    private DateTime fileNameShowTime;
    /// <summary>
    /// Time of the last image swap. It lets UpdateImageContent skip rebuilding the dimmed
    /// background while the user browses fast.
    /// </summary>
    private DateTime lastBrowseTime;
    private System.Windows.Forms.Timer delayedNameTimer;
    private Point zoomMousePos;

    /// <summary>
    /// Sets the wave-out volume. The low 16 bits carry the left channel level and the high 16 bits
    /// the right, each 0..0xFFFF.
    /// </summary>
    [DllImport("winmm.dll")]
    private static extern int waveOutSetVolume(IntPtr hwo, uint dwVolume);

    /// <summary>
    /// Loads the embedded bold display font into a private collection once. On any failure
    /// _bebasFont stays null, and PaintVolumeIndicator falls back to the generic sans-serif family.
    /// </summary>
    private static void InitFonts()
    {
        // _fonts is assigned before loading, so a failed load is not retried by later editors.
        if (_fonts != null) return;
        try
        {
            _fonts = new System.Drawing.Text.PrivateFontCollection();
            var asm = typeof(EditorForm).Assembly;
            string res = "WindowCapture.Bebas_Neue_Bold.ttf";
            // Prefers any manifest resource whose name ends with the font file name, whatever
            // namespace prefix the build gave it; otherwise the fixed name is tried.
            foreach (var n in asm.GetManifestResourceNames())
                if (n.EndsWith("Bebas Neue Bold.ttf", StringComparison.OrdinalIgnoreCase)) { res = n; break; }
            using (var stream = asm.GetManifestResourceStream(res))
            {
                if (stream != null)
                {
                    byte[] fontData = new byte[stream.Length];
                    stream.Read(fontData, 0, (int)stream.Length);
                    // AddMemoryFont takes an unmanaged pointer, so the bytes are copied into a
                    // CoTaskMem block for the call.
                    IntPtr ptr = Marshal.AllocCoTaskMem(fontData.Length);
                    Marshal.Copy(fontData, 0, ptr, fontData.Length);
                    _fonts.AddMemoryFont(ptr, fontData.Length);
                    Marshal.FreeCoTaskMem(ptr);
                    if (_fonts.Families.Length > 0) _bebasFont = _fonts.Families[0];
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Builds the editor from a full-screen bitmap and a selection path given in the same screen
    /// coordinates.
    /// </summary>
    public EditorForm(Bitmap fullScreen, GraphicsPath path)
    {
        // Rectangle.Ceiling rounds each of X, Y, Width and Height up, so a path with fractional
        // bounds gets integer pixel bounds. Example: bounds (10.2, 5, 99.5, 40) become (11, 5,
        // 100, 40).
        Rectangle pb = Rectangle.Ceiling(path.GetBounds());
        isRectangular = IsPathRectangular(path, pb);
        bounds = pb;
        // The clip path is cloned and shifted by minus the bounds origin, so it lines up with the
        // cropped bitmap, whose pixel 0,0 is the screen pixel at bounds.X, bounds.Y.
        clipPath = (GraphicsPath)path.Clone();
        Matrix m = new Matrix();
        m.Translate(-bounds.X, -bounds.Y);
        clipPath.Transform(m);
        // The copy is clipped, so pixels outside a non-rectangular path stay transparent.
        // Rectangular captures skip the clip and copy the whole bounds.
        captured = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(captured))
        {
            g.Clear(Color.Transparent);
            if (!isRectangular) g.SetClip(clipPath);
            g.DrawImage(fullScreen, new Rectangle(0, 0, bounds.Width, bounds.Height), pb, GraphicsUnit.Pixel);
        }
        // The detector receives the cropped image, and UpdateAutoDetect passes it positions in
        // image pixels.
        editorDetector = new Detector();
        editorDetector.SetScreen(captured);
        cropRect = new Rectangle(0, 0, bounds.Width, bounds.Height);
        CreateBlurredBitmap();
        InitFonts();
        InitializeForm();
        FinalizeInit();
        // If Alt is still down from the capture gesture, the first Alt release only arms
        // detection, and the next Alt cycle then works normally.
        bool altDown = (ModifierKeys & Keys.Alt) == Keys.Alt;
        altWasReleasedOnce = !altDown;
    }

    /// <summary>
    /// Opens an image file in viewer mode; video or audio extensions get a blank placeholder of the
    /// working-area size instead. A file the decoder cannot read throws out of this constructor,
    /// and OpenFileDialog catches and reports that.
    /// </summary>
    public EditorForm(string filePath)
    {
        viewerMode = true;
        currentFilePath = Path.GetFullPath(filePath);
        isRectangular = true;
        imageCache = new Dictionary<int, Bitmap>();
        // The folder is scanned first so that currentFileIndex is known before the loaded image is
        // stored in the cache under that index.
        ScanFolderFiles(currentFilePath);
        string ext = Path.GetExtension(filePath).ToLowerInvariant();
        isVideoFile = VideoExtensions.Contains(ext);
        isAudioFile = AudioExtensions.Contains(ext);
        if (isVideoFile || isAudioFile)
        {
            var wa = ScreenGeometry.ActiveWorkingArea;
            bounds = new Rectangle(0, 0, wa.Width, wa.Height);
            captured = new Bitmap(wa.Width, wa.Height, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(captured)) { g.Clear(Color.FromArgb(35, 35, 38)); }
            clipPath = new GraphicsPath();
            clipPath.AddRectangle(bounds);
            cropRect = bounds;
        }
        else
        {
            Bitmap loaded = LoadImageFromFile(filePath);
            bounds = new Rectangle(0, 0, loaded.Width, loaded.Height);
            captured = loaded;
            clipPath = new GraphicsPath();
            clipPath.AddRectangle(bounds);
            cropRect = new Rectangle(0, 0, bounds.Width, bounds.Height);
            // The cache keeps its own clone because UpdateImageContent disposes captured on the
            // next browse step.
            lock (imageCache) { imageCache[currentFileIndex] = (Bitmap)loaded.Clone(); }
        }
        editorDetector = new Detector();
        editorDetector.SetScreen(captured);
        CreateBlurredBitmap();
        InitFonts();
        InitializeForm();
        // Maximizing here overrides the image-fit window size that InitializeForm chose.
        if (isVideoFile || isAudioFile) WindowState = FormWindowState.Maximized;
        FinalizeInit();
        // A file opened from disk has no Alt carried over from a capture gesture, so detection is
        // armed at once.
        altWasReleasedOnce = true;
        if (isVideoFile || isAudioFile) { SetupVideoPlayer(currentFilePath); } else { PreloadNeighborImages(); }
        SetupFileNameOverlay();
        ShowFileName();
    }

    /// <summary>
    /// A GDI+ bitmap built from a stream needs that stream for its lifetime. So
    /// BitmapHelper.Clone32's result is returned while the decoded bitmap and the stream are
    /// disposed. The file is opened with read sharing so other programs can keep it open.
    /// </summary>
    private Bitmap LoadImageFromFile(string path)
    {
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (var bmp = new Bitmap(fs))
        {
            return BitmapHelper.Clone32(bmp);
        }
    }

    /// <summary>
    /// Lists the folder's files with a known extension in case-insensitive ordinal order and finds
    /// the opened file among them. If the file is absent, for example because of an unknown
    /// extension, the index falls back to 0. Example: a.png, B.jpg and notes.txt give [a.png,
    /// B.jpg].
    /// </summary>
    private void ScanFolderFiles(string filePath)
    {
        string dir = Path.GetDirectoryName(filePath);
        string[] allExts = ImageExtensions.Concat(VideoExtensions).Concat(AudioExtensions).ToArray();
        var files = Directory.GetFiles(dir)
            .Where(f => allExts.Contains(Path.GetExtension(f).ToLowerInvariant()))
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        folderFiles = files;
        // Directory.GetFiles returns paths joined to the same directory string, and the
        // constructor passed a full path, so an ordinal case-insensitive match finds the file.
        currentFileIndex = Array.FindIndex(folderFiles, f => string.Equals(f, filePath, StringComparison.OrdinalIgnoreCase));
        if (currentFileIndex < 0) currentFileIndex = 0;
    }

    /// <summary>
    /// Puts a transparent overlay above the canvas for the player controls and starts the 50 ms
    /// position poll. It also creates the controls fade timer without starting it; mouse movement
    /// starts that timer later.
    /// </summary>
    private void SetupVideoPlayer(string videoPath)
    {
        // Hide image canvas
        if (canvas != null) canvas.Visible = false;

        // Create overlay panel for video playback
        videoOverlay = new DoubleBufferedPanel();
        videoOverlay.TransparentBackground = true;
        videoOverlay.Dock = DockStyle.Fill;
        scrollContainer.Controls.Add(videoOverlay);
        videoOverlay.BringToFront();
        // Limits the overlay to the strips where it paints, so clicks elsewhere reach whatever
        // lies beneath it.
        UpdateVideoOverlayRegion();

        // Paint controls
        videoOverlay.Paint += VideoOverlay_Paint;

        // Mouse events for controls
        videoOverlay.MouseMove += VideoOverlay_MouseMove;
        videoOverlay.MouseDown += VideoOverlay_MouseDown;
        videoOverlay.MouseUp += VideoOverlay_MouseUp;

        // Setup video HTML
        NavigateVideo(videoPath);

        // Update timer for playback position
        videoUpdateTimer = new System.Windows.Forms.Timer();
        videoUpdateTimer.Interval = 50;
        videoUpdateTimer.Tick += VideoUpdateTimer_Tick;
        videoUpdateTimer.Start();

        // Controls fade timer
        videoControlsFadeTimer = new System.Windows.Forms.Timer();
        videoControlsFadeTimer.Interval = 16;
        videoControlsFadeTimer.Tick += VideoControlsFadeTimer_Tick;
        videoLastMouseMove = DateTime.Now;

        // The glass-button poll runs from the start here, and UpdateGlassButtons never stops it
        // while a video or audio file is open.
        if (glassLeaveTimer != null) glassLeaveTimer.Start();
        videoPlaying = true;
        videoControlsAlpha = 1.0f;
        lastVideoUpdateTime = DateTime.Now;
    }

    /// <summary>
    /// Recomputes the overlay region on setup and on each poll tick, from the parts currently
    /// visible. Example for 1200x800: the glass strip is (980,0,220,45); the control bar
    /// (0,740,1200,60) while controls show; the volume box (530,335,140,70) while its label shows;
    /// and the name strip (0,0,400,40) while the name shows.
    /// </summary>
    private void UpdateVideoOverlayRegion()
    {
        if (videoOverlay == null) return;
        int w = videoOverlay.Width, h = videoOverlay.Height;
        if (w <= 0 || h <= 0) return;
        var rgn = new Region(new Rectangle(w - 220, 0, 220, 45));
        if (videoControlsAlpha > 0.01f) rgn.Union(new Rectangle(0, h - VideoControlBarH - 10, w, 60));
        if (volumeIndicatorAlpha > 0.01f) { int cx = w / 2, cy = h / 2 - 30; rgn.Union(new Rectangle(cx - 70, cy - 35, 140, 70)); }
        if (fileNameAlpha > 0.01f) rgn.Union(new Rectangle(0, 0, 400, 40));
        videoOverlay.Region = rgn;
    }

    private void NavigateVideo(string videoPath)
    {
        string fileUrl = Path.GetFullPath(videoPath).Replace("\\", "/");
        string tag = isAudioFile ? "audio" : "video";
        string extra = isAudioFile ? "" : "style='width:100%;height:100%'";
        string bg = "background:#0A0A0C";
        string html = "<!DOCTYPE html><html><head><meta http-equiv='X-UA-Compatible' content='IE=edge'>" +
            "<style>*{margin:0;padding:0;overflow:hidden}body{" + bg + ";cursor:default}" +
            (isAudioFile ? "" : "video{width:100%;height:100%;object-fit:contain}") +
            "</style></head><body>" +
            "<" + tag + " id='v' src='file:///" + fileUrl + "' autoplay " + extra + "></" + tag + ">" +
            "<script>" +
            "var v=document.getElementById('v');" +
            "function vState(){try{return v.currentTime+'|'+v.duration+'|'+v.paused+'|'+v.volume+'|'+v.muted+'|'+v.ended}catch(e){return '0|0|true|1|false|false'}}" +
            "function vPlay(){v.play()}function vPause(){v.pause()}function vToggle(){if(v.paused)v.play();else v.pause()}" +
            "function vSeek(t){v.currentTime=t}function vVol(val){v.volume=val}function vMute(){v.muted=!v.muted}" +
            "var rmbDown=false;" +
            "document.oncontextmenu=function(){return false};" +
            "document.ondblclick=function(e){if(e.button==0)try{window.external.OnDoubleClick()}catch(ex){}};" +
            "document.onmousedown=function(e){if(e.button==2){rmbDown=true;try{window.external.OnRmbSeekStart(e.clientX)}catch(ex){}}};" +
            "document.onmousemove=function(e){if(rmbDown)try{window.external.OnRmbSeekMove(e.clientX)}catch(ex){}};" +
            "document.onmouseup=function(e){if(e.button==2){rmbDown=false;try{window.external.OnRmbSeekEnd()}catch(ex){}}};" +
            "document.onmousewheel=function(e){try{window.external.OnVolumeWheel(e.wheelDelta)}catch(ex){};return false};" +
            "</script></body></html>";
    }

    private object VideoJS(string funcName, params object[] args)
    {
        return null;
    }

    /// <summary>
    /// Polls the playback state and copies it into the fields the controls paint from, then keeps
    /// the controls and overlay region in step with the cursor. A null answer ends the tick.
    /// </summary>
    private void VideoUpdateTimer_Tick(object sender, EventArgs e)
    {
        if (!isVideoFile && !isAudioFile) return;
        string state = VideoJS("vState") as string;
        if (state == null) return;
        var parts = state.Split('|');
        if (parts.Length >= 6)
        {
            // The script prints numbers with a dot, so parsing uses the invariant culture. A
            // failed parse leaves 0.
            double ct; double.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out ct);
            double dur; double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out dur);
            prevVideoTime = videoCurrentTime;
            videoCurrentTime = ct;
            lastVideoUpdateTime = DateTime.Now;
            // Duration is NaN until the media's metadata loads, so only a positive number replaces
            // the last known value.
            if (!double.IsNaN(dur) && dur > 0) videoDuration = dur;
            // Field 2 is the paused flag, so playing is its negation; field 4 is the muted flag.
            videoPlaying = parts[2] != "true";
            videoMuted = parts[4] == "true";
            // Progress is not overwritten while the user drags either seek gesture; otherwise the
            // thumb would jump back to the polled position.
            if (!videoSeeking && !rmbSeeking && videoDuration > 0)
                seekBarProgress = (float)(videoCurrentTime / videoDuration);
        }
        if (videoOverlay != null && videoOverlay.IsHandleCreated)
        {
            var scPt = scrollContainer.PointToClient(Cursor.Position);
            UpdateGlassButtons(scPt);
            int ph = videoOverlay.Height;
            var ctPt = videoOverlay.PointToClient(Cursor.Position);
            // The controls come back when the cursor is within 80 px above the control bar, found
            // by polling the cursor position. Alpha rises by 0.12 per 50 ms tick.
            bool inCtrlArea = ctPt.Y > ph - VideoControlBarH - 80;
            bool inPanel = scrollContainer.ClientRectangle.Contains(scPt);
            if (inCtrlArea && inPanel)
            {
                videoLastMouseMove = DateTime.Now;
                if (videoControlsAlpha < 1) { videoControlsAlpha = Math.Min(1.0f, videoControlsAlpha + 0.12f); if (videoControlsFadeTimer != null && !videoControlsFadeTimer.Enabled) videoControlsFadeTimer.Start(); }
            }
            UpdateVideoOverlayRegion();
            videoOverlay.Invalidate();
        }
    }

    /// <summary>
    /// Keeps the controls fully visible for 3 s after the last mouse move, or while the bar is
    /// hovered. After that it fades them by 0.04 per 16 ms tick, about 400 ms from full to hidden,
    /// and stops itself at either end.
    /// </summary>
    private void VideoControlsFadeTimer_Tick(object sender, EventArgs e)
    {
        double elapsed = (DateTime.Now - videoLastMouseMove).TotalMilliseconds;
        if (videoControlBarHovered || elapsed < 3000)
        {
            if (videoControlsAlpha < 1)
            {
                videoControlsAlpha = Math.Min(1.0f, videoControlsAlpha + 0.08f);
                if (videoOverlay != null) videoOverlay.Invalidate();
            }
            else videoControlsFadeTimer.Stop();
        }
        else
        {
            videoControlsAlpha = Math.Max(0.0f, videoControlsAlpha - 0.04f);
            if (videoOverlay != null) videoOverlay.Invalidate();
            if (videoControlsAlpha <= 0) videoControlsFadeTimer.Stop();
        }
    }

    /// <summary>
    /// Dispatches overlay drags: a left-drag scrub, right-drag file stepping, or dragging a seek or
    /// volume bar that MouseDown grabbed. Any movement also shows the controls again.
    /// </summary>
    private void VideoOverlay_MouseMove(object sender, MouseEventArgs me)
    {
        videoLastMouseMove = DateTime.Now;
        int panelH = videoOverlay.Height;
        int controlBarTop = panelH - VideoControlBarH;
        videoControlBarHovered = me.Y >= controlBarTop;

        var scPt = scrollContainer.PointToClient(videoOverlay.PointToScreen(me.Location));
        UpdateGlassButtons(scPt);

        if (lmbDown)
        {
            int dx = me.X - lmbStartX;
            // The press counts as a click until it moves more than 5 px; after that it scrubs for
            // the rest of the drag. The position maps across the whole overlay width: with width
            // 1000, X at 250 and a 120 s duration, the seek goes to 30 s.
            if (Math.Abs(dx) > 5 || videoSeeking)
            {
                videoSeeking = true;
                if (videoDuration > 0)
                {
                    float pct = (float)me.X / videoOverlay.Width;
                    seekBarProgress = Math.Max(0.0f, Math.Min(1.0f, pct));
                    double seekT = seekBarProgress * videoDuration;
                    VideoJS("vSeek", seekT.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    videoOverlay.Invalidate();
                }
            }
        }
        else if (rmbDown)
        {
            int dx = me.X - rmbStartX;
            // The first step needs 70 px of travel and later ones 100 px, measured from where the
            // previous step happened. Moving right goes to the next file.
            if (Math.Abs(dx) > (rmbSwitched ? 100 : 70))
            {
                rmbSwitched = true;
                BrowseFile(dx > 0 ? 1 : -1);
                rmbStartX = me.X;
            }
        }
        else
        {
            // A press on the seek or volume bar sets its flag without lmbDown, so its drags arrive
            // here and map relative to that bar's rectangle. The seek-bar path only moves the
            // drawn progress.
            if (videoSeeking && videoDuration > 0)
            {
                var seekRect = GetVideoSeekBarRect(videoOverlay);
                float pct = (float)(me.X - seekRect.X) / seekRect.Width;
                seekBarProgress = Math.Max(0.0f, Math.Min(1.0f, pct));
                videoOverlay.Invalidate();
            }
            if (volumeSeeking)
            {
                var volRect = GetVideoVolBarRect(videoOverlay);
                float pct = (float)(me.X - volRect.X) / volRect.Width;
                videoVolume = Math.Max(0.0f, Math.Min(1.0f, pct));
                VideoJS("vVol", videoVolume.ToString(System.Globalization.CultureInfo.InvariantCulture));
                videoOverlay.Invalidate();
            }
        }

        if (videoControlsAlpha < 1.0f)
        {
            videoControlsAlpha = 1.0f;
            videoOverlay.Invalidate();
            if (videoControlsFadeTimer != null && !videoControlsFadeTimer.Enabled) videoControlsFadeTimer.Start();
        }

        // The cursor is a hand during any drag, over the control bar, or over a visible glass
        // button.
        if (videoControlBarHovered || videoSeeking || volumeSeeking || rmbDown || lmbDown)
            videoOverlay.Cursor = Cursors.Hand;
        else if (HitTestGlassButton(scPt) >= 0)
            videoOverlay.Cursor = Cursors.Hand;
        else
            videoOverlay.Cursor = Cursors.Default;
    }

    /// <summary>
    /// A left press is tested in this order: a glowing glass button, then the seek bar, then the
    /// volume bar, each bar with 10 px extra height. Anything else starts a click-or-scrub. Capture
    /// keeps moves and the release coming when the cursor leaves the overlay.
    /// </summary>
    private void VideoOverlay_MouseDown(object sender, MouseEventArgs me)
    {
        videoLastMouseMove = DateTime.Now;
        if (me.Button == MouseButtons.Left)
        {
            var scPt = scrollContainer.PointToClient(videoOverlay.PointToScreen(me.Location));
            int glassIdx = HitTestGlassButton(scPt);
            if (glassIdx >= 0 && hoverBtnGlow[glassIdx] > 0.15f)
            {
                hoverBtnClickIndex = glassIdx;
                return;
            }

            int panelH = videoOverlay.Height;
            int controlBarTop = panelH - VideoControlBarH;
            if (me.Y >= controlBarTop)
            {
                var seekRect = GetVideoSeekBarRect(videoOverlay);
                seekRect.Inflate(0, 10);
                if (seekRect.Contains(me.Location))
                {
                    videoSeeking = true;
                    videoOverlay.Capture = true;
                    return;
                }
                var volRect = GetVideoVolBarRect(videoOverlay);
                volRect.Inflate(0, 10);
                if (volRect.Contains(me.Location))
                {
                    volumeSeeking = true;
                    videoOverlay.Capture = true;
                    return;
                }
            }

            lmbDown = true;
            lmbStartX = me.X;
            videoSeeking = false;
            videoOverlay.Capture = true;
        }
        else if (me.Button == MouseButtons.Right)
        {
            rmbDown = true;
            rmbStartX = me.X;
            rmbSwitched = false;
            videoOverlay.Capture = true;
        }
    }

    /// <summary>
    /// Only a left press that never turned into a scrub or bar drag toggles play/pause. Releasing
    /// either button clears its drag state and the mouse capture.
    /// </summary>
    private void VideoOverlay_MouseUp(object sender, MouseEventArgs me)
    {
        if (me.Button == MouseButtons.Left)
        {
            if (!videoSeeking && !volumeSeeking && lmbDown)
            {
                VideoJS("vToggle");
            }
            lmbDown = false;
            videoSeeking = false;
            volumeSeeking = false;
            videoOverlay.Capture = false;
        }
        else if (me.Button == MouseButtons.Right)
        {
            rmbDown = false;
            videoOverlay.Capture = false;
        }
    }

    /// <summary>
    /// Changes the volume by delta, clamped to 0..1, on both the wave-out device and the page.
    /// Example: 0.5 gives 32767 = 0x7FFF per channel, packed as 0x7FFF7FFF. Raising the volume
    /// above zero while muted toggles mute off.
    /// </summary>
    public void AdjustVideoVolume(float delta)
    {
        videoVolume = Math.Max(0.0f, Math.Min(1.0f, videoVolume + delta));
        uint vol = (uint)(videoVolume * 0xFFFF);
        uint stereoVol = vol | (vol << 16);
        waveOutSetVolume(IntPtr.Zero, stereoVol);
        VideoJS("vVol", videoVolume.ToString(System.Globalization.CultureInfo.InvariantCulture));
        if (videoMuted && videoVolume > 0) VideoJS("vMute");
        volumeIndicatorAlpha = 1.0f;
        volumeLastChangeTime = DateTime.Now;
        // The label may be painted by the overlay, the scroll container or the canvas, so each one
        // that exists repaints a 100x200 box around the centre. With neither panel present,
        // 800x600 is assumed.
        int px = videoOverlay != null ? videoOverlay.Width : scrollContainer != null ? scrollContainer.Width : 800;
        int py = videoOverlay != null ? videoOverlay.Height : scrollContainer != null ? scrollContainer.Height : 600;
        var indRect = new Rectangle(px / 2 - 50, py / 2 - 100, 100, 200);
        if (videoOverlay != null) videoOverlay.Invalidate(indRect);
        if (scrollContainer != null && scrollContainer.IsHandleCreated) scrollContainer.Invalidate(indRect);
        if (canvas != null && canvas.IsHandleCreated) canvas.Invalidate(indRect);
    }

    public void ToggleVideoPlayback()
    {
        VideoJS("vToggle");
    }

    /// <summary>
    /// Right-drag seeking from the page: StartRmbSeek records the pointer x and the current time,
    /// UpdateRmbSeek maps travel to time, and EndRmbSeek stops. Nothing happens until a duration is
    /// known.
    /// </summary>
    public void StartRmbSeek(int browserX)
    {
        if (videoDuration <= 0) return;
        rmbSeeking = true;
        rmbSeekStartX = browserX;
        rmbSeekStartTime = videoCurrentTime;
    }

    public void UpdateRmbSeek(int browserX)
    {
        if (!rmbSeeking || videoDuration <= 0) return;
        int px = videoOverlay != null ? videoOverlay.Width : scrollContainer != null ? scrollContainer.Width : 800;
        int dx = browserX - rmbSeekStartX;
        // One container width spans the whole duration, with widths under 400 px treated as 400.
        // Example: 600 s over 1200 px is 0.5 s per px, so dragging +100 px from 60 s seeks to 110
        // s, clamped to 0..duration.
        double pixelToTime = videoDuration / Math.Max(400, px);
        double newTime = rmbSeekStartTime + dx * pixelToTime;
        newTime = Math.Max(0, Math.Min(videoDuration, newTime));
        seekBarProgress = (float)(newTime / videoDuration);
        VideoJS("vSeek", newTime.ToString(System.Globalization.CultureInfo.InvariantCulture));
        if (videoOverlay != null) videoOverlay.Invalidate();
    }

    public void EndRmbSeek()
    {
        rmbSeeking = false;
    }

    /// <summary>
    /// The paint order puts the file name and the volume label over the controls.
    /// </summary>
    private void VideoOverlay_Paint(object sender, PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        PaintGlassButtons(g);
        PaintVideoControls(g);
        PaintFileNameIndicator(g);
        PaintVolumeIndicator(g);
    }

    /// <summary>
    /// Formats seconds as m:ss, or as h:mm:ss from one hour up; NaN and negative values show 0:00.
    /// Example: 3725.9 gives 1:02:05, and 75 gives 1:15.
    /// </summary>
    private string FormatTime(double seconds)
    {
        if (double.IsNaN(seconds) || seconds < 0) seconds = 0;
        int s = (int)seconds;
        int m = s / 60;
        s %= 60;
        int hr = m / 60;
        m %= 60;
        if (hr > 0)
            return hr + ":" + m.ToString("D2") + ":" + s.ToString("D2");
        else
            return m + ":" + s.ToString("D2");
    }

    /// <summary>
    /// The seek bar starts after the 50 px play-button area and leaves 200 px on the right for the
    /// time and volume, never narrower than 60 px. Example: a 1000x700 panel gives (50, 667, 750,
    /// 16).
    /// </summary>
    private Rectangle GetVideoSeekBarRect(Control panel)
    {
        int w = panel.Width;
        int h = panel.Height;
        int barY = h - VideoControlBarH;
        int barX = VideoControlBarH;
        int barW = w - VideoControlBarH - 200;
        if (barW < 60) barW = 60;
        return new Rectangle(barX, barY + 17, barW, 16);
    }

    /// <summary>
    /// The volume bar is 60 px wide, ends 30 px from the right edge, and sits at the same height as
    /// the seek bar.
    /// </summary>
    private Rectangle GetVideoVolBarRect(Control panel)
    {
        int w = panel.Width;
        int h = panel.Height;
        int barY = h - VideoControlBarH;
        return new Rectangle(w - 90, barY + 17, 60, 16);
    }

    /// <summary>
    /// Paints the control bar: gradient, play/pause, wave-dash seek track with progress and
    /// playhead, time text, speaker icon and volume bar. Each element brightens as the cursor nears
    /// it through CalcElementGlow. That glow is floored by a share of the overall controls alpha,
    /// so no element vanishes while the controls are shown.
    /// </summary>
    private void PaintVideoControls(Graphics g)
    {
        if ((!isVideoFile && !isAudioFile) || videoControlsAlpha <= 0.01f) return;
        var ctrlPanel = videoOverlay != null ? (Control)videoOverlay : scrollContainer;
        float a = videoControlsAlpha;
        int w = ctrlPanel.Width;
        int h = ctrlPanel.Height;
        int barY = h - VideoControlBarH;

        Color tintColor = Settings.BlurTintColor;
        float lum = ColorHelper.GetBrightness(tintColor);
        // Icon and text colours switch between light and dark by the brightness of the window
        // tint, with 0.45 as the threshold.
        bool bgIsDark = lum < 0.45f;
        Color iconColor = bgIsDark ? Color.FromArgb((int)(a * 210), 210, 218, 235) : Color.FromArgb((int)(a * 210), 25, 25, 35);
        Color textColor = bgIsDark ? Color.FromArgb((int)(a * 100), 180, 190, 210) : Color.FromArgb((int)(a * 100), 50, 50, 65);
        Color volBarFill = Color.FromArgb((int)(a * 200), 120, 160, 230);
        Color seekTrack = bgIsDark ? Color.FromArgb((int)(a * 35), 160, 175, 200) : Color.FromArgb((int)(a * 35), 80, 80, 100);

        var scPt = ctrlPanel.PointToClient(Cursor.Position);

        // A darkening gradient over the bar's 50 rows: alpha grows with the square of the row
        // fraction, from 0 to about 30 at the bottom.
        for (int i = 0; i < VideoControlBarH; i++)
        {
            float t = i / 50f;
            int alpha = (int)(a * 30 * t * t);
            using (var pen = new Pen(Color.FromArgb(alpha, 0, 0, 0)))
                g.DrawLine(pen, 0, barY + i, w, barY + i);
        }

        int btnX = 14;
        int btnCY = barY + VideoControlBarH / 2;
        int pbtnSize = 20;
        float btnGlow = CalcElementGlow(scPt, new PointF(btnX + pbtnSize / 2f, btnCY), 150f);
        btnGlow = Math.Max(btnGlow, a * 0.5f);
        using (var fg = new SolidBrush(Color.FromArgb((int)(btnGlow * 220), iconColor)))
        {
            // Shows pause bars while playing and a play triangle while paused.
            if (videoPlaying)
            {
                int barW = 3, gap = 5;
                int startX = btnX + (pbtnSize - barW * 2 - gap) / 2;
                g.FillRectangle(fg, startX, btnCY - 8, barW, 16);
                g.FillRectangle(fg, startX + barW + gap, btnCY - 8, barW, 16);
            }
            else
            {
                var triangle = new PointF[] {
                    new PointF(btnX + 3, btnCY - 9),
                    new PointF(btnX + pbtnSize - 2, btnCY),
                    new PointF(btnX + 3, btnCY + 9)
                };
                g.FillPolygon(fg, triangle);
            }
        }

        Rectangle seekRect = GetVideoSeekBarRect(ctrlPanel);
        int trackCY = seekRect.Y + seekRect.Height / 2;
        using (var dashBrush = new SolidBrush(Color.FromArgb(40, 255, 255, 255)))
        {
            // The track is drawn as 2 px dashes every 3 px. Their heights follow a sine of x,
            // between 30% and 70% of half the bar height. The filled part repeats the same dashes
            // in the progress colour up to fillW.
            for (int dx = seekRect.X; dx < seekRect.Right; dx += 3)
            {
                float wavePhase = 0.3f + 0.4f * (float)Math.Sin(dx * 0.05);
                int dashH = (int)(wavePhase * (seekRect.Height / 2 - 2));
                g.FillRectangle(dashBrush, dx, trackCY - dashH, 2, dashH * 2);
            }
        }

        float visualProgress = seekBarProgress;
        int fillW = (int)(seekRect.Width * Math.Max(0.0f, Math.Min(1.0f, visualProgress)));
        if (fillW > 2)
        {
            using (var dashFillBrush = new SolidBrush(Color.FromArgb(200, 0, 188, 212)))
            {
                for (int dx = seekRect.X; dx < seekRect.X + fillW; dx += 3)
                {
                    float wavePhase = 0.3f + 0.4f * (float)Math.Sin(dx * 0.05);
                    int dashH = (int)(wavePhase * (seekRect.Height / 2 - 2));
                    g.FillRectangle(dashFillBrush, dx, trackCY - dashH, 2, dashH * 2);
                }
            }
        }

        using (var curveLine = new Pen(Color.White, 2))
        {
            g.DrawLine(curveLine, seekRect.X + fillW, seekRect.Y, seekRect.X + fillW, seekRect.Bottom);
        }

        float dotGlow = CalcElementGlow(scPt, new PointF(seekRect.X + fillW, seekRect.Y + seekRect.Height / 2f), 100f);
        dotGlow = Math.Max(dotGlow, videoSeeking ? 1.0f : a * 0.3f);
        int dotX = seekRect.X + fillW;
        int dotY = seekRect.Y + seekRect.Height / 2;
        // The playhead dot's radius grows from 4 to 7 px with glow; dragging the seek bar forces
        // full glow.
        int dotR = (int)(4 + dotGlow * 3);
        using (var dotBrush = new SolidBrush(Color.FromArgb((int)(dotGlow * 240), 200, 215, 245)))
            g.FillEllipse(dotBrush, dotX - dotR, dotY - dotR, dotR * 2, dotR * 2);
        using (var dotBorder = new Pen(Color.FromArgb((int)(dotGlow * 60), 160, 180, 220), 1))
            g.DrawEllipse(dotBorder, dotX - dotR, dotY - dotR, dotR * 2, dotR * 2);

        string timeStr = FormatTime(videoCurrentTime) + " / " + FormatTime(videoDuration);
        using (var fontT = new Font("Segoe UI", 11f, FontStyle.Regular, GraphicsUnit.Pixel))
        {
            SizeF tsz = g.MeasureString(timeStr, fontT);
            float timeX = seekRect.Right + 12;
            float timeY = barY + (VideoControlBarH - tsz.Height) / 2;
            float timeGlow = CalcElementGlow(scPt, new PointF(timeX + tsz.Width / 2f, timeY + tsz.Height / 2f), 120f);
            timeGlow = Math.Max(timeGlow, a * 0.4f);
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            using (var tb = new SolidBrush(Color.FromArgb((int)(timeGlow * 150), textColor)))
                g.DrawString(timeStr, fontT, tb, timeX, timeY);
        }

        // Speaker icon 118 px from the right: a six-segment outline, then a red cross when muted,
        // or else one or two sound arcs, the second above 40% volume.
        int muteX = w - 118;
        int muteY = barY + VideoControlBarH / 2;
        float muteGlow = CalcElementGlow(scPt, new PointF(muteX + 8, muteY), 130f);
        muteGlow = Math.Max(muteGlow, a * 0.4f);
        Color muteColor = videoMuted ? Color.FromArgb((int)(muteGlow * 120), textColor) : Color.FromArgb((int)(muteGlow * 200), iconColor);
        int mY = muteY - 6;
        using (var sp = new Pen(muteColor, 1.2f))
        {
            g.DrawLine(sp, muteX, mY + 4, muteX + 4, mY + 4);
            g.DrawLine(sp, muteX + 4, mY + 4, muteX + 8, mY);
            g.DrawLine(sp, muteX + 8, mY, muteX + 8, mY + 12);
            g.DrawLine(sp, muteX + 8, mY + 12, muteX + 4, mY + 8);
            g.DrawLine(sp, muteX + 4, mY + 8, muteX, mY + 8);
            g.DrawLine(sp, muteX, mY + 8, muteX, mY + 4);
            if (videoMuted)
            {
                using (var mp = new Pen(Color.FromArgb((int)(muteGlow * 160), 220, 100, 100), 1.2f))
                {
                    g.DrawLine(mp, muteX + 11, mY + 3, muteX + 17, mY + 9);
                    g.DrawLine(mp, muteX + 17, mY + 3, muteX + 11, mY + 9);
                }
            }
            else
            {
                using (var vp = new Pen(Color.FromArgb((int)(muteGlow * 80), muteColor), 1))
                {
                    g.DrawArc(vp, muteX + 10, mY + 1, 8, 10, -45, 90);
                    if (videoVolume > 0.4f) g.DrawArc(vp, muteX + 13, mY - 1, 10, 14, -50, 100);
                }
            }
        }

        Rectangle volRect = GetVideoVolBarRect(ctrlPanel);
        int volTrackY = volRect.Y + volRect.Height / 2 - 2;
        float volGlow = CalcElementGlow(scPt, new PointF(volRect.X + volRect.Width / 2f, volRect.Y + volRect.Height / 2f), 100f);
        volGlow = Math.Max(volGlow, volumeSeeking ? 1.0f : a * 0.3f);
        // A muted player shows an empty volume bar, while videoVolume keeps the level to restore.
        float visualVol = videoMuted ? 0.0f : videoVolume;
        using (var volTB = new SolidBrush(Color.FromArgb((int)(volGlow * 50), seekTrack)))
        using (var roundRect = CreateRoundRectPath(volRect.X, volTrackY, volRect.Width, 4, 2))
            g.FillPath(volTB, roundRect);
        int fillVW = (int)(volRect.Width * visualVol);
        if (fillVW > 2)
        {
            using (var volFill = new SolidBrush(Color.FromArgb((int)(volGlow * 200), volBarFill)))
            using (var roundRectFill = CreateRoundRectPath(volRect.X, volTrackY, fillVW, 4, 2))
                g.FillPath(volFill, roundRectFill);
        }
        int dotVolX = volRect.X + fillVW;
        int dotVolY = volRect.Y + volRect.Height / 2;
        int dotVolR = (int)(3 + volGlow * 3);
        using (var vdotBrush = new SolidBrush(Color.FromArgb((int)(volGlow * 220), 200, 215, 245)))
            g.FillEllipse(vdotBrush, dotVolX - dotVolR, dotVolY - dotVolR, dotVolR * 2, dotVolR * 2);
    }

    /// <summary>
    /// Maps cursor distance to 1 within GlowFullRadius, to 0 beyond maxRadius, and to 1 - t*t in
    /// between. Example: maxRadius 150 at distance 81 gives t = 0.5 and glow 0.75.
    /// </summary>
    private float CalcElementGlow(Point cursor, PointF elementCenter, float maxRadius)
    {
        float dx = cursor.X - elementCenter.X;
        float dy = cursor.Y - elementCenter.Y;
        float dist = (float)Math.Sqrt(dx * dx + dy * dy);
        if (dist <= GlowFullRadius) return 1.0f;
        if (dist >= maxRadius) return 0.0f;
        float t = (dist - GlowFullRadius) / (maxRadius - GlowFullRadius);
        return 1.0f - t * t;
    }

    /// <summary>
    /// Draws a vertical volume bar and level text at the panel centre. Painting also advances the
    /// fade: full for 1.5 s after the last change, then linear over 0.8 s, so 1.9 s after a change
    /// alpha is 0.5. The fade therefore moves only while something repaints this area.
    /// </summary>
    private void PaintVolumeIndicator(Graphics g)
    {
        if (volumeIndicatorAlpha <= 0.01f) return;
        double elapsed = (DateTime.Now - volumeLastChangeTime).TotalMilliseconds;
        if (elapsed > 1500)
        {
            float t = (float)((elapsed - 1500) / 800);
            volumeIndicatorAlpha = Math.Max(0.0f, 1.0f - t);
        }
        if (volumeIndicatorAlpha <= 0.01f) return;
        float a = volumeIndicatorAlpha;
        var volPanel = videoOverlay != null ? (Control)videoOverlay : scrollContainer;
        int cx = volPanel.Width / 2;
        int cy = volPanel.Height / 2;
        int barW = 4, barH = 140;
        int barX = cx - barW / 2;
        int barY = cy - barH / 2;
        g.CompositingQuality = CompositingQuality.HighQuality;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var bg = new SolidBrush(Color.FromArgb((int)(a * 50), 0, 0, 0)))
            g.FillRectangle(bg, barX, barY, barW, barH);
        float vol = videoMuted ? 0 : videoVolume;
        int fillH = (int)(barH * vol);
        if (fillH > 0)
        {
            using (var fb = new SolidBrush(Color.FromArgb((int)(a * 255), 255, 255, 255)))
                g.FillRectangle(fb, barX, barY + barH - fillH, barW, fillH);
            using (var cb = new SolidBrush(Color.FromArgb((int)(a * 255), 255, 255, 255)))
                g.FillEllipse(cb, barX - 3, barY + barH - fillH - 5, 10, 10);
        }
        // Shows MUTE when muted, otherwise the level as a whole percent, truncated.
        string volText = videoMuted ? "MUTE" : ((int)(videoVolume * 100)) + "%";
        using (var volFont = new Font(_bebasFont ?? FontFamily.GenericSansSerif, 24, FontStyle.Regular, GraphicsUnit.Pixel))
        using (var volBrush = new SolidBrush(Color.FromArgb((int)(a * 255), 255, 255, 255)))
        {
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            SizeF sz = g.MeasureString(volText, volFont);
            g.DrawString(volText, volFont, volBrush, cx - sz.Width / 2, barY + barH + 15);
        }
    }

    /// <summary>
    /// Draws the name with its 1-based position in the folder, for example 'photo.png  (3/12)', in
    /// a translucent box at the top left. Without a folder list the total reads 1.
    /// </summary>
    private void PaintFileNameIndicator(Graphics g)
    {
        if (fileNameAlpha <= 0.01f || currentFilePath == null) return;
        float a = fileNameAlpha;
        string fileName = Path.GetFileName(currentFilePath);
        int fileNum = currentFileIndex + 1;
        int totalFiles = folderFiles != null ? folderFiles.Length : 1;
        string displayText = fileName + "  (" + fileNum + "/" + totalFiles + ")";
        using (var font = new Font("Segoe UI", 12, FontStyle.Regular, GraphicsUnit.Pixel))
        {
            SizeF sz = g.MeasureString(displayText, font);
            float w = sz.Width + 20;
            float h = sz.Height + 10;
            float rectX = 10;
            float rectY = 8;
            using (var bg = new SolidBrush(Color.FromArgb((int)(a * 18), 200, 210, 230)))
                g.FillRectangle(bg, rectX, rectY, w, h);
            using (var outline = new Pen(Color.FromArgb((int)(a * 70), 225, 232, 245), 1))
                g.DrawRectangle(outline, rectX, rectY, w, h);
            Color tintColor = Settings.BlurTintColor;
            float lum = ColorHelper.GetBrightness(tintColor);
            Color iconColor = lum < 0.45f ? Color.FromArgb((int)(a * 200), 220, 228, 242) : Color.FromArgb((int)(a * 200), 30, 30, 40);
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            using (var tb = new SolidBrush(iconColor))
                g.DrawString(displayText, font, tb, rectX + 10, rectY + 5);
        }
    }

    /// <summary>
    /// Creates the 16 ms timer that fades the file-name label; ShowFileName starts it.
    /// </summary>
    private void SetupFileNameOverlay()
    {
        fileNameFadeTimer = new System.Windows.Forms.Timer();
        fileNameFadeTimer.Interval = 16;
        fileNameFadeTimer.Tick += FileNameFadeTimer_Tick;
    }

    /// <summary>
    /// Shows the label at full opacity and restarts its fade clock. The label stays for 2 s and
    /// then fades over 1 s.
    /// </summary>
    private void ShowFileName()
    {
        if (currentFilePath == null) return;
        fileNameAlpha = 1.0f;
        fileNameShowTime = DateTime.Now;
        fileNameFadeTimer.Start();
        // Repaints the label corner on the overlay if one exists, else on the scroll container,
        // and on the canvas as well.
        if (videoOverlay != null) videoOverlay.Invalidate(new Rectangle(0, 0, 400, 80)); else if (scrollContainer != null && scrollContainer.IsHandleCreated) scrollContainer.Invalidate(new Rectangle(0, 0, 400, 80));
        if (canvas != null && canvas.IsHandleCreated) canvas.Invalidate(new Rectangle(0, 0, 400, 80));
    }

    /// <summary>
    /// Leaves the label alone for 2 s, then lowers alpha linearly: 2.5 s after showing it is 0.5.
    /// At 3 s the timer stops.
    /// </summary>
    private void FileNameFadeTimer_Tick(object sender, EventArgs e)
    {
        double elapsed = (DateTime.Now - fileNameShowTime).TotalMilliseconds;
        if (elapsed < 2000) return;
        double fade = elapsed - 2000;
        float alpha = 1.0f - (float)(fade / 1000.0);
        if (alpha <= 0)
        {
            fileNameAlpha = 0;
            fileNameFadeTimer.Stop();
        }
        else
            fileNameAlpha = alpha;
        if (videoOverlay != null) videoOverlay.Invalidate(new Rectangle(0, 0, 400, 80)); else if (scrollContainer != null && scrollContainer.IsHandleCreated) scrollContainer.Invalidate(new Rectangle(0, 0, 400, 80));
        if (canvas != null && canvas.IsHandleCreated) canvas.Invalidate(new Rectangle(0, 0, 400, 80));
    }

    /// <summary>
    /// Steps through the folder by direction, wrapping from last to first and back, and does
    /// nothing with fewer than two files. An image comes from the cache as a clone, because
    /// UpdateImageContent takes ownership, or is decoded on a miss. The name label and the
    /// dimmed-background rebuild wait for a 400 ms pause in browsing.
    /// </summary>
    public void BrowseFile(int direction)
    {
        if (folderFiles == null || folderFiles.Length <= 1) return;

        int newIndex = currentFileIndex + direction;
        if (newIndex < 0) newIndex = folderFiles.Length - 1;
        if (newIndex >= folderFiles.Length) newIndex = 0;
        if (newIndex == currentFileIndex) return;

        currentFileIndex = newIndex;
        currentFilePath = folderFiles[currentFileIndex];
        PerformanceLogger.Log("BrowseFile", -1, $"Index: {currentFileIndex}, Path: {currentFilePath}");

        string ext = Path.GetExtension(currentFilePath).ToLowerInvariant();
        bool isVideo = VideoExtensions.Contains(ext);
        bool isAudio = AudioExtensions.Contains(ext);

        if (isVideo || isAudio)
        {
            // Video navigation disabled - ignore
        }
        else
        {
            isVideoFile = false;
            isAudioFile = false;
            Bitmap loaded = null;
            lock (imageCache) { if (imageCache.ContainsKey(currentFileIndex)) loaded = (Bitmap)imageCache[currentFileIndex].Clone(); }
            if (loaded == null)
            {
                // A file the decoder cannot read is reported, and the current picture stays.
                try { loaded = LoadImageFromFile(currentFilePath); }
                catch { TrayApp.ShowNotification("Ошибка", "Не удалось открыть " + Path.GetFileName(currentFilePath), ToolTipIcon.Error, 3000); return; }
            }
            UpdateImageContent(loaded);
            // Refills the cache around the new index and evicts far entries on the thread pool.
            PreloadNeighborImages();
        }

        // Defer file name display - debounced
        if (delayedNameTimer == null)
        {
            // Each browse restarts the 400 ms timer, so a fast burst of steps rebuilds the dimmed
            // background and shows the name once, after the last step.
            delayedNameTimer = new System.Windows.Forms.Timer { Interval = 400 };
            delayedNameTimer.Tick += (s, e) => { delayedNameTimer.Stop(); CreateBlurredBitmap(); ShowFileName(); };
        }
        delayedNameTimer.Stop();
        delayedNameTimer.Start();
    }

    /// <summary>
    /// Takes ownership of img as the new captured image, disposes the old one, and resets bounds,
    /// crop and clip to the new size. The detector, the canvas and Direct2D get the new bitmap.
    /// zoomLevel is kept, so the next image appears at the same scale, re-centred.
    /// </summary>
    private void UpdateImageContent(Bitmap img)
    {
        using (PerformanceLogger.Measure("UpdateImageContent"))
        {
            if (captured != null) captured.Dispose();
            captured = img;
            editorDetector.SetScreen(captured);
            bounds = new Rectangle(0, 0, img.Width, img.Height);
            cropRect = bounds;

            if (clipPath != null) clipPath.Dispose();
            clipPath = new GraphicsPath();
            clipPath.AddRectangle(bounds);

            // When the user browses faster than once per 200 ms, the dimmed background is not
            // rebuilt, which keeps rapid stepping responsive; BrowseFile's name timer rebuilds it
            // once browsing pauses.
            if ((DateTime.Now - lastBrowseTime).TotalMilliseconds > 200)
                CreateBlurredBitmap();

            if (canvas != null)
            {
                canvas.SetOriginalBitmap(captured);
            }
            D2DRenderer.UploadBitmap(captured);

            // Center image after size change
            CenterImage();

            // Stamped after the check above, so the 200 ms gap is measured between consecutive
            // swaps.
            lastBrowseTime = DateTime.Now;
        }
    }

    /// <summary>
    /// On a pool thread, loads neighbours nearest first: offset 1 on both sides, then 2, up to
    /// CacheRadius, skipping cached, video and audio entries. It then drops entries more than
    /// CacheRadius + 2 steps away around the wrap. The current index is copied first, so a later
    /// browse does not move the centre this worker uses.
    /// </summary>
    private void PreloadNeighborImages()
    {
        if (folderFiles == null || imageCache == null) return;
        int curIdx = currentFileIndex;
        System.Threading.ThreadPool.QueueUserWorkItem(_ =>
        {
            for (int offset = 1; offset <= CacheRadius; offset++)
            {
                foreach (int dir in new[] { -1, 1 })
                {
                    // The index wraps around the folder, also when the offset exceeds the file
                    // count. For example, with 8 files, current index 1, offset 3 and direction
                    // -1: ((1 - 3) % 8 + 8) % 8 = 6.
                    int idx = ((curIdx + offset * dir) % folderFiles.Length + folderFiles.Length) % folderFiles.Length;
                    lock (imageCache) { if (imageCache.ContainsKey(idx)) continue; }
                    string ext = Path.GetExtension(folderFiles[idx]).ToLowerInvariant();
                    if (VideoExtensions.Contains(ext) || AudioExtensions.Contains(ext)) continue;
                    // Files that fail to load are skipped without stopping the rest of the
                    // preload.
                    // Another preload may have filled the entry meanwhile; then this copy goes.
                    try { Bitmap bmp = LoadImageFromFile(folderFiles[idx]); lock (imageCache) { if (imageCache.ContainsKey(idx)) bmp.Dispose(); else imageCache[idx] = bmp; } }
                    catch { }
                }
            }
            lock (imageCache)
            {
                var remove = new List<int>(imageCache.Keys);
                foreach (int k in remove)
                {
                    // Distance is the shorter way around the folder. Example: with 20 files,
                    // centre 1 and key 19, the direct distance is 18 and the wrapped one 2, so the
                    // entry stays. Any key more than 7 steps away is disposed and removed.
                    int dist = Math.Abs(k - curIdx); dist = Math.Min(dist, folderFiles.Length - dist);
                    if (dist > CacheRadius + 2) { imageCache[k].Dispose(); imageCache.Remove(k); }
                }
            }
        });
    }

    /// <summary>
    /// Opens a file in a new non-modal editor. An unreadable file throws out of the constructor
    /// here.
    /// </summary>
    public static void OpenFile(string path)
    {
        EditorForm editor = new EditorForm(path);
        editor.Show();
    }

    /// <summary>
    /// Static and shared by all editors: FinalizeInit sets it, and closing or disposing any editor
    /// clears it.
    /// </summary>
    public static bool IsOpen { get; private set; }

    public bool IsVideoFile => isVideoFile;
    public bool IsAudioFile => isAudioFile;
    public bool IsViewerMode => viewerMode;
    public float ZoomLevel => zoomLevel;
    public Bitmap CapturedImage => captured;
    public Bitmap BlurredBitmap => blurredBitmap;
    public Rectangle AutoDetectedRect => autoDetectedRect;
    public bool AltPressed => altPressed;
    public Rectangle CropRect => cropRect;
    public Rectangle Bounds => bounds;
    /// <summary>
    /// Without a canvas these return a new empty list on each access, so additions to it are not
    /// kept.
    /// </summary>
    public List<HighlightRect> Highlights => canvas != null ? canvas.Highlights : new List<HighlightRect>();
    public List<ArrowAnnotation> Arrows => canvas != null ? canvas.Arrows : new List<ArrowAnnotation>();
    public List<NumberMarker> Markers => canvas != null ? canvas.Markers : new List<NumberMarker>();
    public List<TextBlock> TextBlocks => canvas != null ? canvas.TextBlocks : new List<TextBlock>();
    public List<CommentBubble> CommentBubbles => canvas != null ? canvas.CommentBubbles : new List<CommentBubble>();

    /// <summary>
    /// Treats the path as a rectangle when it has exactly four points, each within 5 px of both a
    /// vertical and a horizontal side of the bounds. A path from AddRectangle passes; an ellipse or
    /// freehand path has more points and fails.
    /// </summary>
    private bool IsPathRectangular(GraphicsPath path, Rectangle pathBounds)
    {
        PointF[] points = path.PathPoints;
        if (points.Length != 4) return false;
        foreach (PointF p in points)
        {
            bool isCorner = (Math.Abs(p.X - pathBounds.Left) < 5 || Math.Abs(p.X - pathBounds.Right) < 5) &&
                            (Math.Abs(p.Y - pathBounds.Top) < 5 || Math.Abs(p.Y - pathBounds.Bottom) < 5);
            if (!isCorner) return false;
        }
        return true;
    }

    /// <summary>
    /// Rebuilds the dimmed background from captured at bounds size and disposes the previous copy.
    /// captured and bounds must already describe the current image.
    /// </summary>
    private void CreateBlurredBitmap()
    {
        if (blurredBitmap != null) blurredBitmap.Dispose();
        blurredBitmap = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppArgb);
        using (Graphics g = Graphics.FromImage(blurredBitmap))
        {
            g.DrawImageUnscaled(captured, 0, 0);
            using (SolidBrush dimBrush = new SolidBrush(Color.FromArgb(Settings.DimAlpha, 0, 0, 0)))
            {
                g.FillRectangle(dimBrush, 0, 0, bounds.Width, bounds.Height);
            }
        }
    }

    /// <summary>
    /// Sets up the borderless, double-buffered window and sizes it to the image. It builds the
    /// control tree: a scroll container holding the canvas, and a hidden insert panel docked right.
    /// </summary>
    private void InitializeForm()
    {
        Text = "";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(35, 35, 38);
        MinimumSize = new Size(250, 200);
        DoubleBuffered = true;
        SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

        // Size window to fit image, but not larger than screen
        Rectangle workArea = ScreenGeometry.ActiveWorkingArea;
        int maxW = workArea.Width - 100, maxH = workArea.Height - 100;
        // With auto-fit on, a large image is zoomed down to fit the work area less 100 px.
        // Example: a 1920x1040 work area allows 1820x940, so a 3000x1500 image gets min(0.607,
        // 0.627) = 0.607 and shows as 1820x910 in an 1820x940 window.
        if (Settings.AutoFitToWindow && (bounds.Width > maxW || bounds.Height > maxH))
        {
            float scaleX = (float)maxW / bounds.Width;
            float scaleY = (float)maxH / bounds.Height;
            zoomLevel = Math.Min(1.0f, Math.Min(scaleX, scaleY));
        }

        int imageW = (int)(bounds.Width * zoomLevel);
        int imageH = (int)(bounds.Height * zoomLevel);
        int formW = Math.Min(imageW + 40, maxW);
        int formH = Math.Min(imageH + 40, maxH);
        // The window is the image plus 40 px, capped by the work area and at least 350x250, so a
        // 200x100 image still opens at 350x250.
        formW = Math.Max(formW, 350);
        formH = Math.Max(formH, 250);
        Size = new Size(formW, formH);

        // ScrollContainer with transparent region for the image
        scrollContainer = new DoubleBufferedPanel();
        scrollContainer.Dock = DockStyle.Fill;
        scrollContainer.AutoScroll = false;
        scrollContainer.BackColor = Color.FromArgb(35, 35, 38);
        ((DoubleBufferedPanel)scrollContainer).TransparentBackground = true;

        // Canvas IS the image — one control for both
        canvas = new AnnotationCanvas(this);
        canvas.Dock = DockStyle.Fill;
        scrollContainer.Controls.Add(canvas);

        scrollContainer.Resize += (s, e) => { CenterImage(); };

        // A left press on a glowing glass button records the button; a press anywhere else starts
        // dragging the window.
        scrollContainer.MouseDown += (s, me) =>
        {
            if (me.Button == MouseButtons.Left)
            {

                int btnIdx = HitTestGlassButton(me.Location);
                if (btnIdx >= 0 && hoverBtnGlow[btnIdx] > 0.15f)
                {
                    hoverBtnClickIndex = btnIdx;
                }
                else
                {
                    formDragging = true;
                    formDragStart = me.Location;
                }
            }
        };
        scrollContainer.MouseMove += (s, me) =>
        {
            if (formDragging)
            {

                // The container moves with the window, so the cursor's container position returns
                // to formDragStart after each move, and adding the offset on every event follows
                // the cursor. Example: a press at (50,10) and a move to (60,12) shift the window
                // by (10,2).
                Location = new Point(Location.X + me.X - formDragStart.X, Location.Y + me.Y - formDragStart.Y);
            }
            UpdateGlassButtons(me.Location);
        };
        scrollContainer.MouseUp += (s, me) =>
        {
            // A pressed glass button fires only if the release is over the same button; otherwise
            // the press is dropped.
            if (hoverBtnClickIndex >= 0 && me.Button == MouseButtons.Left)
            {
                int btnIdx = hoverBtnClickIndex;
                hoverBtnClickIndex = -1;
                if (HitTestGlassButton(me.Location) == btnIdx)
                    hoverBtnActions[btnIdx]();
            }
            else
            {
                formDragging = false;
            }
        };
        scrollContainer.Paint += ScrollContainer_Paint;

        insertPanel = new InsertPanel(this);
        insertPanel.Dock = DockStyle.Right;
        insertPanel.Visible = false;
        insertPanel.InsertSuccess += InsertPanel_InsertSuccess;
        insertPanel.CloseRequested += (s, e) => { CloseInsertPanel(); };

        InitGlassButtons();

        zoomFadeTimer = new System.Windows.Forms.Timer();
        zoomFadeTimer.Interval = 16;
        zoomFadeTimer.Tick += ZoomFadeTimer_Tick;
        Controls.Add(scrollContainer);
        Controls.Add(insertPanel);
        insertPanel.SendToBack();

        // Centres once here; the Shown handler and resizes centre again once the real sizes are
        // known.
        CenterImage();
        CheckWordAvailability();
    }

    /// <summary>
    /// The second init step after InitializeForm: it sets up keys, Direct2D, the Shown work and the
    /// zoom timer. SetZoom and ApplyZoom use zoomTimer, so they must not run before this.
    /// </summary>
    private void FinalizeInit()
    {
        // KeyPreview routes keys to the form before the focused canvas sees them.
        KeyPreview = true;
        KeyDown += EditorForm_KeyDown;
        KeyUp += EditorForm_KeyUp;
        IsOpen = true;
        canvas.SetOriginalBitmap(captured);
        InitializeDirect2D();
        // Corner rounding and blur need the window handle and the final size, so they wait for
        // Shown.
        Shown += (s, e) => { ApplyRoundedCorners(); EnableBlurBackground(); CenterImage(); };

        // Syncs the animation target with any fit zoom InitializeForm chose, so the first step
        // starts from the scale being shown.
        targetZoom = zoomLevel;
        zoomTimer = new System.Windows.Forms.Timer();
        zoomTimer.Interval = 16;
        zoomTimer.Tick += ZoomTimer_Tick;
    }

    private void CheckWordAvailability()
    {
    }

    /// <summary>
    /// Closes the panel, then the editor. BeginInvoke defers the close until this event handler has
    /// returned.
    /// </summary>
    private void InsertPanel_InsertSuccess(object sender, EventArgs e)
    {
        CloseInsertPanel();
        if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(Close));
    }

    /// <summary>
    /// Hides the insert panel, lets Space and Alt work again, and gives focus back to the canvas.
    /// </summary>
    private void CloseInsertPanel()
    {
        if (insertPanel == null) return;
        insertPanel.Close();
        wordDialogOpen = false;
        canvas.Focus();
    }

    /// <summary>
    /// Paints the window's background tint. With self-drawn rounded corners, SourceCopy writes
    /// alpha instead of blending: the whole area gets opaque tint, then the rounded interior is
    /// replaced by tint at BlurTintAlpha and outlined. Otherwise the whole area gets the
    /// translucent tint. The optional border is the tint lightened by 40 per channel, for example
    /// (30,30,35) becomes (70,70,75).
    /// </summary>
    private void ScrollContainer_Paint(object sender, PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        int cornerRadius = Settings.CornerRadius;
        int w = scrollContainer.Width;
        int h = scrollContainer.Height;

        Color tint = Settings.BlurTintColor;
        int alpha = Settings.BlurTintAlpha;

        CompositingMode oldMode = g.CompositingMode;

        if (isWin10RoundedCorners && cornerRadius > 0)
        {
            g.CompositingMode = CompositingMode.SourceCopy;
            using (var fullBrush = new SolidBrush(Color.FromArgb(255, tint.R, tint.G, tint.B)))
                g.FillRectangle(fullBrush, 0, 0, w, h);

            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var path = CreateRoundRectPath(0, 0, w, h, cornerRadius))
            using (var brush = new SolidBrush(Color.FromArgb(alpha, tint.R, tint.G, tint.B)))
                g.FillPath(brush, path);

            g.CompositingMode = CompositingMode.SourceOver;
            using (var path = CreateRoundRectPath(0, 0, w - 1, h - 1, cornerRadius))
            using (var pen = new Pen(Color.FromArgb(220, tint.R, tint.G, tint.B), 1.5f))
                g.DrawPath(pen, path);
        }
        else
        {
            g.CompositingMode = CompositingMode.SourceCopy;
            using (var brush = new SolidBrush(Color.FromArgb(alpha, tint.R, tint.G, tint.B)))
                g.FillRectangle(brush, 0, 0, w, h);
        }

        g.CompositingMode = oldMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        if (Settings.ShowWindowBorder)
        {
            int borderR = Math.Min(255, tint.R + 40);
            int borderG = Math.Min(255, tint.G + 40);
            int borderB = Math.Min(255, tint.B + 40);
            Color borderColor = Color.FromArgb(100, borderR, borderG, borderB);

            if (cornerRadius > 0)
            {
                using (var path = CreateRoundRectPath(0, 0, w - 1, h - 1, cornerRadius))
                using (var pen = new Pen(borderColor, 1f))
                    g.DrawPath(pen, path);
            }
            else
            {
                using (var pen = new Pen(borderColor, 1f))
                    g.DrawRectangle(pen, 0, 0, w - 1, h - 1);
            }
        }


    }

    /// <summary>
    /// Builds a gear from 16 vertices, alternating every 22.5 degrees between the outer radius and
    /// 65% of it. The inner circle is in the same path, and the default alternate fill mode leaves
    /// it as a hole.
    /// </summary>
    private void DrawGearIcon(Graphics g, int x, int y, int size, bool hovered)
    {
        PointF center = new PointF(x + size / 2f, y + size / 2f);
        float outerR = size / 2f - 1;
        float innerR = size / 5f;
        int teeth = 8;

        List<PointF> points = new List<PointF>();
        for (int i = 0; i < teeth * 2; i++)
        {
            float angle = (float)(i * Math.PI / teeth);
            float r = (i % 2 == 0) ? outerR : outerR * 0.65f;
            points.Add(new PointF(
                center.X + (float)Math.Cos(angle) * r,
                center.Y + (float)Math.Sin(angle) * r));
        }
        using (GraphicsPath path = new GraphicsPath())
        {
            path.AddPolygon(points.ToArray());
            path.AddEllipse(center.X - innerR, center.Y - innerR, innerR * 2, innerR * 2);

            Color c = hovered ? Color.FromArgb(220, 220, 220) : Color.FromArgb(140, 140, 140);
            using (SolidBrush b = new SolidBrush(c))
                g.FillPath(b, path);
        }
    }

    /// <summary>
    /// Order matters here: video keys come first, then Ctrl+Space, which works even while typing.
    /// With the text editor active, all other keys are left to it.
    /// </summary>
    private void EditorForm_KeyDown(object sender, KeyEventArgs e)
    {
        // Video playback controls
        if (isVideoFile)
        {
            if (e.KeyCode == Keys.Space && !e.Control)
            {
                VideoJS("vToggle");
                e.SuppressKeyPress = true; e.Handled = true;
                return;
            }
            // The arrow keys seek 5 s, clamped to 0 and to the known duration.
            if (e.KeyCode == Keys.Left && !e.Control)
            {
                double newT = Math.Max(0, videoCurrentTime - 5);
                VideoJS("vSeek", newT.ToString(System.Globalization.CultureInfo.InvariantCulture));
                e.Handled = true;
                return;
            }
            if (e.KeyCode == Keys.Right && !e.Control)
            {
                double newT = Math.Min(videoDuration, videoCurrentTime + 5);
                VideoJS("vSeek", newT.ToString(System.Globalization.CultureInfo.InvariantCulture));
                e.Handled = true;
                return;
            }
            if (e.KeyCode == Keys.M) { VideoJS("vMute"); e.Handled = true; return; }
        }
        // Ctrl+Space with the insert panel open inserts through the panel; with the panel closed
        // it starts the AI description insert.
        if (e.KeyCode == Keys.Space && e.Control && insertPanel != null && insertPanel.Visible)
        {
            e.SuppressKeyPress = true;
            e.Handled = true;
            insertPanel.DoInsert();
            return;
        }

        if (e.KeyCode == Keys.Space && e.Control && (insertPanel == null || !insertPanel.Visible))
        {
            e.SuppressKeyPress = true;
            e.Handled = true;
            QuickAIInsert();
            return;
        }

        // While the text editor is active, leave all other keys to it (letters, digits, etc.).
        if (canvas != null && canvas.IsTextInputActive)
            return;

        // Space down starts the 250 ms hold timer, and spaceHeld ignores auto-repeat keydowns
        // until release. A release before the timer fires copies and closes; holding past it opens
        // the Word panel.
        if (e.KeyCode == Keys.Space && !spaceHeld)
        {
            spaceHeld = true;
            spaceDownTime = DateTime.Now;
            if (spaceHoldTimer == null)
            {
                spaceHoldTimer = new System.Windows.Forms.Timer();
                spaceHoldTimer.Interval = SpaceHoldThreshold;
                spaceHoldTimer.Tick += SpaceHoldTimer_Tick;
            }
            spaceHoldTimer.Start();
            e.Handled = true;
        }
        else if (e.Control && e.KeyCode == Keys.Z)
        {
            Undo();
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.F1)
        {
            // F1 toggles the full hints and restarts their appear animation.
            hintsForced = !hintsForced;
            hintsShownAt = DateTime.Now;
            if (canvas != null) canvas.Invalidate();
        }
        else if (e.KeyCode == Keys.Escape)
        {
            Close();
            e.Handled = true;
        }
        else if (e.Control && e.KeyCode == Keys.S)
        {
            SaveImage();
            e.Handled = true;
        }
        else if (e.Control && e.KeyCode == Keys.O)
        {
            OpenFileDialog();
            e.Handled = true;
        }
        else
        {
            if (viewerMode)
            {
                // R — fit image to window; F — 100% zoom.
                if (e.KeyCode == Keys.R) { FitToWindow(); e.Handled = true; return; }
                if (e.KeyCode == Keys.F) { SetZoom(1.0f); e.Handled = true; return; }
            }
            // Plus and minus step the zoom by 1.25x without an anchor point.
            if (e.KeyCode == Keys.Oemplus || e.KeyCode == Keys.Add)
            {
                ApplyZoom(1.0f);
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.OemMinus || e.KeyCode == Keys.Subtract)
            {
                ApplyZoom(-1.0f);
                e.Handled = true;
            }
            else if (e.Alt && !altPressed && altWasReleasedOnce)
            {
                // Alt starts detection only if Alt has been released once since the editor opened.
                // e.Alt is true on the Alt key's own keydown.
                altPressed = true;
                canvas.Cursor = Cursors.Cross;
                Point mousePos = canvas.PointToClient(Cursor.Position);
                // The canvas position goes through the canvas's viewport transform to get image
                // pixels for the detector, as the canvas's own mouse moves do.
                Point imgMousePos = new Point((int)((mousePos.X - canvas.DrawX) / canvas.DrawScale), (int)((mousePos.Y - canvas.DrawY) / canvas.DrawScale));
                UpdateAutoDetect(imgMousePos);
                canvas.Invalidate();
            }
        }
    }

    /// <summary>
    /// Animates to an absolute zoom. If an animation is already running, only its target changes.
    /// </summary>
    public void SetZoom(float level)
    {
        targetZoom = level;
        PerformanceLogger.Log("SetZoom", -1, $"Target: {level:F2}");
        if (!zoomTimer.Enabled)
        {
            canvas.BeginZoomAnimation();
            zoomTimer.Start();
        }
    }

    /// <summary>Zoom so the whole image fits the window (R).</summary>
    public void FitToWindow()
    {
        // Fits the image into the container less 40 px, never above 100%. Example: a 1000x700
        // container and a 2000x1000 image give min(0.48, 0.66) = 0.48.
        int availW = scrollContainer.Width - 40;
        int availH = scrollContainer.Height - 40;
        if (bounds.Width <= 0 || bounds.Height <= 0) return;
        float fit = Math.Min((float)availW / bounds.Width, (float)availH / bounds.Height);
        SetZoom(Math.Min(1.0f, fit));
    }

    /// <summary>
    /// On Space release after less than 250 ms, with the Word panel closed, the composite goes to
    /// the clipboard and the editor closes. After a longer hold the timer has already cleared
    /// spaceHeld, so nothing happens.
    /// </summary>
    private void EditorForm_KeyUp(object sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Space)
        {
            if (spaceHeld)
            {
                spaceHeld = false;
                if (spaceHoldTimer != null)
                {
                    spaceHoldTimer.Stop();
                }

                var elapsed = (DateTime.Now - spaceDownTime).TotalMilliseconds;
                if (elapsed < SpaceHoldThreshold && !wordDialogOpen)
                {
                    CopyToClipboard();
                    Close();
                }
            }
        }
        else
        {
            if (wordDialogOpen) return;

            // The first release of a carried-over Alt only arms detection. After that, a release
            // turns a detected rectangle larger than 5x5 px into a highlight, records it on the
            // canvas undo stack, and ends detection.
            if (e.KeyCode == Keys.Menu || e.KeyCode == Keys.LMenu || e.KeyCode == Keys.RMenu)
            {
                // Требуем два цикла Alt: первый — сброс (если Alt был нажат до открытия редактора)
                if (!altWasReleasedOnce)
                {
                    altWasReleasedOnce = true;
                }
                else
                {
                    if (altPressed && autoDetectedRect.Width > 5 && autoDetectedRect.Height > 5)
                    {
                        var h = new HighlightRect(autoDetectedRect);
                        canvas.Highlights.Add(h);
                        canvas.UndoStack.Add(new UndoAction("highlight", h));
                    }
                    altPressed = false;
                    autoDetectedRect = Rectangle.Empty;
                    canvas.Cursor = Cursors.Default;
                    canvas.Invalidate();
                }
            }
        }
    }

    /// <summary>
    /// A one-shot timer: it stops itself and opens the Word panel only if Space is still down.
    /// </summary>
    private void SpaceHoldTimer_Tick(object sender, EventArgs e)
    {
        spaceHoldTimer.Stop();
        if (!spaceHeld) return;
        spaceHeld = false;
        ExportToWord();
    }

    /// <summary>
    /// Opens the insert panel with the full composite image; unlike copy and save, cropRect is not
    /// applied here. wordDialogOpen then blocks the Space tap and Alt until CloseInsertPanel runs.
    /// </summary>
    private void ExportToWord()
    {
        if (!WordIntegration.IsWordInstalled())
        {
            MessageBox.Show("Microsoft Word is not installed on this system.", "Word Not Found",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        if (insertPanel != null && insertPanel.Visible) return;

        Bitmap fullCapture = canvas.GetFullCompositeImage();
        if (fullCapture == null)
        {
            MessageBox.Show("Failed to create image for export.", "Export Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        wordDialogOpen = true;
        insertPanel.Open(fullCapture);
    }

    /// <summary>
    /// mousePos is in image pixels. A detected path's bounds become autoDetectedRect and the path
    /// is disposed; when nothing is detected the rectangle is cleared.
    /// </summary>
    public void UpdateAutoDetect(Point mousePos)
    {
        if (!altPressed) return;
        GraphicsPath detected = editorDetector.Detect(mousePos, 0);
        if (detected != null)
        {
            autoDetectedRect = Rectangle.Ceiling(detected.GetBounds());
            detected.Dispose();
        }
        else
        {
            autoDetectedRect = Rectangle.Empty;
        }
        canvas.Invalidate();
    }

    public void SetCropRect(Rectangle rect)
    {
        cropRect = rect;
        if (canvas != null) canvas.Invalidate();
    }

    /// <summary>
    /// Rounds the scaled size. Example: 1920x1080 at 0.8 gives 1536x864.
    /// </summary>
    public Size GetScaledImageSize()
    {
        return new Size((int)Math.Round(bounds.Width * zoomLevel), (int)Math.Round(bounds.Height * zoomLevel));
    }

    // Direct2D rendering

    private void InitializeDirect2D()
    {
        // Wait for canvas to be realized before creating render target
        if (!canvas.IsHandleCreated)
        {
            // Retries once the canvas handle exists, since the render target is bound to that
            // handle.
            canvas.HandleCreated += (s, e) => { InitializeDirect2D(); };
            return;
        }

        try
        {
            int w = scrollContainer.ClientSize.Width;
            int h = scrollContainer.ClientSize.Height;
            if (w < 1) w = 1;
            if (h < 1) h = 1;

            // The target starts at the container's client size, at least 1x1, and
            // ApplyZoomInternal resizes it later. The canvas is switched to Direct2D, with the
            // image uploaded, only when initialization succeeds.
            bool ok = D2DRenderer.Initialize(canvas.Handle, w, h);
            if (ok && captured != null)
            {
                D2DRenderer.UploadBitmap(captured);
                canvas.SetD2DActive(true);
            }
        }
        catch (Exception)
        {
            // Fallback to GDI silently
        }
    }

    /// <summary>
    /// Only the sign of delta counts: one step multiplies targetZoom by 1.25 or divides it by 1.25,
    /// then clamps. Because the target compounds, two quick steps from 1.0 aim at 1.5625. At a
    /// clamp limit with no animation running, the call does nothing. A running animation just gets
    /// the new target, and canvasMousePos is kept only when an animation starts.
    /// </summary>
    public void ApplyZoom(float delta, Point canvasMousePos = default(Point))
    {
        float direction = delta > 0 ? 1 : -1;
        float newZoom = targetZoom * (float)Math.Pow(zoomFactor, direction);
        newZoom = Math.Max(zoomMin, Math.Min(zoomMax, newZoom));
        if (Math.Abs(newZoom - targetZoom) < 0.0001f && !zoomTimer.Enabled)
            return;
        targetZoom = newZoom;

        if (!zoomTimer.Enabled && canvasMousePos != default(Point))
        {
            zoomMousePos = canvasMousePos;
            canvas.BeginZoomAnimation();
            zoomTimer.Start();
        }
        else if (!zoomTimer.Enabled)
        {
            zoomMousePos = default(Point);
            canvas.BeginZoomAnimation();
            zoomTimer.Start();
        }
    }

    /// <summary>
    /// Each 16 ms tick closes 35% of the gap to the target and snaps once within 0.1% of the
    /// current zoom. Example: going from 1.0 to 1.25 takes 13 ticks, about 210 ms. The canvas
    /// leaves animation mode on the snap.
    /// </summary>
    private void ZoomTimer_Tick(object sender, EventArgs e)
    {
        float diff = targetZoom - zoomLevel;
        if (Math.Abs(diff) < 0.001f * zoomLevel)
        {
            zoomLevel = targetZoom;
            zoomTimer.Stop();
            canvas.EndZoomAnimation();
        }
        else
        {
            zoomLevel += diff * ZoomInterpolationFactor;
        }

        ApplyZoomInternal();
    }

    private void UpdateCanvasSize()
    {
        canvas.Size = GetScaledImageSize();
        if (D2DRenderer.IsAvailable)
        {
            D2DRenderer.Resize(canvas.Width, canvas.Height);
        }
    }

    /// <summary>
    /// Centres the image at the current zoom and hands the viewport to the canvas. Example: a
    /// 1000x700 container and an 800x600 image at 1.5 give 1200x900, drawn at (-100,-100).
    /// </summary>
    private void ApplyZoomInternal()
    {
        // Animation ticks can arrive while the window is closing, so a disposed or handle-less
        // control ends the update.
        if (this.IsDisposed || scrollContainer == null || !scrollContainer.IsHandleCreated ||
            scrollContainer.IsDisposed || canvas == null || canvas.IsDisposed) return;

        int cw = scrollContainer.ClientSize.Width;
        int ch = scrollContainer.ClientSize.Height;
        // Before layout the container can report a near-zero size, so the form size is used in its
        // place.
        if (cw < 10) cw = this.Width;
        if (ch < 10) ch = this.Height;

        // Calculate where the image is drawn (centered)
        float imgW = bounds.Width * zoomLevel;
        float imgH = bounds.Height * zoomLevel;
        canvasDrawX = (cw - imgW) / 2f;
        canvasDrawY = (ch - imgH) / 2f;
        canvasDrawScale = zoomLevel;

        // The Direct2D target follows the container size and is resized only when the two differ.
        if (D2DRenderer.IsAvailable && (D2DRenderer.TargetWidth != cw || D2DRenderer.TargetHeight != ch))
        {
            D2DRenderer.Resize(cw, ch);
        }

        // Update canvas viewport
        canvas.SetViewportTransform(canvasDrawScale, canvasDrawX, canvasDrawY);

        ShowZoomIndicator();
    }

    /// <summary>
    /// Adds delta to the current zoom at once, clamped. Setting targetZoom as well makes a running
    /// animation stop on its next tick.
    /// </summary>
    public void ApplyZoomDirect(float delta)
    {
        targetZoom = Math.Max(zoomMin, Math.Min(zoomMax, zoomLevel + delta));
        zoomLevel = targetZoom;
        zoomMousePos = default(Point);
        ApplyZoomInternal();
    }

    /// <summary>
    /// Restarts the zoom label's hold-and-fade clock.
    /// </summary>
    private void ShowZoomIndicator()
    {
        zoomIndicatorAlpha = 1.0f;
        zoomLastChangeTime = DateTime.Now;
        if (!zoomFadeTimer.Enabled)
            zoomFadeTimer.Start();
    }

    /// <summary>
    /// Holds the zoom label for 900 ms, then fades it over 400 ms. Each tick repaints the 150x80
    /// corner on the container and, shifted into canvas coordinates, on the canvas.
    /// </summary>
    private void ZoomFadeTimer_Tick(object sender, EventArgs e)
    {
        double elapsed = (DateTime.Now - zoomLastChangeTime).TotalMilliseconds;
        if (elapsed < ZoomFadeDelayMs)
        {
            zoomIndicatorAlpha = 1.0f;
        }
        else
        {
            float t = (float)(elapsed - ZoomFadeDelayMs) / ZoomFadeDurationMs;
            zoomIndicatorAlpha = Math.Max(0.0f, 1.0f - t);
        }

        if (zoomIndicatorAlpha <= 0.0f)
        {
            zoomIndicatorAlpha = 0.0f;
            zoomFadeTimer.Stop();
        }

        if (scrollContainer != null && scrollContainer.IsHandleCreated)
        {
            var zoomRect = new Rectangle(0, 0, 150, 80);
            scrollContainer.Invalidate(zoomRect);
            if (canvas != null && canvas.IsHandleCreated)
            {
                var canvasRect = new Rectangle(zoomRect.X - canvas.Left, zoomRect.Y - canvas.Top, zoomRect.Width, zoomRect.Height);
                if (canvas.ClientRectangle.IntersectsWith(canvasRect))
                    canvas.Invalidate(canvasRect);
            }
        }
    }

    /// <summary>
    /// The same centring as ApplyZoomInternal, without the Direct2D resize or the zoom label. It
    /// runs on resize and after an image swap.
    /// </summary>
    private void CenterImage()
    {
        if (canvas == null || bounds.Width <= 0) return;
        int cw = scrollContainer.ClientSize.Width;
        int ch = scrollContainer.ClientSize.Height;
        if (cw < 10) cw = this.Width;
        if (ch < 10) ch = this.Height;

        // Image drawn centered on canvas
        float imgW = bounds.Width * zoomLevel;
        float imgH = bounds.Height * zoomLevel;
        canvasDrawX = (cw - imgW) / 2f;
        canvasDrawY = (ch - imgH) / 2f;
        canvasDrawScale = zoomLevel;

        canvas.SetViewportTransform(canvasDrawScale, canvasDrawX, canvasDrawY);
    }

    public void Undo()
    {
        if (canvas != null)
        {
            canvas.Undo();
        }
    }

    public void AddUndoAction(string type, object item)
    {
        undoStack.Add(new UndoAction(type, item));
    }

    /// <summary>
    /// Copies the composite to the clipboard, cropped to cropRect unless it covers the whole image.
    /// Example: an 800x600 composite with crop (100,50,300,200) yields a 300x200 bitmap.
    /// </summary>
    private void CopyToClipboard()
    {
        Bitmap final = canvas.GetFullCompositeImage();
        if (final == null) return;

        Bitmap toCopy;

        if (cropRect.X == 0 && cropRect.Y == 0 && cropRect.Width == final.Width && cropRect.Height == final.Height)
        {
            toCopy = final;
        }
        else
        {
            toCopy = new Bitmap(cropRect.Width, cropRect.Height, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(toCopy))
            {
                g.DrawImage(final,
                    new Rectangle(0, 0, cropRect.Width, cropRect.Height),
                    cropRect, GraphicsUnit.Pixel);
            }
            final.Dispose();
        }
        Clipboard.SetImage(toCopy);
        toCopy.Dispose();
    }

    /// <summary>
    /// quickAIInProgress blocks re-entry from repeated Ctrl+Space. Every early return clears it,
    /// RunQuickAi clears it on failure, and on success the editor closes with it still set.
    /// </summary>
    private void QuickAIInsert()
    {
        if (quickAIInProgress) return;
        quickAIInProgress = true;

        if (!AiService.IsReady)
        {
            TrayApp.ShowNotification("Нет подписки", AiService.NotReadyMessage, ToolTipIcon.Warning, 6000);
            quickAIInProgress = false;
            return;
        }

        var docs = WordIntegration.GetOpenDocuments();
        if (docs.Count == 0)
        {
            string reason = WordIntegration.LastConnectError;
            if (string.IsNullOrEmpty(reason)) reason = "Откройте документ в Word — программа вставляет рисунки в уже открытый документ.";
            TrayApp.ShowNotification("Word недоступен", reason, ToolTipIcon.Error, 7000);
            quickAIInProgress = false;
            return;
        }

        // The last chosen document is reused, else the first open one, and it is remembered for
        // next time.
        var selectedDoc = WordIntegration.SelectedDocument ?? docs[0];
        WordIntegration.SelectedDocument = selectedDoc;

        var finalImage = canvas.GetFullCompositeImage();
        if (finalImage == null)
        {
            TrayApp.ShowNotification("Ошибка", "Не удалось получить изображение", ToolTipIcon.Error, 2000);
            quickAIInProgress = false;
            return;
        }

        Bitmap cropped;
        if (cropRect.X == 0 && cropRect.Y == 0 && cropRect.Width == finalImage.Width && cropRect.Height == finalImage.Height)
        {
            cropped = finalImage;
        }
        else
        {
            cropped = new Bitmap(cropRect.Width, cropRect.Height, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(cropped))
            {
                g.DrawImage(finalImage, new Rectangle(0, 0, cropRect.Width, cropRect.Height), cropRect, GraphicsUnit.Pixel);
            }
            finalImage.Dispose();
        }

        TrayApp.ShowNotification("Обработка", "Генерация описания...", ToolTipIcon.Info, 2000);

        // The last description from Word goes along as context; if it cannot be read, none is
        // sent.
        string previousContext = null;
        try
        {
            previousContext = WordIntegration.GetLastDescription();
        }
        catch { }

        RunQuickAi(cropped, previousContext, false);
    }

    /// <summary>
    /// Sends the image for a description, then inserts the image with the description and caption
    /// into Word. The callback owns imageToSend and disposes it on every path except the takeover
    /// retry, which hands it to the nested call. A busy subscription prompts only once, because
    /// takeover being true blocks a second prompt.
    /// </summary>
    private void RunQuickAi(Bitmap imageToSend, string previousContext, bool takeover)
    {
        AiService.DescribeAsync(imageToSend, previousContext, result =>
        {
            if (!result.Ok)
            {
                if (result.IsBusyElsewhere && result.CanTakeover && !takeover)
                {
                    var ans = MessageBox.Show(result.TakeoverPrompt(), "Подписка занята на другом компьютере",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (ans == DialogResult.Yes)
                    {
                        RunQuickAi(imageToSend, previousContext, true);
                        return;
                    }
                }
                TrayApp.ShowNotification(
                    result.NeedsSubscription || result.IsBusyElsewhere ? "Подписка" : "Ошибка",
                    result.Message ?? "Не удалось получить описание",
                    result.NeedsSubscription || result.IsBusyElsewhere ? ToolTipIcon.Warning : ToolTipIcon.Error,
                    7000);
                // When a subscription is required and a link is given, the link is opened through
                // the shell; a failure to launch it is ignored.
                if (result.NeedsSubscription && !string.IsNullOrEmpty(result.ActionUrl))
                {
                    try { System.Diagnostics.Process.Start(result.ActionUrl); } catch { }
                }
                imageToSend.Dispose();
                quickAIInProgress = false;
                return;
            }

            bool success = WordIntegration.InsertImageWithCaption(imageToSend, result.Description, result.Caption);

            if (success)
            {
                string okMsg = "Добавлено в Word";
                var statusText = AiService.StatusLine();
                if (!string.IsNullOrEmpty(statusText)) okMsg += " · " + statusText;
                TrayApp.ShowNotification("Готово", okMsg, ToolTipIcon.Info, 2000);
                // The close goes through BeginInvoke so it runs on the UI thread after this
                // callback.
                if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(Close));
            }
            else
            {
                string reason = WordIntegration.LastConnectError;
                TrayApp.ShowNotification("Ошибка",
                    string.IsNullOrEmpty(reason) ? "Не удалось вставить в Word" : reason,
                    ToolTipIcon.Error, 7000);
                quickAIInProgress = false;
            }

            imageToSend.Dispose();
        }, model =>
        {
            // The second callback reports each model the service switches to.
            TrayApp.ShowNotification("Смена модели", "Пробую: " + model, ToolTipIcon.Info, 2000);
        }, takeover);
    }

    /// <summary>
    /// Each chosen file opens in a new editor, and this one stays open.
    /// </summary>
    private void OpenFileDialog()
    {
        using (OpenFileDialog ofd = new OpenFileDialog())
        {
            ofd.Filter = "Images & Videos|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tiff;*.webp;*.mp4;*.avi;*.webm;*.mkv;*.mov;*.wmv|Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tiff;*.webp|Videos|*.mp4;*.avi;*.webm;*.mkv;*.mov;*.wmv|All Files|*.*";
            ofd.Title = "Open Media File";
            if (ofd.ShowDialog() == DialogResult.OK)
            {
                EditorForm editor;
                // A file the decoder cannot read, such as a video, is reported instead of opened.
                try { editor = new EditorForm(ofd.FileName); }
                catch { TrayApp.ShowNotification("Ошибка", "Не удалось открыть " + Path.GetFileName(ofd.FileName), ToolTipIcon.Error, 3000); return; }
                editor.Show();
            }
        }
    }

    /// <summary>
    /// Saves the cropped composite. The format follows the extension typed: .jpg or .jpeg as JPEG,
    /// .bmp as BMP, anything else as PNG. The default name carries the current local time in the
    /// form capture_yyyyMMdd_HHmmss.
    /// </summary>
    private void SaveImage()
    {
        using (SaveFileDialog sfd = new SaveFileDialog())
        {
            sfd.Filter = "PNG Image|*.png|JPEG Image|*.jpg|Bitmap|*.bmp";
            sfd.DefaultExt = "png";
            sfd.FileName = "capture_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");

            if (sfd.ShowDialog() == DialogResult.OK)
            {
                Bitmap final = canvas.GetFullCompositeImage();
                if (final == null) return;

                Bitmap toSave;

                if (cropRect.X == 0 && cropRect.Y == 0 && cropRect.Width == final.Width && cropRect.Height == final.Height)
                {
                    toSave = final;
                }
                else
                {
                    toSave = new Bitmap(cropRect.Width, cropRect.Height, PixelFormat.Format32bppArgb);
                    using (Graphics g = Graphics.FromImage(toSave))
                    {
                        g.DrawImage(final,
                            new Rectangle(0, 0, cropRect.Width, cropRect.Height),
                            cropRect, GraphicsUnit.Pixel);
                    }
                    final.Dispose();
                }

                ImageFormat fmt = ImageFormat.Png;
                if (sfd.FileName.ToLower().EndsWith(".jpg") || sfd.FileName.ToLower().EndsWith(".jpeg"))
                    fmt = ImageFormat.Jpeg;
                else if (sfd.FileName.ToLower().EndsWith(".bmp"))
                    fmt = ImageFormat.Bmp;

                toSave.Save(sfd.FileName, fmt);
                toSave.Dispose();
            }
        }
    }

    /// <summary>
    /// Composes the output at cropRect size; the translate moves image pixel (cropRect.X,
    /// cropRect.Y) to 0,0. For the background, a highlight with DimDisabled gives the plain image,
    /// a blur-outside effect gives its cached result or the dimmed copy, and otherwise the dimmed
    /// copy is used. Each other highlight then redraws its rectangle from the plain or effect
    /// image, borders follow, and annotations are drawn as arrows, markers, text, then bubbles,
    /// later ones on top.
    /// </summary>
    private Bitmap RenderFinalImage()
    {
        Rectangle r = cropRect;

        Bitmap final = new Bitmap(r.Width, r.Height, PixelFormat.Format32bppArgb);
        using (Graphics g = Graphics.FromImage(final))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;

            g.TranslateTransform(-r.X, -r.Y);

            if (canvas.Highlights.Count > 0)
            {
                bool hasDimOutside = false;
                foreach (var h in canvas.Highlights)
                {
                    if (h.DimDisabled) { hasDimOutside = true; break; }
                }

                bool hasBlurOutside = false;
                HighlightRect blurHighlight = null;
                foreach (var h in canvas.Highlights)
                {
                    var layer = canvas.GetEffectLayer(h.Id);
                    if (layer != null && (layer.Type == EffectType.BlurOutside || layer.Type == EffectType.MotionBlurOutside))
                    { hasBlurOutside = true; blurHighlight = h; break; }
                }

                if (hasDimOutside)
                {

                    g.DrawImageUnscaled(captured, 0, 0);
                }
                else if (hasBlurOutside && blurHighlight != null)
                {

                    var layer = canvas.GetEffectLayer(blurHighlight.Id);
                    var bgBlurred = layer.GetCachedResult(captured);
                    if (bgBlurred != null)
                        g.DrawImageUnscaled(bgBlurred, 0, 0);
                    else
                        g.DrawImageUnscaled(blurredBitmap, 0, 0);
                }
                else
                {

                    g.DrawImageUnscaled(blurredBitmap, 0, 0);
                }

                // Blur-outside highlights are skipped here because their effect already forms the
                // background; the rest are clipped to their rectangle.
                foreach (var h in canvas.Highlights)
                {
                    var layer = canvas.GetEffectLayer(h.Id);
                    if (layer != null && (layer.Type == EffectType.BlurOutside || layer.Type == EffectType.MotionBlurOutside))
                        continue;

                    g.SetClip(h.Rect);
                    if (layer != null && layer.Type != EffectType.None)
                    {
                        var processed = layer.GetCachedResult(captured);
                        if (processed != null)
                            g.DrawImageUnscaled(processed, 0, 0);
                        else
                            g.DrawImageUnscaled(captured, 0, 0);
                    }
                    else
                    {
                        g.DrawImageUnscaled(captured, 0, 0);
                    }
                }
                g.ResetClip();

                if (Settings.ShowHighlightBorder)
                {
                    foreach (var h in canvas.Highlights)
                    {
                        using (Pen sp = new Pen(Color.FromArgb(60, 0, 0, 0), Settings.HighlightBorderWidth + 2))
                        {
                            // The border's shadow is the same rectangle shifted 2 px right and
                            // down, drawn with a stroke 2 px wider.
                            Rectangle sr = new Rectangle(h.Rect.X + 2, h.Rect.Y + 2, h.Rect.Width, h.Rect.Height);
                            g.DrawRectangle(sp, sr);
                        }
                        using (Pen hp = new Pen(Settings.HighlightBorderColor, Settings.HighlightBorderWidth))
                            g.DrawRectangle(hp, h.Rect);
                    }
                }
            }
            else
            {
                g.DrawImageUnscaled(captured, 0, 0);
            }

            foreach (var arr in canvas.Arrows)
            {
                DrawArrowFinal(g, arr);
            }
            foreach (var marker in canvas.Markers)
            {
                DrawMarkerFinal(g, marker);
            }
            foreach (var tb in canvas.TextBlocks)
            {
                DrawTextBlockFinal(g, tb);
            }
            foreach (var bubble in canvas.CommentBubbles)
            {
                DrawBubbleFinal(g, bubble);
            }
        }
        return final;
    }

    /// <summary>
    /// Draws a Bezier arrow with a triangular head and an offset shadow. The head's base lies
    /// headLen back along the end tangent, and the curve stops there so the stroke does not show
    /// through the tip. Example: tip (200,100) and tangent (1,0) give base (180,100) and corners
    /// (180,110) and (180,90).
    /// </summary>
    private void DrawArrowFinal(Graphics g, ArrowAnnotation arr)
    {
        float headLen = 20;
        float headWidth = 10;

        PointF tangent = arr.GetBezierTangent(1.0f);
        PointF tip = new PointF(arr.End.X, arr.End.Y);

        PointF backPoint = new PointF(
            tip.X - (tangent.X * headLen),
            tip.Y - (tangent.Y * headLen));

        float perpX = -tangent.Y * headWidth;
        float perpY = tangent.X * headWidth;

        PointF left = new PointF(backPoint.X + perpX, backPoint.Y + perpY);
        PointF right = new PointF(backPoint.X - perpX, backPoint.Y - perpY);

        using (Pen shadowPen = new Pen(
            Color.FromArgb(Settings.ShadowAlpha, 0, 0, 0),
            arr.Width + 2))
        {
            shadowPen.StartCap = LineCap.Round;
            shadowPen.EndCap = LineCap.Round;
            g.DrawBezier(shadowPen,
                new PointF(arr.Start.X + Settings.ShadowOffset, arr.Start.Y + Settings.ShadowOffset),
                new PointF(arr.Control1.X + Settings.ShadowOffset, arr.Control1.Y + Settings.ShadowOffset),
                new PointF(arr.Control2.X + Settings.ShadowOffset, arr.Control2.Y + Settings.ShadowOffset),
                new PointF(backPoint.X + Settings.ShadowOffset, backPoint.Y + Settings.ShadowOffset));
        }

        using (SolidBrush shadowBrush = new SolidBrush(Color.FromArgb(Settings.ShadowAlpha, 0, 0, 0)))
        {
            PointF[] sh = new PointF[] {
                new PointF(tip.X + Settings.ShadowOffset, tip.Y + Settings.ShadowOffset),
                new PointF(left.X + Settings.ShadowOffset, left.Y + Settings.ShadowOffset),
                new PointF(right.X + Settings.ShadowOffset, right.Y + Settings.ShadowOffset)
            };
            g.FillPolygon(shadowBrush, sh);
        }

        using (Pen p = new Pen(arr.Color, arr.Width))
        {
            p.StartCap = LineCap.Round;
            p.EndCap = LineCap.Round;
            // The curve's end point is truncated to whole pixels here, while the shadow keeps
            // floating-point coordinates.
            g.DrawBezier(p,
                arr.Start, arr.Control1, arr.Control2,
                new Point((int)backPoint.X, (int)backPoint.Y));
        }

        using (SolidBrush brush = new SolidBrush(arr.Color))
        {
            PointF[] pts = new PointF[] { tip, left, right };
            g.FillPolygon(brush, pts);
        }
    }

    /// <summary>
    /// Draws the marker number centred on its location: a shadow offset by max(2, size/10), a black
    /// outline from eight copies shifted by max(1.5, size/15), then the text. Example: size 30
    /// gives shadow offset 3 and outline copies at ±2 px.
    /// </summary>
    private void DrawMarkerFinal(Graphics g, NumberMarker marker)
    {
        float fontSize = marker.FontSize;
        string text = marker.Number.ToString();

        using (Font font = new Font(Settings.MarkerFont, fontSize, FontStyle.Bold))
        {
            SizeF textSize = g.MeasureString(text, font);
            float tx = marker.Location.X - textSize.Width / 2;
            float ty = marker.Location.Y - textSize.Height / 2;

            float shadowOff = Math.Max(2, fontSize / 10);
            using (SolidBrush sb = new SolidBrush(Color.FromArgb(100, 0, 0, 0)))
            {
                g.DrawString(text, font, sb, tx + shadowOff, ty + shadowOff);
            }

            float outlineWidth = Math.Max(1.5f, fontSize / 15);
            using (SolidBrush ob = new SolidBrush(Color.Black))
            {
                for (float dx = -outlineWidth; dx <= outlineWidth; dx += outlineWidth)
                {
                    for (float dy = -outlineWidth; dy <= outlineWidth; dy += outlineWidth)
                    {
                        if (dx != 0 || dy != 0)
                            g.DrawString(text, font, ob, tx + dx, ty + dy);
                    }
                }
            }

            using (SolidBrush tb = new SolidBrush(Settings.MarkerTextColor))
            {
                g.DrawString(text, font, tb, tx, ty);
            }
        }
    }

    private void DrawTextBlockFinal(Graphics g, TextBlock tb)
    {
        // Rotations under 0.1 degrees on both axes draw flat.
        bool has3D = Math.Abs(tb.RotationX) > 0.1f || Math.Abs(tb.RotationY) > 0.1f;

        if (has3D)
        {
            DrawTextBlockFinal3D(g, tb);
            return;
        }

        DrawTextBlockFinalFlat(g, tb);
    }

    /// <summary>
    /// Builds a soft shadow by drawing the text in rings of 8 copies, outer rings fainter, then one
    /// solid copy. Example: offset 16 and shadow alpha 200 give core alpha 77, blur radius 6.4 and
    /// 4 layers. The ring alphas are 14, 8 and 3 from the inside, and the outermost rounds to 0 and
    /// is skipped.
    /// </summary>
    private void DrawTextBlockFinalFlat(Graphics g, TextBlock tb)
    {
        if (tb.ShadowOffset > 0)
        {
            PointF so = tb.GetShadowOffset();
            float sx = tb.Location.X + so.X;
            float sy = tb.Location.Y + so.Y;

            int peakA = tb.ShadowColor.A;
            float exponentDecay = 1.0f / (1.0f + tb.ShadowOffset * 0.05f);
            int eqA = (int)(peakA * exponentDecay * 0.7f);
            float blurRadius = tb.ShadowOffset * 0.4f;

            int layers = Math.Min(6, 2 + tb.ShadowOffset / 8);
            int samples = 8;

            for (int layer = layers; layer >= 1; layer--)
            {
                float r = blurRadius * layer / layers;
                float layerFalloff = 1.0f - (float)layer / (layers + 1);
                layerFalloff *= layerFalloff;
                int srcAlpha = (int)(eqA * 0.3f * layerFalloff);
                if (srcAlpha < 1) continue;

                using (SolidBrush sb = new SolidBrush(Color.FromArgb(srcAlpha, tb.ShadowColor)))
                {
                    for (int i = 0; i < samples; i++)
                    {
                        double angle = 2.0 * Math.PI * i / samples;
                        float dx = (float)(r * Math.Cos(angle));
                        float dy = (float)(r * Math.Sin(angle));
                        g.DrawString(tb.Text, tb.TextFont, sb, sx + dx, sy + dy);
                    }
                }
            }

            if (eqA > 0)
            {
                using (SolidBrush sb = new SolidBrush(Color.FromArgb(eqA, tb.ShadowColor)))
                    g.DrawString(tb.Text, tb.TextFont, sb, sx, sy);
            }
        }

        using (SolidBrush textBrush = new SolidBrush(tb.TextColor))
        {
            g.DrawString(tb.Text, tb.TextFont, textBrush, tb.Location);
        }
    }

    /// <summary>
    /// Approximates a 3D tilt about the text centre. x is scaled by the cosine of RotationY and y
    /// by the cosine of RotationX, both floored at 0.3, and each is sheared by half the matching
    /// sine. Example: RotationY 60 scales x by 0.5 and shears it by 0.43. The shadow and text then
    /// draw as in the flat case.
    /// </summary>
    private void DrawTextBlockFinal3D(Graphics g, TextBlock tb)
    {
        SizeF sz = g.MeasureString(tb.Text, tb.TextFont);
        float cx = tb.Location.X + sz.Width / 2;
        float cy = tb.Location.Y + sz.Height / 2;

        float radX = tb.RotationX * (float)Math.PI / 180;
        float radY = tb.RotationY * (float)Math.PI / 180;
        float cosX = (float)Math.Cos(radX);
        float cosY = (float)Math.Cos(radY);

        // Saved here and restored at the end.
        Matrix oldMatrix = g.Transform.Clone();
        Matrix matrix = new Matrix();

        matrix.Translate(cx, cy);

        float skewX = (float)Math.Sin(radY) * 0.5f;
        float clampedCosY = Math.Max(0.3f, cosY);
        float skewY = (float)Math.Sin(radX) * 0.5f;
        float clampedCosX = Math.Max(0.3f, cosX);

        matrix.Scale(clampedCosY, clampedCosX);
        matrix.Shear(skewX, skewY);

        matrix.Translate(-cx, -cy);
        g.Transform = matrix;

        if (tb.ShadowOffset > 0)
        {
            PointF so = tb.GetShadowOffset();
            float sx = tb.Location.X + so.X;
            float sy = tb.Location.Y + so.Y;

            int peakA = tb.ShadowColor.A;
            float exponentDecay = 1.0f / (1.0f + tb.ShadowOffset * 0.05f);
            int eqA = (int)(peakA * exponentDecay * 0.7f);
            float blurRadius = tb.ShadowOffset * 0.4f;

            int layers = Math.Min(6, 2 + tb.ShadowOffset / 8);
            int samples = 8;

            for (int layer = layers; layer >= 1; layer--)
            {
                float r = blurRadius * layer / layers;
                float layerFalloff = 1.0f - (float)layer / (layers + 1);
                layerFalloff *= layerFalloff;
                int srcAlpha = (int)(eqA * 0.3f * layerFalloff);
                if (srcAlpha < 1) continue;

                using (SolidBrush sb = new SolidBrush(Color.FromArgb(srcAlpha, tb.ShadowColor)))
                {
                    for (int i = 0; i < samples; i++)
                    {
                        double angle = 2.0 * Math.PI * i / samples;
                        float dx = (float)(r * Math.Cos(angle));
                        float dy = (float)(r * Math.Sin(angle));
                        g.DrawString(tb.Text, tb.TextFont, sb, sx + dx, sy + dy);
                    }
                }
            }

            if (eqA > 0)
            {
                using (SolidBrush sb = new SolidBrush(Color.FromArgb(eqA, tb.ShadowColor)))
                    g.DrawString(tb.Text, tb.TextFont, sb, sx, sy);
            }
        }

        using (SolidBrush textBrush = new SolidBrush(tb.TextColor))
        {
            g.DrawString(tb.Text, tb.TextFont, textBrush, tb.Location);
        }

        g.Transform = oldMatrix;
        oldMatrix.Dispose();
        matrix.Dispose();
    }

    /// <summary>
    /// Draws the bubble shape with a 3 px offset shadow, its fill and its border, then the text at
    /// the text-bounds origin. The path from GetBubblePath is disposed here.
    /// </summary>
    private void DrawBubbleFinal(Graphics g, CommentBubble bubble)
    {
        GraphicsPath path = bubble.GetBubblePath(g);
        if (path == null) return;

        Matrix offsetMatrix = new Matrix();
        offsetMatrix.Translate(3, 3);
        GraphicsPath shadowPath = (GraphicsPath)path.Clone();
        shadowPath.Transform(offsetMatrix);
        using (SolidBrush shadowBrush = new SolidBrush(Color.FromArgb(60, 0, 0, 0)))
        { g.FillPath(shadowBrush, shadowPath); }
        shadowPath.Dispose();

        using (SolidBrush fillBrush = new SolidBrush(bubble.FillColor))
        { g.FillPath(fillBrush, path); }
        using (Pen borderPen = new Pen(bubble.BorderColor, bubble.BorderWidth))
        {
            g.DrawPath(borderPen, path);
        }

        Rectangle textBounds = bubble.GetTextBounds(g);
        using (SolidBrush textBrush = new SolidBrush(bubble.TextColor))
        {
            g.DrawString(bubble.Text, bubble.TextFont, textBrush, textBounds.Location);
        }

        path.Dispose();
    }

    /// <summary>
    /// Runs the settings dialog modally and, whatever it returns, rebuilds everything that depends
    /// on settings: the dimmed background, window blur, corners, and both repaints.
    /// </summary>
    private void ShowSettings()
    {
        using (SettingsDialog dialog = new SettingsDialog())
        {
            dialog.ShowDialog(this);
        }
        CreateBlurredBitmap();
        EnableBlurBackground();
        ApplyRoundedCorners();
        canvas.Invalidate();
        Invalidate();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        IsOpen = false;
        base.OnFormClosed(e);
    }

    /// <summary>
    /// Stops and frees timers, panels and bitmaps. The cache is cleared under its lock because a
    /// preload worker may still be writing to it.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            IsOpen = false;
            D2DRenderer.Dispose();
            if (zoomTimer != null) { zoomTimer.Stop(); zoomTimer.Dispose(); }
            if (glassLeaveTimer != null) { glassLeaveTimer.Stop(); glassLeaveTimer.Dispose(); }
            if (zoomFadeTimer != null) { zoomFadeTimer.Stop(); zoomFadeTimer.Dispose(); }
            if (fileNameFadeTimer != null) { fileNameFadeTimer.Stop(); fileNameFadeTimer.Dispose(); }
            if (videoUpdateTimer != null) { videoUpdateTimer.Stop(); videoUpdateTimer.Dispose(); }
            if (videoControlsFadeTimer != null) { videoControlsFadeTimer.Stop(); videoControlsFadeTimer.Dispose(); }
            if (insertPanel != null) insertPanel.Close();
            if (videoOverlay != null) videoOverlay.Dispose();
            if (imageCache != null) { lock (imageCache) { foreach (var b in imageCache.Values) b.Dispose(); imageCache.Clear(); } }
            if (captured != null) captured.Dispose();
            if (blurredBitmap != null) blurredBitmap.Dispose();
            if (clipPath != null) clipPath.Dispose();
            if (canvas != null) canvas.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Radius 0 gives square corners. Otherwise the system rounding is tried, and where it is not
    /// available, isWin10RoundedCorners makes ScrollContainer_Paint draw the rounding. Runs on
    /// Shown, on every resize and after settings change.
    /// </summary>
    private void ApplyRoundedCorners()
    {
        int radius = Settings.CornerRadius;
        if (radius <= 0)
        {
            Region = null;
            isWin10RoundedCorners = false;
            return;
        }

        bool win11 = WinApi.TryEnableRoundedCorners(Handle);

        if (!win11)
        {
            isWin10RoundedCorners = true;
            Region = null;
        }
        else
        {
            isWin10RoundedCorners = false;
        }
    }

    /// <summary>
    /// Packs the tint as ABGR and asks for acrylic when BlurMode is 1, else for blur-behind. If
    /// that throws, the other mode is tried, and a second failure is ignored.
    /// </summary>
    private void EnableBlurBackground()
    {
        try
        {
            int abgr = ColorHelper.ToABGR(Settings.BlurTintAlpha, Settings.BlurTintColor);
            if (Settings.BlurMode == 1)
                WinApi.EnableAcrylicBlur(Handle, abgr);
            else
                WinApi.EnableBlurBehind(Handle, abgr);
        }
        catch
        {
            try
            {
                int abgr = ColorHelper.ToABGR(Settings.BlurTintAlpha, Settings.BlurTintColor);
                if (Settings.BlurMode == 1)
                    WinApi.EnableBlurBehind(Handle, abgr);
                else
                    WinApi.EnableAcrylicBlur(Handle, abgr);
            }
            catch { }
        }
    }

    /// <summary>
    /// Clears to fully transparent black instead of BackColor.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e)
    {
        e.Graphics.Clear(Color.FromArgb(0, 0, 0, 0));
    }

    protected override void OnPaint(PaintEventArgs e) { base.OnPaint(e); }

    /// <summary>
    /// Adds a resizable frame and child clipping to the borderless window; WndProc then hides the
    /// frame and supplies resize hit-tests.
    /// </summary>
    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams cp = base.CreateParams;
            cp.Style |= 0x00040000 | 0x02000000; // WS_THICKFRAME | WS_CLIPCHILDREN
            return cp;
        }
    }

    /// <summary>
    /// Background erase is reported as handled, so nothing is erased before painting. WM_NCACTIVATE
    /// gets TRUE without default handling, so no frame is drawn on activation changes.
    /// WM_NCCALCSIZE with wParam set returns 0, so the client area covers the whole window.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WM_ERASEBKGND)
        {
            m.Result = (IntPtr)1;
        }
        else if (m.Msg == WM_NCACTIVATE)
        {
            m.Result = (IntPtr)1;
        }
        else if (m.Msg == WM_NCCALCSIZE && m.WParam != IntPtr.Zero)
        {
            m.Result = IntPtr.Zero;
        }
        else if (m.Msg == WM_NCHITTEST)
        {

            // Screen coordinates are the signed 16-bit halves of lParam. Casting to short keeps
            // negative values on monitors left of or above the primary one.
            int x = (short)(m.LParam.ToInt64() & 0xFFFF);
            int y = (short)((m.LParam.ToInt64() >> 16) & 0xFFFF);
            Point pt = PointToClient(new Point(x, y));

            // Corners take precedence over edges. Example: in an 800x600 client, (3,597) is both
            // left and bottom, so the result is HTBOTTOMLEFT.
            bool left = pt.X < RESIZE_BORDER;
            bool right = pt.X > ClientSize.Width - RESIZE_BORDER;
            bool top = pt.Y < RESIZE_BORDER;
            bool bottom = pt.Y > ClientSize.Height - RESIZE_BORDER;

            if (top && left) m.Result = (IntPtr)HTTOPLEFT;
            else if (top && right) m.Result = (IntPtr)HTTOPRIGHT;
            else if (bottom && left) m.Result = (IntPtr)HTBOTTOMLEFT;
            else if (bottom && right) m.Result = (IntPtr)HTBOTTOMRIGHT;
            else if (left) m.Result = (IntPtr)HTLEFT;
            else if (right) m.Result = (IntPtr)HTRIGHT;
            else if (top) m.Result = (IntPtr)HTTOP;
            else if (bottom) m.Result = (IntPtr)HTBOTTOM;
            else m.Result = (IntPtr)HTCLIENT;
        }
        else
            base.WndProc(ref m);
    }

    public void RefreshBlurredBitmap()
    {
        CreateBlurredBitmap();
    }

    /// <summary>
    /// Creates glow state and actions for the four buttons. It also creates the 60 ms timer that
    /// keeps updating glow from the cursor position when no mouse-move events arrive, such as after
    /// the cursor leaves the window.
    /// </summary>
    private void InitGlassButtons()
    {
        hoverBtnGlow = new float[4];
        hoverBtnHovered = new bool[4];
        hoverBtnActions = new Action[]{
            () => ShowSettings(),
            () => WindowState = FormWindowState.Minimized,
            () => { WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized; },
            () => Close()
        };
        glassLeaveTimer = new System.Windows.Forms.Timer();
        glassLeaveTimer.Interval = 60;
        glassLeaveTimer.Tick += GlassLeaveTimer_Tick;
    }

    private void GlassLeaveTimer_Tick(object sender, EventArgs e)
    {
        if (scrollContainer == null) return;
        Point cursorScreen = Cursor.Position;
        Point pt = scrollContainer.PointToClient(cursorScreen);
        UpdateGlassButtons(pt);
    }

    /// <summary>
    /// Resets all glow and hover at once and repaints the button areas, but only if something was
    /// lit.
    /// </summary>
    private void ClearGlassButtonGlow()
    {
        if (hoverBtnGlow == null) return;
        bool changed = false;
        for (int i = 0; i < 4; i++)
        {
            if (hoverBtnGlow[i] > 0)
            {
                hoverBtnGlow[i] = 0;
                hoverBtnHovered[i] = false;
                changed = true;
            }
        }
        if (changed)
        {
            if (scrollContainer != null && scrollContainer.IsHandleCreated)
            {
                scrollContainer.Cursor = Cursors.Default;
                for (int i = 0; i < 4; i++)
                {
                    var rect = GetGlassBtnRect(i);
                    rect.Inflate(15, 15);
                    scrollContainer.Invalidate(rect);
                    if (canvas != null && canvas.IsHandleCreated)
                    {
                        var cr = new Rectangle(rect.X - canvas.Left, rect.Y - canvas.Top,
                            rect.Width, rect.Height);
                        if (canvas.ClientRectangle.IntersectsWith(cr))
                            canvas.Invalidate(cr);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Index 3 sits 38 px from the right edge, and each lower index 35 px further left. Example: a
    /// width of 1000 puts button 3 at x 962 and button 0 at 857, all at y 2.
    /// </summary>
    private Rectangle GetGlassBtnRect(int index)
    {
        int fromRight = 3 - index;
        int x = scrollContainer.Width - 8 - 30 - fromRight * (HoverBtnW + HoverBtnGap);
        return new Rectangle(x, 2, HoverBtnW, HoverBtnH);
    }

    /// <summary>
    /// Checks from the rightmost button, with 2 px tolerance; a button must also glow above 0.15 to
    /// count.
    /// </summary>
    private int HitTestGlassButton(Point scrollContainerPt)
    {
        for (int i = 3; i >= 0; i--)
        {
            var r = GetGlassBtnRect(i);
            r.Inflate(2, 2);
            if (r.Contains(scrollContainerPt) && hoverBtnGlow[i] > 0.15f)
                return i;
        }
        return -1;
    }

    /// <summary>
    /// Recomputes each button's glow from cursor distance; for example, 91 px from a centre gives t
    /// = 0.5 and glow 0.75. It updates hover and the cursor, and repaints the four areas, inflated
    /// 15 px, only when a glow changed by more than 0.003 or hover flipped. The leave timer runs
    /// while any button glows and, outside video and audio, stops when all are dark.
    /// </summary>
    public void UpdateGlassButtons(Point scrollContainerPt)
    {
        if (hoverBtnGlow == null) return;

        lastCursorClientPt = scrollContainerPt;
        bool changed = false;
        int btnHit = HitTestGlassButton(scrollContainerPt);

        for (int i = 0; i < 4; i++)
        {
            var rect = GetGlassBtnRect(i);
            float cx = rect.X + rect.Width / 2f;
            float cy = rect.Y + rect.Height / 2f;
            float dx = scrollContainerPt.X - cx;
            float dy = scrollContainerPt.Y - cy;
            float dist = (float)Math.Sqrt(dx * dx + dy * dy);

            float newGlow;
            if (dist <= GlowFullRadius)
                newGlow = 1.0f;
            else if (dist >= GlowMaxRadius)
                newGlow = 0.0f;
            else
            {
                float t = (dist - GlowFullRadius) / (GlowMaxRadius - GlowFullRadius);
                newGlow = 1.0f - t * t;
            }

            bool oldHovered = hoverBtnHovered[i];
            hoverBtnHovered[i] = (btnHit == i);
            if (Math.Abs(newGlow - hoverBtnGlow[i]) > 0.003f || oldHovered != hoverBtnHovered[i])
            {
                hoverBtnGlow[i] = newGlow;
                changed = true;
            }
        }

        bool overAnyBtn = btnHit >= 0;
        if (scrollContainer != null)
            scrollContainer.Cursor = overAnyBtn ? Cursors.Hand : Cursors.Default;

        if (changed)
        {
            for (int i = 0; i < 4; i++)
            {
                var rect = GetGlassBtnRect(i);
                rect.Inflate(15, 15);
                if (scrollContainer != null && scrollContainer.IsHandleCreated)
                    scrollContainer.Invalidate(rect);
                if (canvas != null && canvas.IsHandleCreated)
                {
                    var cr = new Rectangle(rect.X - canvas.Left, rect.Y - canvas.Top,
                        rect.Width, rect.Height);
                    if (canvas.ClientRectangle.IntersectsWith(cr))
                        canvas.Invalidate(cr);
                }
            }
        }
        bool anyGlow = false;
        for (int i = 0; i < 4; i++) if (hoverBtnGlow[i] > 0.003f) { anyGlow = true; break; }
        if (anyGlow && glassLeaveTimer != null && !glassLeaveTimer.Enabled)
            glassLeaveTimer.Start();
        else if (!anyGlow && !isVideoFile && !isAudioFile && glassLeaveTimer != null && glassLeaveTimer.Enabled)
            glassLeaveTimer.Stop();
    }

    /// <summary>
    /// The canvas-local point is used directly as a container point, which holds while the canvas
    /// fills the container from its origin.
    /// </summary>
    public void UpdateGlassButtonsFromCanvas(Point canvasLocalPt)
    {
        UpdateGlassButtons(canvasLocalPt);
    }

    /// <summary>
    /// Runs a glowing button's action at once on a canvas click; true means a button ran.
    /// </summary>
    public bool TryClickGlassButton(Point canvasLocalPt)
    {
        if (scrollContainer == null || hoverBtnGlow == null) return false;
        int idx = HitTestGlassButton(canvasLocalPt);
        if (idx >= 0 && hoverBtnGlow[idx] > 0.15f)
        {
            hoverBtnActions[idx]();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Called by the canvas to draw the window UI over the image: buttons, zoom label, file name
    /// for images in viewer mode, volume label and hints, the last on top.
    /// </summary>
    public void PaintUIOnCanvas(Graphics g)
    {
        PaintGlassButtonsOnCanvas(g);
        PaintZoomIndicatorOnCanvas(g);
        if (viewerMode && !isVideoFile && !isAudioFile) PaintFileNameIndicatorOnCanvas(g);
        PaintVolumeIndicatorOnCanvas(g);
        PaintHintsOnCanvas(g);
    }

    /// <summary>
    /// Draws nothing for media or while the insert panel is open. Without full hints and without
    /// F1, a compact F1 hint shows. Full hints fade in over 260 ms from hintsShownAt and drop to
    /// 18% opacity while the cursor is within 30 px of the bar.
    /// </summary>
    private void PaintHintsOnCanvas(Graphics g)
    {
        if (isVideoFile || isAudioFile) return;
        if (insertPanel != null && insertPanel.Visible) return;
        if (!Settings.ShowHints && !hintsForced) return;
        if (!Settings.ShowFullHints && !hintsForced)
        {
            HintBar.DrawCompact(g, canvas.ClientRectangle, "F1 — подсказки");
            return;
        }
        var elapsed = (DateTime.Now - hintsShownAt).TotalMilliseconds;
        float appear = (float)(elapsed / 260.0);
        if (appear <= 0) return;
        if (appear > 1f) appear = 1f;
        var vp = canvas.ClientRectangle;
        // Не перекрывать курсор: если он над плашкой — плавно прятать её.
        var hb = HintBar.Measure(g, vp, Hints.Editor);
        hb.Inflate(30, 30);
        if (hb.Contains(canvas.PointToClient(Cursor.Position))) appear *= 0.18f;
        HintBar.Draw(g, vp, Hints.Editor, appear);
    }

    private void PaintGlassButtonsOnCanvas(Graphics g)
    {
        if (hoverBtnGlow == null) return;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        for (int i = 0; i < 4; i++)
        {
            float glow = hoverBtnGlow[i];
            if (glow < 0.005f) continue;
            PaintGlassButton(g, i, glow);
        }
    }

    private void PaintZoomIndicatorOnCanvas(Graphics g)
    {
        if (zoomIndicatorAlpha <= 0.005f) return;
        PaintZoomIndicatorAt(g, 0, 0);
    }

    private void PaintFileNameIndicatorOnCanvas(Graphics g)
    {
        if (fileNameAlpha <= 0.005f) return;
        PaintFileNameIndicator(g);
    }

    private void PaintVolumeIndicatorOnCanvas(Graphics g)
    {
        PaintVolumeIndicator(g);
    }

    /// <summary>
    /// Shows the zoom as a percent and the scaled pixel size. Example: 0.607 on a 3000x1500 image
    /// shows 61% and 1820 × 910.
    /// </summary>
    private void PaintZoomIndicatorAt(Graphics g, int offsetX, int offsetY)
    {
        float a = zoomIndicatorAlpha;
        int zoomPercent = (int)Math.Round(zoomLevel * 100);
        Size sz = GetScaledImageSize();
        string percent = zoomPercent.ToString() + "%";
        string dims = sz.Width.ToString() + " × " + sz.Height.ToString();
        using (var font1 = new Font("Segoe UI", 15, FontStyle.Regular, GraphicsUnit.Pixel))
        using (var font2 = new Font("Segoe UI", 11, FontStyle.Regular, GraphicsUnit.Pixel))
        {
            SizeF s1 = g.MeasureString(percent, font1);
            SizeF s2 = g.MeasureString(dims, font2);
            float w = Math.Max(s1.Width, s2.Width) + 20;
            float h = s1.Height + s2.Height + 12;
            float x = offsetX + 10;
            float y = offsetY + 8;

            int bgA = (int)(a * 18);
            using (var bg = new SolidBrush(Color.FromArgb(bgA, 200, 210, 230)))
                g.FillRectangle(bg, x, y, w, h);

            int outlinePenA = (int)(a * 80);
            Color outlineColor = Color.FromArgb(outlinePenA, 225, 232, 245);
            using (var pen = new Pen(outlineColor, 1))
                g.DrawRectangle(pen, x, y, w, h);

            Color tintColor = Settings.BlurTintColor;
            float lum = ColorHelper.GetBrightness(tintColor);
            Color textColorBase = lum < 0.45f ? Color.FromArgb((int)(a * 220), 220, 228, 242) : Color.FromArgb((int)(a * 220), 30, 30, 40);
            Color subTextColor = Color.FromArgb((int)(a * 140), textColorBase.R, textColorBase.G, textColorBase.B);
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            using (var b1 = new SolidBrush(textColorBase))
                g.DrawString(percent, font1, b1, x + 10, y + 5);
            using (var b2 = new SolidBrush(subTextColor))
                g.DrawString(dims, font2, b2, x + 10, y + 5 + s1.Height);
        }
    }

    private void PaintGlassButtons(Graphics g)
    {
        if (hoverBtnGlow == null) return;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        for (int i = 0; i < 4; i++)
        {
            float glow = hoverBtnGlow[i];
            if (glow < 0.005f) continue;
            PaintGlassButton(g, i, glow);
        }
    }

    /// <summary>
    /// The button fill is stronger when hovered. Each border side's alpha is weighted from 15% to
    /// 100% by how far the cursor lies on that side; for example, a cursor straight to the right
    /// gives the right side full weight and the others 15%. A cursor on the centre counts as
    /// straight above, which avoids dividing by zero.
    /// </summary>
    private void PaintGlassButton(Graphics g, int index, float glow)
    {
        var rect = GetGlassBtnRect(index);
        bool hovered = hoverBtnHovered[index];

        int x = rect.X, y = rect.Y, w = rect.Width, h = rect.Height;

        int fillA = (int)(glow * (hovered ? 30 : 8));
        using (var fill = new SolidBrush(Color.FromArgb(fillA, 200, 210, 230)))
            g.FillRectangle(fill, x, y, w, h);

        float centerX = x + w / 2f;
        float centerY = y + h / 2f;
        float ddx = lastCursorClientPt.X - centerX;
        float ddy = lastCursorClientPt.Y - centerY;
        float d = (float)Math.Sqrt(ddx * ddx + ddy * ddy);
        if (d < 0.5f) { ddx = 0; ddy = -1; d = 1; }
        ddx /= d;
        ddy /= d;

        float maxBorderA = glow * (hovered ? 210f : 120f);
        float weightL = 0.15f + 0.85f * Math.Max(0f, -ddx);
        float weightR = 0.15f + 0.85f * Math.Max(0f, ddx);
        float weightTop = 0.15f + 0.85f * Math.Max(0f, -ddy);
        float weightBot = 0.15f + 0.85f * Math.Max(0f, ddy);

        int aL = Math.Min(255, (int)(maxBorderA * weightL));
        int aR = Math.Min(255, (int)(maxBorderA * weightR));
        int aTop = Math.Min(255, (int)(maxBorderA * weightTop));
        int aBot = Math.Min(255, (int)(maxBorderA * weightBot));

        var cBorder = Color.FromArgb(225, 232, 245);
        using (var pen = new Pen(Color.FromArgb(aL, cBorder), 1))
            g.DrawLine(pen, x, y, x, y + h - 1);
        using (var pen = new Pen(Color.FromArgb(aR, cBorder), 1))
            g.DrawLine(pen, x + w - 1, y, x + w - 1, y + h - 1);
        using (var pen = new Pen(Color.FromArgb(aTop, cBorder), 1))
            g.DrawLine(pen, x, y, x + w - 1, y);
        using (var pen = new Pen(Color.FromArgb(aBot, cBorder), 1))
            g.DrawLine(pen, x, y + h - 1, x + w - 1, y + h - 1);

        int iconA = Math.Min(255, (int)(glow * (hovered ? 250 : 160)));
        DrawGlassIcon(g, index, x, y, w, h, iconA);
    }

    /// <summary>
    /// Picks the icon by index: 3 draws a cross, 2 a rectangle, 1 a dash and 0 a gear. Its colour
    /// follows the tint brightness like the other labels.
    /// </summary>
    private void DrawGlassIcon(Graphics g, int index, int x, int y, int w, int h, int alpha)
    {
        Color tintColor = Settings.BlurTintColor;
        float lum = ColorHelper.GetBrightness(tintColor);
        Color iconColor = lum < 0.45f ? Color.FromArgb(alpha, 220, 228, 242) : Color.FromArgb(alpha, 30, 30, 40);

        if (index == 3)
        {
            int pad = 10;
            int vPad = 7;
            using (var pen = new Pen(iconColor, 1.2f))
            {
                g.DrawLine(pen, x + pad, y + vPad, x + w - pad, y + h - vPad);
                g.DrawLine(pen, x + w - pad, y + vPad, x + pad, y + h - vPad);
            }
        }
        else if (index == 2)
        {
            int pad = 11;
            int vPad = 7;
            using (var pen = new Pen(iconColor, 1.0f))
            {
                g.DrawRectangle(pen, x + pad, y + vPad, w - pad * 2, h - vPad * 2);
            }
        }
        else if (index == 1)
        {
            int pad = 11;
            using (var pen = new Pen(iconColor, 1.2f))
            {
                g.DrawLine(pen, x + pad, y + h / 2, x + w - pad, y + h / 2);
            }
        }
        else
        {
            float ccx = x + w / 2f;
            float ccy = y + h / 2f;
            float outerR = 5.5f;
            float innerR = 2f;
            int teeth = 8;
            List<PointF> points = new List<PointF>();
            for (int t = 0; t < teeth * 2; t++)
            {
                float angle = (float)(t * Math.PI / teeth);
                float r = (t % 2 == 0) ? outerR : outerR * 0.65f;
                points.Add(new PointF(
                    ccx + (float)Math.Cos(angle) * r,
                    ccy + (float)Math.Sin(angle) * r));
            }
            using (var path = new GraphicsPath())
            {
                path.AddPolygon(points.ToArray());
                path.AddEllipse(ccx - innerR, ccy - innerR, innerR * 2, innerR * 2);
                using (var brush = new SolidBrush(iconColor))
                    g.FillPath(brush, path);
            }
        }
    }

    /// <summary>
    /// Adds quarter arcs of diameter 2*radius at the top-left, top-right, bottom-right and
    /// bottom-left corners and closes the figure; the caller disposes the path.
    /// </summary>
    private GraphicsPath CreateRoundRectPath(int x, int y, int w, int h, int radius)
    {
        GraphicsPath path = new GraphicsPath();
        int d = radius * 2;
        path.AddArc(x, y, d, d, 180, 90);
        path.AddArc(x + w - d, y, d, d, 270, 90);
        path.AddArc(x + w - d, y + h - d, d, d, 0, 90);
        path.AddArc(x, y + h - d, d, d, 90, 90);
        path.CloseFigure();
        return path;
    }

    /// <summary>
    /// Form-level mouse moves, such as over the resize border, are converted to container
    /// coordinates for the glass buttons.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (scrollContainer != null)
        {
            Point scPt = scrollContainer.PointToClient(PointToScreen(e.Location));
            UpdateGlassButtons(scPt);
        }
    }

    /// <summary>
    /// A resize re-centres the image, reapplies the corner mode and repaints.
    /// </summary>
    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        if (scrollContainer != null)
        {
            CenterImage();
        }
        ApplyRoundedCorners();
        Invalidate();
    }
}
