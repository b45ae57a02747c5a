/*
 * Provides the canvas control on which a captured image is annotated. Mouse gestures add and edit
 * highlight rectangles, curved arrows, numbered markers, text blocks and comment bubbles; they
 * also move crop edges, toggle blur effects on highlights and pan the view. Positions are stored
 * in image coordinates, and drawScale, drawX and drawY map them to control pixels. The owning
 * EditorForm sets those values through SetViewportTransform and supplies the crop rectangle, the
 * Alt state and an overlay painter. OnMouseDown hit-tests in a fixed order and records one gesture
 * in state fields, OnMouseMove applies it and OnMouseUp commits it, usually pushing an UndoStack
 * entry. OnPaint draws through D2DRenderer when BeginDraw succeeds and through a GDI+ back buffer
 * otherwise, and GetFullCompositeImage renders comparable content into a new bitmap for export.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using WindowCapture.Models;
using WindowCapture.Effects;

namespace WindowCapture.UI
{
    /// <summary>
    /// Panel that paints everything itself. The private fields below record which gesture the
    /// latest mouse press started, and OnMouseUp clears the one it finishes.
    /// </summary>
    public class AnnotationCanvas : Panel
    {
        /// <summary>
        /// Longest side allowed for cachedThumbnail. A 1920x1080 image scales by 800/1920 ≈ 0.417
        /// to 800x450.
        /// </summary>
        private const int ThumbnailMaxSize = 800;
        /// <summary>
        /// Background-erase window message. WndProc answers it without erasing, because OnPaint and
        /// the Opaque style cover the whole client area and an erase first would show as flicker.
        /// </summary>
        private const int WM_ERASEBKGND = 0x14;

        /// <summary>
        /// Owning form, which supplies CropRect, AltPressed, zoom handling, glass buttons,
        /// auto-detection and the UI overlay painter.
        /// </summary>
        private EditorForm editor;
        /// <summary>
        /// Image-coordinate anchor of the highlight rectangle or arrow currently being drawn, taken
        /// from the press point.
        /// </summary>
        private Point drawStart;
        /// <summary>
        /// Latest pointer position in image coordinates, refreshed by OnMouseMove while tracking is
        /// true.
        /// </summary>
        private Point currentEnd;
        /// <summary>
        /// True from a press that starts a drag-type gesture until the matching release or a
        /// double-click clears it.
        /// </summary>
        private bool tracking = false;
        private bool isDrawingRect = false;
        private bool isDrawingArrow = false;
        /// <summary>
        /// Arrow whose handle is being dragged, or null.
        /// </summary>
        private ArrowAnnotation draggingArrow = null;
        /// <summary>
        /// Which arrow point is dragged: 1 = Control1, 2 = Control2, 3 = Start, 4 = End, 0 = none.
        /// </summary>
        private int draggingControlPoint = 0;
        private NumberMarker draggingMarker = null;
        private HighlightRect draggingHighlight = null;
        private TextBlock draggingTextBlock = null;
        private CommentBubble draggingBubble = null;
        /// <summary>
        /// Grab point relative to the dragged object's Location or Rect origin, in image pixels, so
        /// the object keeps its position under the cursor instead of jumping its origin to it.
        /// </summary>
        private Point dragOffset;

        // Crop state
        private int cropHandle = 0;
        /// <summary>
        /// cropHandle uses the codes returned by GetCropHandle: 1 left, 2 right, 3 top, 4 bottom, 5
        /// top-left, 6 top-right, 7 bottom-left, 8 bottom-right. resizeHandle uses the same
        /// numbering from GetHighlightHandle.
        /// </summary>
        private bool isCropping = false;

        // Highlight resize state
        private HighlightRect resizingHighlight = null;
        private int resizeHandle = 0;

        // Click state for blur
        private HighlightRect clickedHighlightForBlur = null;
        /// <summary>
        /// Button of the press that set clickedHighlightForBlur. On release, left toggles an inside
        /// blur and right toggles an outside blur.
        /// </summary>
        private MouseButtons clickedButton;
        /// <summary>
        /// Annotation awaiting text from inputTextBox. It is cleared by the commit callbacks in
        /// CreateTextBlock and CreateCommentBubble.
        /// </summary>
        private TextBlock editingTextBlock = null;
        private CommentBubble editingBubble = null;
        /// <summary>
        /// A single hidden multiline box, reused for every text block and bubble entry and
        /// repositioned by ShowTextInput.
        /// </summary>
        private TextBox inputTextBox = null;
        /// <summary>
        /// Receives the entered text when editing ends: the trimmed text on commit, or an empty
        /// string on Escape. It is reset to null afterwards so it runs once per edit.
        /// </summary>
        private Action<string> textInputCallback = null;

        // Double-click detection
        private DateTime lastClickTime;
        /// <summary>
        /// Double-clicks are detected here rather than by WinForms: a second press within 400 ms,
        /// within 15 control pixels on each axis and with the same button as the previous press.
        /// </summary>
        private Point lastClickPoint;
        private MouseButtons lastClickButton;

        // Unscaled base image
        private Bitmap originalBitmap;

        // GDI back buffer
        private Bitmap gdiBackBuffer;
        /// <summary>
        /// Size the back buffer was allocated for. OnPaint reallocates it whenever the control's
        /// Width or Height differs.
        /// </summary>
        private int gdiBackBufferW = 0, gdiBackBufferH = 0;

        // Drag detection
        private Point mouseDownPoint;
        /// <summary>
        /// A left press inside a highlight may be a click (toggle blur) or the start of a move.
        /// OnMouseMove turns it into a move once the pointer travels more than 5 image pixels on
        /// either axis; otherwise OnMouseUp treats it as a click.
        /// </summary>
        private bool potentialDrag = false;
        private HighlightRect potentialDragHighlight = null;

        // Middle-button state
        private HighlightRect mmbHighlight = null;
        /// <summary>
        /// 200 ms single-shot timer that tells a middle tap on a highlight, which adds a marker on
        /// release, from a middle hold, which toggles DimDisabled when the timer fires.
        /// </summary>
        private Timer mmbTimer;
        private bool isPanning = false;

        // Pan state
        private Point panStart;
        /// <summary>
        /// drawX and drawY at the start of a pan, truncated to whole pixels. Mouse deltas are added
        /// to these values, not to the live offsets.
        /// </summary>
        private Point canvasStartLocation;

        // Public viewport info
        public bool IsTextInputActive => inputTextBox != null && inputTextBox.Visible;
        public float DrawScale => drawScale;
        public float DrawX       => drawX;
        public float DrawY       => drawY;

        /// <summary>
        /// Stores a new image-to-control mapping and repaints. No clamping happens here, so callers
        /// must pass sensible values; the middle-button pan clamps before calling.
        /// </summary>
        public void SetViewportTransform(float scale, float x, float y)
        {
            drawScale = scale;
            drawX   = x;
            drawY   = y;
            Invalidate();
        }

        /// <summary>
        /// Annotation lists in paint order. Hit tests walk them front to back, so where items
        /// overlap the earlier one in a list wins.
        /// </summary>
        public List<HighlightRect> Highlights = new List<HighlightRect>();
        public List<ArrowAnnotation> Arrows = new List<ArrowAnnotation>();
        public List<NumberMarker> Markers = new List<NumberMarker>();
        public List<TextBlock> TextBlocks = new List<TextBlock>();
        public List<CommentBubble> CommentBubbles = new List<CommentBubble>();
        /// <summary>
        /// Creation history. This class adds an entry only when a highlight, arrow, marker, text
        /// block or bubble is created; moves, resizes, blur toggles and crop changes are not
        /// recorded.
        /// </summary>
        public List<UndoAction> UndoStack = new List<UndoAction>();
        /// <summary>
        /// Number the next marker gets. Undo recomputes it from the last remaining marker.
        /// </summary>
        private int nextMarkerNumber = 1;
        /// <summary>
        /// Downscaled copy of the image that OnPaint's GDI path stretches during panning and zoom
        /// animation, which is cheaper than resampling the full image.
        /// </summary>
        private Bitmap cachedThumbnail = null;
        private bool isZooming = false;
        private bool d2dActive = false;
        /// <summary>
        /// Blur layers keyed by highlight Id. Each Apply method removes a highlight's existing
        /// layer before adding a new one, so a highlight has at most one layer here.
        /// </summary>
        private List<EffectLayer> effectLayers = new List<EffectLayer>();
        /// <summary>
        /// Control pixels per image pixel. For example, 2 means one image pixel covers two screen
        /// pixels.
        /// </summary>
        private float drawScale = 1f;
        private float drawX   = 0f;
        private float drawY   = 0f;

        /// <summary>
        /// Builds the control for the given editor, configures self-painting styles, creates the
        /// reusable text box and prepares the middle-button timer without starting it.
        /// </summary>
        public AnnotationCanvas(EditorForm parent)
        {
            editor = parent;
            // Built-in double buffering is off because OnPaint does its own buffering, through D2D
            // or gdiBackBuffer.
            DoubleBuffered = false;

            // UserPaint plus AllPaintingInWmPaint route all drawing through OnPaint, Opaque skips
            // the default background fill, and ResizeRedraw repaints the whole control on resize.
            SetStyle(ControlStyles.UserPaint |
                     ControlStyles.Opaque |
                     ControlStyles.ResizeRedraw |
                     ControlStyles.SupportsTransparentBackColor |
                     ControlStyles.AllPaintingInWmPaint,
                     true);

            // Assigning Transparent is accepted only because SupportsTransparentBackColor was
            // enabled just above; without that style WinForms throws ArgumentException on this
            // assignment.
            BackColor = Color.Transparent;
            UpdateStyles();

            // The box is a child control, so ShowTextInput must position it in control coordinates
            // rather than image coordinates.
            inputTextBox = new TextBox();
            inputTextBox.Visible = false;
            inputTextBox.BorderStyle = BorderStyle.FixedSingle;
            inputTextBox.Font = new System.Drawing.Font(Settings.TextBlockFont, Settings.TextBlockFontSize);
            inputTextBox.Multiline = true;
            inputTextBox.KeyDown += InputTextBox_KeyDown;
            inputTextBox.LostFocus += InputTextBox_LostFocus;
            Controls.Add(inputTextBox);

            // Created stopped; OnMouseDown starts it only for a middle press inside a highlight.
            mmbTimer = new Timer();
            mmbTimer.Interval = 200;
            mmbTimer.Tick += MmbTimer_Tick;
        }

        public void SetD2DActive(bool active)
        {
            d2dActive = active;
        }

        /// <summary>
        /// Answers WM_ERASEBKGND with a nonzero result, which tells Windows the background is
        /// already erased, and passes every other message on.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_ERASEBKGND)
            {
                m.Result = (IntPtr)1;
                return;
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Left empty so no background fill runs before OnPaint draws the full frame.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e) { }

        /// <summary>
        /// Runs once the middle button has been held over a highlight for the timer interval.
        /// Stopping first makes it single-shot. Toggling DimDisabled switches whole-image dimming
        /// and blur for that press, and clearing mmbHighlight makes the later middle release skip
        /// the marker path.
        /// </summary>
        private void MmbTimer_Tick(object sender, EventArgs e)
        {
            mmbTimer.Stop();
            if (mmbHighlight != null)
            {
                mmbHighlight.DimDisabled = !mmbHighlight.DimDisabled;
                Invalidate();
                mmbHighlight = null;
            }
        }

        /// <summary>
        /// Stores a private clone, so the caller keeps and disposes its own bitmap while this
        /// canvas owns the copy. Any previous copy is disposed first.
        /// </summary>
        public void SetOriginalBitmap(Bitmap bmp)
        {
            if (originalBitmap != null) originalBitmap.Dispose();
            originalBitmap = (Bitmap)bmp.Clone();
        }

        // ── Thumbnail ────────────────────────────────────────────────────

        private void EnsureThumbnailCreated()
        {
            // An existing thumbnail is kept, including one installed by SetThumbnail, so repeated
            // calls are cheap. Without a base image there is nothing to scale.
            if (cachedThumbnail != null) return;
            if (originalBitmap == null) return;

            int srcW = originalBitmap.Width;
            int srcH = originalBitmap.Height;
            float scale = 1f;
            // Images are only shrunk, never enlarged. For 3000x1000, scale = min(800/3000,
            // 800/1000) ≈ 0.267, giving 800x266.
            if (srcW > ThumbnailMaxSize || srcH > ThumbnailMaxSize)
                scale = Math.Min((float)ThumbnailMaxSize / srcW, (float)ThumbnailMaxSize / srcH);

            // Math.Max keeps an extremely thin image at least one pixel wide or tall, since a
            // zero-sized Bitmap cannot be created.
            int thumbW = Math.Max(1, (int)(srcW * scale));
            int thumbH = Math.Max(1, (int)(srcH * scale));
            cachedThumbnail = new Bitmap(thumbW, thumbH, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(cachedThumbnail))
            {
                g.InterpolationMode = InterpolationMode.Bilinear;
                g.DrawImage(originalBitmap, 0, 0, thumbW, thumbH);
            }
        }

        private void DisposeThumbnail()
        {
            if (cachedThumbnail != null)
            {
                cachedThumbnail.Dispose();
                cachedThumbnail = null;
            }
        }

        /// <summary>
        /// Switches OnPaint's GDI path to the thumbnail until EndZoomAnimation is called.
        /// </summary>
        public void BeginZoomAnimation()
        {
            isZooming = true;
            EnsureThumbnailCreated();
        }

        /// <summary>
        /// Keeps the thumbnail if a middle-button pan is still running, because panning paints from
        /// it too. The pan's release disposes it once both have ended.
        /// </summary>
        public void EndZoomAnimation()
        {
            isZooming = false;
            if (!isPanning)
                DisposeThumbnail();
            Invalidate();
        }

        /// <summary>
        /// True during a pan or a zoom animation. OnPaint also requires a thumbnail before using
        /// the cheap path.
        /// </summary>
        private bool UseFastRendering => isPanning || isZooming;

        // Coordinate conversion

        private Point ToImageCoords(Point localPt)
        {
            return new Point(
                (int)Math.Round((localPt.X - drawX) / drawScale),
                (int)Math.Round((localPt.Y - drawY) / drawScale)
            );
        }

        /// <summary>
        /// Image to control pixels. Image x 100 with drawScale 2 and drawX 100 gives 300.
        /// </summary>
        private Point ToScreenCoords(Point imgPt)
        {
            return new Point(
                (int)Math.Round(imgPt.X * drawScale + drawX),
                (int)Math.Round(imgPt.Y * drawScale + drawY)
            );
        }

        // Crop handle detection

        private int GetCropHandle(Point imgPt)
        {
            int threshold = 6;
            Rectangle crop = editor.CropRect;

            if (Math.Abs(imgPt.X - crop.Left) < threshold && Math.Abs(imgPt.Y - crop.Top) < threshold) return 5;
            if (Math.Abs(imgPt.X - crop.Right) < threshold && Math.Abs(imgPt.Y - crop.Top) < threshold) return 6;
            if (Math.Abs(imgPt.X - crop.Left) < threshold && Math.Abs(imgPt.Y - crop.Bottom) < threshold) return 7;
            if (Math.Abs(imgPt.X - crop.Right) < threshold && Math.Abs(imgPt.Y - crop.Bottom) < threshold) return 8;
            if (Math.Abs(imgPt.X - crop.Left) < threshold && imgPt.Y > crop.Top && imgPt.Y < crop.Bottom) return 1;
            if (Math.Abs(imgPt.X - crop.Right) < threshold && imgPt.Y > crop.Top && imgPt.Y < crop.Bottom) return 2;
            if (Math.Abs(imgPt.Y - crop.Top) < threshold && imgPt.X > crop.Left && imgPt.X < crop.Right) return 3;
            if (Math.Abs(imgPt.Y - crop.Bottom) < threshold && imgPt.X > crop.Left && imgPt.X < crop.Right) return 4;

            return 0;
        }

        /// <summary>
        /// Maps handle codes to resize cursors. Top-left (5) and bottom-right (8) share the NW-SE
        /// diagonal, and top-right (6) and bottom-left (7) share NE-SW.
        /// </summary>
        private Cursor GetCursorForHandle(int handle)
        {
            switch (handle)
            {
                case 1: case 2: return Cursors.SizeWE;
                case 3: case 4: return Cursors.SizeNS;
                case 5: case 8: return Cursors.SizeNWSE;
                case 6: case 7: return Cursors.SizeNESW;
                default: return Cursors.Default;
            }
        }

        // ── Mouse wheel zoom ─────────────────────────────────────────────

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            float delta = (e.Delta > 0 ? 0.1f : -0.1f);
            editor.ApplyZoom(delta, e.Location);
        }

        // ── Mouse down ───────────────────────────────────────────────────

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);

            // Glass buttons drawn by the editor over the canvas get a left press first; a press
            // they consume starts no canvas gesture.
            if (e.Button == MouseButtons.Left && editor.TryClickGlassButton(e.Location))
                return;

            // If the text box is showing, moving focus to the canvas fires its LostFocus, which
            // commits the pending text before the new gesture starts.
            Focus();

            Point imgPt = ToImageCoords(e.Location);

            // The previous press is compared in control pixels, so the 15-pixel tolerance stays
            // the same at any zoom. Because the time and point are updated even after a
            // double-click, a quick third press also counts as a double-click.
            bool isDoubleClick = (DateTime.Now - lastClickTime).TotalMilliseconds < 400
                && Math.Abs(e.Location.X - lastClickPoint.X) < 15
                && Math.Abs(e.Location.Y - lastClickPoint.Y) < 15
                && e.Button == lastClickButton;

            lastClickTime = DateTime.Now;
            lastClickPoint = e.Location;
            lastClickButton = e.Button;

            // The first press of the pair, and its release, have already been handled as a single
            // click; HandleDoubleClick clears any drawing state that press started.
            if (isDoubleClick)
            {
                HandleDoubleClick(e.Button, imgPt);
                return;
            }

            if (e.Button == MouseButtons.Left)
            {
                // While Alt is held, left presses start nothing here; OnMouseMove drives the
                // auto-detect preview instead.
                if (editor.AltPressed) return;

                // Left-press priority: crop handles, arrow handles, markers, highlights, text
                // blocks, comment bubbles, and otherwise a new highlight rectangle. The first hit
                // returns immediately.
                int cropHit = GetCropHandle(imgPt);
                if (cropHit > 0)
                {
                    cropHandle = cropHit;
                    isCropping = true;
                    tracking = true;
                    return;
                }

                // 14 control pixels expressed in image pixels, so arrow handles keep the same
                // on-screen grab size. At drawScale 0.5 this is 28, and at 2 it is 7.
                int hitSize = (int)(14f / drawScale);

                // For each arrow, Start, End, Control1 and Control2 are tested in that order, so
                // an endpoint wins over a control point lying on top of it.
                foreach (var arr in Arrows)
                {
                    if (arr.GetStartRect(hitSize).Contains(imgPt))
                    {
                        draggingArrow = arr; draggingControlPoint = 3; tracking = true; return;
                    }
                    if (arr.GetEndRect(hitSize).Contains(imgPt))
                    {
                        draggingArrow = arr; draggingControlPoint = 4; tracking = true; return;
                    }
                    if (arr.GetControl1Rect(hitSize).Contains(imgPt))
                    {
                        draggingArrow = arr; draggingControlPoint = 1; tracking = true; return;
                    }
                    if (arr.GetControl2Rect(hitSize).Contains(imgPt))
                    {
                        draggingArrow = arr; draggingControlPoint = 2; tracking = true; return;
                    }
                }

                int mkSize = Settings.MarkerSize;
                // A marker's hit box is the MarkerSize square centered on its Location, which is
                // also the bounding box of its drawn circle.
                foreach (var marker in Markers)
                {
                    Rectangle mkRect = new Rectangle(marker.Location.X - mkSize / 2,
                        marker.Location.Y - mkSize / 2, mkSize, mkSize);
                    if (mkRect.Contains(imgPt))
                    {
                        draggingMarker = marker;
                        dragOffset = new Point(imgPt.X - marker.Location.X, imgPt.Y - marker.Location.Y);
                        tracking = true;
                        return;
                    }
                }

                // Each highlight is tested completely before the next: a resize handle within 8
                // pixels of its border, then the interior, then a 12-pixel band around it. An
                // earlier highlight's outer band can therefore take a press that lies inside a
                // later highlight.
                foreach (var hl in Highlights)
                {
                    int handleHit = GetHighlightHandle(hl, imgPt);
                    if (handleHit > 0)
                    {
                        resizingHighlight = hl; resizeHandle = handleHit; tracking = true; return;
                    }
                    else if (hl.Rect.Contains(imgPt))
                    {
                        // An interior press only arms a possible drag and a blur click;
                        // OnMouseMove or OnMouseUp decides which one happens.
                        mouseDownPoint = imgPt; potentialDrag = true;
                        potentialDragHighlight = hl; clickedHighlightForBlur = hl;
                        clickedButton = e.Button; return;
                    }
                    else
                    {
                        // A press in the 12-pixel band outside the border moves the highlight at
                        // once, with no click interpretation.
                        Rectangle expanded = new Rectangle(hl.Rect.X - 12, hl.Rect.Y - 12,
                            hl.Rect.Width + 24, hl.Rect.Height + 24);
                        if (expanded.Contains(imgPt))
                        {
                            draggingHighlight = hl;
                            dragOffset = new Point(imgPt.X - hl.Rect.X, imgPt.Y - hl.Rect.Y);
                            tracking = true; return;
                        }
                    }
                }

                foreach (var tb in TextBlocks)
                {
                    // Text blocks have no stored size, so the hit box is measured from the text
                    // and font, padded by 10 and 5 pixels. A Graphics object is created and
                    // disposed for each block tested.
                    using (Graphics g = CreateGraphics())
                    {
                        var sz = g.MeasureString(tb.Text, tb.TextFont);
                        Rectangle tr = new Rectangle(tb.Location.X, tb.Location.Y,
                            (int)sz.Width + 10, (int)sz.Height + 5);
                        if (tr.Contains(imgPt))
                        {
                            draggingTextBlock = tb;
                            dragOffset = new Point(imgPt.X - tb.Location.X, imgPt.Y - tb.Location.Y);
                            tracking = true; return;
                        }
                    }
                }

                // Bubbles measure their own shape, so one Graphics object is shared across the
                // loop and passed to Contains.
                using (Graphics g = CreateGraphics())
                {
                    foreach (var bubble in CommentBubbles)
                    {
                        if (bubble.Contains(imgPt, g))
                        {
                            draggingBubble = bubble;
                            dragOffset = new Point(imgPt.X - bubble.Location.X, imgPt.Y - bubble.Location.Y);
                            tracking = true; return;
                        }
                    }
                }

                // Nothing was hit, so the press starts a new highlight anchored here; OnMouseUp
                // creates it if the drag was big enough.
                isDrawingRect = true;
                drawStart = imgPt;
                tracking = true;
            }
            else if (e.Button == MouseButtons.Right)
            {
                // A right press inside a highlight only arms an outside-blur toggle for release;
                // anywhere else it starts an arrow. Crop, arrow, marker and highlight handles are
                // not tested for the right button.
                foreach (var hl in Highlights)
                {
                    if (hl.Rect.Contains(imgPt))
                    {
                        clickedHighlightForBlur = hl; clickedButton = e.Button; return;
                    }
                }
                isDrawingArrow = true;
                drawStart = imgPt;
                tracking = true;
            }
            else if (e.Button == MouseButtons.Middle)
            {
                // A middle press inside a highlight starts the tap-or-hold timer; anywhere else it
                // starts a pan, and a pan that barely moves becomes a marker on release.
                foreach (var hl in Highlights)
                {
                    if (hl.Rect.Contains(imgPt))
                    {
                        mmbHighlight = hl; mmbTimer.Start(); return;
                    }
                }

                isPanning = true;
                panStart = e.Location;
                canvasStartLocation = new Point((int)drawX, (int)drawY);
                Cursor = Cursors.SizeAll;
                // Builds the thumbnail now so the pan's repaints can use the fast path.
                EnsureThumbnailCreated();
            }
        }

        // ── Mouse move ───────────────────────────────────────────────────

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            // Pan offsets follow the mouse delta one-to-one in control pixels, then each axis is
            // clamped. An image narrower than the control is centered and ignores the drag; for
            // example 800 scaled pixels in a 1000-pixel control gives x = 100. A wider image is
            // kept between contW - imgWScaled and 0, so with 1600 scaled pixels x stays in [-600,
            // 0] and no gap opens at either side.
            if (isPanning)
            {
                // 1:1 tracking
                int deltaX = e.Location.X - panStart.X;
                int deltaY = e.Location.Y - panStart.Y;

                float newX = canvasStartLocation.X + deltaX;
                float newY = canvasStartLocation.Y + deltaY;

                // Clamp to bounds; center when the image is smaller than the canvas
                int contW = Width;
                int contH = Height;
                float imgWScaled = originalBitmap.Width * drawScale;
                float imgHScaled = originalBitmap.Height * drawScale;

                if (imgWScaled <= contW)
                    newX = (contW - imgWScaled) / 2f;
                else
                    newX = Math.Max(contW - imgWScaled, Math.Min(0, newX));

                if (imgHScaled <= contH)
                    newY = (contH - imgHScaled) / 2f;
                else
                    newY = Math.Max(contH - imgHScaled, Math.Min(0, newY));

                SetViewportTransform(drawScale, newX, newY);
                return;
            }

            Point imgPt = ToImageCoords(e.Location);

            // Turns an armed interior press into a move once the pointer passes 5 image pixels.
            // The offset is taken from the original press point so the highlight does not jump.
            // Clearing clickedHighlightForBlur stops the release from toggling blur, and the
            // draggingHighlight branch below then moves the highlight in this same event.
            if (potentialDrag && potentialDragHighlight != null)
            {
                if (Math.Abs(imgPt.X - mouseDownPoint.X) > 5 || Math.Abs(imgPt.Y - mouseDownPoint.Y) > 5)
                {
                    draggingHighlight = potentialDragHighlight;
                    dragOffset = new Point(mouseDownPoint.X - potentialDragHighlight.Rect.X,
                                           mouseDownPoint.Y - potentialDragHighlight.Rect.Y);
                    clickedHighlightForBlur = null;
                    potentialDrag = false;
                    potentialDragHighlight = null;
                    tracking = true;
                }
            }

            // Moves only the dragged edges while the opposite edges stay fixed, because widths and
            // heights are computed from the unchanged Right or Bottom. Left and top are clamped to
            // [0, opposite - 20]; right and bottom to [opposite + 20, the editor form's width or
            // height]. For example, with X = 100 and Right = 400, dragging the left edge to 390
            // gives X = 380 and Width = 20, and to -15 gives X = 0 and Width = 400.
            if (isCropping && cropHandle > 0)
            {
                Rectangle crop = editor.CropRect;
                int minSz = 20;
                switch (cropHandle)
                {
                    case 1: crop = new Rectangle(Math.Max(0, Math.Min(imgPt.X, crop.Right - minSz)), crop.Y, crop.Right - Math.Max(0, Math.Min(imgPt.X, crop.Right - minSz)), crop.Height); break;
                    case 2: crop = new Rectangle(crop.X, crop.Y, Math.Max(crop.Left + minSz, Math.Min(imgPt.X, editor.Bounds.Width)) - crop.X, crop.Height); break;
                    case 3: crop = new Rectangle(crop.X, Math.Max(0, Math.Min(imgPt.Y, crop.Bottom - minSz)), crop.Width, crop.Bottom - Math.Max(0, Math.Min(imgPt.Y, crop.Bottom - minSz))); break;
                    case 4: crop = new Rectangle(crop.X, crop.Y, crop.Width, Math.Max(crop.Top + minSz, Math.Min(imgPt.Y, editor.Bounds.Height)) - crop.Y); break;
                    case 5: crop = new Rectangle(Math.Max(0, Math.Min(imgPt.X, crop.Right - minSz)), Math.Max(0, Math.Min(imgPt.Y, crop.Bottom - minSz)), crop.Right - Math.Max(0, Math.Min(imgPt.X, crop.Right - minSz)), crop.Bottom - Math.Max(0, Math.Min(imgPt.Y, crop.Bottom - minSz))); break;
                    case 6: crop = new Rectangle(crop.X, Math.Max(0, Math.Min(imgPt.Y, crop.Bottom - minSz)), Math.Max(crop.Left + minSz, Math.Min(imgPt.X, editor.Bounds.Width)) - crop.X, crop.Bottom - Math.Max(0, Math.Min(imgPt.Y, crop.Bottom - minSz))); break;
                    case 7: crop = new Rectangle(Math.Max(0, Math.Min(imgPt.X, crop.Right - minSz)), crop.Y, crop.Right - Math.Max(0, Math.Min(imgPt.X, crop.Right - minSz)), Math.Max(crop.Top + minSz, Math.Min(imgPt.Y, editor.Bounds.Height)) - crop.Y); break;
                    case 8: crop = new Rectangle(crop.X, crop.Y, Math.Max(crop.Left + minSz, Math.Min(imgPt.X, editor.Bounds.Width)) - crop.X, Math.Max(crop.Top + minSz, Math.Min(imgPt.Y, editor.Bounds.Height)) - crop.Y); break;
                }
                // The editor owns the crop rectangle, so the new value is handed back rather than
                // stored here.
                editor.SetCropRect(crop);
                Invalidate();
            }
            else if (resizingHighlight != null && resizeHandle > 0)
            {
                Rectangle hlRect = resizingHighlight.Rect;
                int minSz = 20;
                switch (resizeHandle)
                {
                    case 1: hlRect = new Rectangle(Math.Min(imgPt.X, hlRect.Right - minSz), hlRect.Y, hlRect.Right - Math.Min(imgPt.X, hlRect.Right - minSz), hlRect.Height); break;
                    case 2: hlRect = new Rectangle(hlRect.X, hlRect.Y, Math.Max(hlRect.Left + minSz, imgPt.X) - hlRect.X, hlRect.Height); break;
                    case 3: hlRect = new Rectangle(hlRect.X, Math.Min(imgPt.Y, hlRect.Bottom - minSz), hlRect.Width, hlRect.Bottom - Math.Min(imgPt.Y, hlRect.Bottom - minSz)); break;
                    case 4: hlRect = new Rectangle(hlRect.X, hlRect.Y, hlRect.Width, Math.Max(hlRect.Top + minSz, imgPt.Y) - hlRect.Y); break;
                    case 5: hlRect = new Rectangle(Math.Min(imgPt.X, hlRect.Right - minSz), Math.Min(imgPt.Y, hlRect.Bottom - minSz), hlRect.Right - Math.Min(imgPt.X, hlRect.Right - minSz), hlRect.Bottom - Math.Min(imgPt.Y, hlRect.Bottom - minSz)); break;
                    case 6: hlRect = new Rectangle(hlRect.X, Math.Min(imgPt.Y, hlRect.Bottom - minSz), Math.Max(hlRect.Left + minSz, imgPt.X) - hlRect.X, hlRect.Bottom - Math.Min(imgPt.Y, hlRect.Bottom - minSz)); break;
                    case 7: hlRect = new Rectangle(Math.Min(imgPt.X, hlRect.Right - minSz), hlRect.Y, hlRect.Right - Math.Min(imgPt.X, hlRect.Right - minSz), Math.Max(hlRect.Top + minSz, imgPt.Y) - hlRect.Y); break;
                    case 8: hlRect = new Rectangle(hlRect.X, hlRect.Y, Math.Max(hlRect.Left + minSz, imgPt.X) - hlRect.X, Math.Max(hlRect.Top + minSz, imgPt.Y) - hlRect.Y); break;
                }
                resizingHighlight.Rect = hlRect;
                // The layer holds its own copy of the rectangle, so it is updated on every resize
                // step to keep the blur aligned with the highlight.
                SyncEffectLayerPosition(resizingHighlight);
                Invalidate();
            }
            else if (draggingArrow != null)
            {
                if (draggingControlPoint == 1) draggingArrow.Control1 = imgPt;
                else if (draggingControlPoint == 2) draggingArrow.Control2 = imgPt;
                else if (draggingControlPoint == 3)
                {
                    draggingArrow.Start = imgPt;
                    draggingArrow.UpdateControlPointsForNewEndpoints();
                }
                else if (draggingControlPoint == 4)
                {
                    draggingArrow.End = imgPt;
                    draggingArrow.UpdateControlPointsForNewEndpoints();
                }
                draggingArrow.HasCurve = true;
                Invalidate();
            }
            else if (draggingMarker != null)
            {
                // Marker, highlight and text-block moves place the object at pointer minus grab
                // offset.
                draggingMarker.Location = new Point(imgPt.X - dragOffset.X, imgPt.Y - dragOffset.Y);
                Invalidate();
            }
            else if (draggingHighlight != null)
            {
                draggingHighlight.Rect = new Rectangle(imgPt.X - dragOffset.X, imgPt.Y - dragOffset.Y,
                    draggingHighlight.Rect.Width, draggingHighlight.Rect.Height);
                SyncEffectLayerPosition(draggingHighlight);
                Invalidate();
            }
            else if (draggingTextBlock != null)
            {
                draggingTextBlock.Location = new Point(imgPt.X - dragOffset.X, imgPt.Y - dragOffset.Y);
                Invalidate();
            }
            else if (draggingBubble != null)
            {
                // The delta must be computed before Location is overwritten, since afterwards it
                // would be zero. The tail then moves by the same delta, so the whole bubble shifts
                // rigidly.
                int deltaX = imgPt.X - dragOffset.X - draggingBubble.Location.X;
                int deltaY = imgPt.Y - dragOffset.Y - draggingBubble.Location.Y;
                draggingBubble.Location = new Point(imgPt.X - dragOffset.X, imgPt.Y - dragOffset.Y);
                draggingBubble.TailPoint = new Point(draggingBubble.TailPoint.X + deltaX, draggingBubble.TailPoint.Y + deltaY);
                Invalidate();
            }
            else
            {
                // No object gesture is active: a drawing drag updates its endpoint, Alt drives
                // auto-detection, and the cursor and glass-button hover are refreshed. The glass
                // buttons use control coordinates.
                if (tracking)
                {
                    currentEnd = imgPt;
                    Invalidate();
                }

                if (editor.AltPressed)
                    editor.UpdateAutoDetect(imgPt);

                UpdateCursor(imgPt);
                editor.UpdateGlassButtonsFromCanvas(e.Location);
            }
        }

        /// <summary>
        /// Chooses the hover cursor from image coordinates, following OnMouseDown's order for crop
        /// handles, arrows (a fixed 14-image-pixel box), markers and highlights. Text blocks and
        /// bubbles are not tested, so they show the default cursor; Alt forces a crosshair.
        /// </summary>
        private void UpdateCursor(Point loc)
        {
            if (editor.AltPressed) { Cursor = Cursors.Cross; return; }


            int cropHit = GetCropHandle(loc);
            if (cropHit > 0) { Cursor = GetCursorForHandle(cropHit); return; }

            int hitSize = 14;
            foreach (var arr in Arrows)
            {
                if (arr.GetStartRect(hitSize).Contains(loc) || arr.GetEndRect(hitSize).Contains(loc) || arr.GetControl1Rect(hitSize).Contains(loc) || arr.GetControl2Rect(hitSize).Contains(loc))
                { Cursor = Cursors.SizeAll; return; }
            }

            int mkSize = Settings.MarkerSize;
            foreach (var marker in Markers)
            {
                Rectangle mkRect = new Rectangle(marker.Location.X - mkSize / 2,
                    marker.Location.Y - mkSize / 2, mkSize, mkSize);
                if (mkRect.Contains(loc)) { Cursor = Cursors.SizeAll; return; }
            }

            foreach (var hl in Highlights)
            {
                int handleHit = GetHighlightHandle(hl, loc);
                if (handleHit > 0) { Cursor = GetCursorForHandle(handleHit); return; }
                if (hl.Rect.Contains(loc)) { Cursor = Cursors.Hand; return; }
                Rectangle expanded = new Rectangle(hl.Rect.X - 12, hl.Rect.Y - 12,
                    hl.Rect.Width + 24, hl.Rect.Height + 24);
                if (expanded.Contains(loc)) { Cursor = Cursors.SizeAll; return; }
            }

            Cursor = Cursors.Default;
        }

        // ── Mouse up ─────────────────────────────────────────────────────

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            Point imgPt = ToImageCoords(e.Location);

            // Cleared on every release. A press inside a highlight that never moved 5 pixels
            // leaves clickedHighlightForBlur set and is treated below as a click.
            potentialDrag = false;
            potentialDragHighlight = null;

            if (e.Button == MouseButtons.Middle)
            {
                // A middle tap on a highlight released before the timer fired: stopping the timer
                // prevents the DimDisabled toggle, and a numbered marker is placed at the release
                // point instead.
                if (mmbHighlight != null)
                {
                    mmbTimer.Stop();
                    var marker = new NumberMarker(imgPt, nextMarkerNumber++);
                    Markers.Add(marker);
                    UndoStack.Add(new UndoAction("marker", marker));
                    mmbHighlight = null;
                    Invalidate();
                    return;
                }
                else if (isPanning)
                {
                    int dx = Math.Abs(e.Location.X - panStart.X);
                    int dy = Math.Abs(e.Location.Y - panStart.Y);

                    isPanning = false;
                    Cursor = Cursors.Default;
                    if (!isZooming)
                        DisposeThumbnail();

                    if (dx < 5 && dy < 5)
                    {
                        var marker = new NumberMarker(imgPt, nextMarkerNumber++);
                        Markers.Add(marker);
                        UndoStack.Add(new UndoAction("marker", marker));
                    }

                    Invalidate();
                    return;
                }
            }

            // A blur click counts only if the release is still inside the highlight. Left toggles
            // inside box blur and right toggles outside box blur. Choosing a type the highlight
            // does not currently have replaces whatever layer it had, because each Apply method
            // removes the old layer first.
            if (clickedHighlightForBlur != null)
            {
                var hl = clickedHighlightForBlur;
                clickedHighlightForBlur = null;
                if (hl.Rect.Contains(imgPt))
                {
                    if (clickedButton == MouseButtons.Left)
                    {
                        if (hl.CurrentBlurState == BlurState.BlurInside)
                            RemoveBlurEffect(hl);
                        else
                            ApplyBlurInside(hl);
                    }
                    else if (clickedButton == MouseButtons.Right)
                    {
                        if (hl.CurrentBlurState == BlurState.BlurOutside)
                            RemoveBlurEffect(hl);
                        else
                            ApplyBlurOutside(hl);
                    }
                }
            }
            else if (e.Button == MouseButtons.Left)
            {
                // Ends whichever left-button gesture is active, checked in the same order
                // OnMouseDown could have started them.
                if (isCropping)
                {
                    isCropping = false;
                    cropHandle = 0;
                    tracking = false;
                    Invalidate();
                }
                else if (resizingHighlight != null)
                {
                    resizingHighlight = null;
                    resizeHandle = 0;
                    tracking = false;
                    Invalidate();
                }
                else if (draggingArrow != null)
                {
                    draggingArrow = null;
                    draggingControlPoint = 0;
                    tracking = false;
                    Invalidate();
                }
                else if (draggingMarker != null)
                {
                    draggingMarker = null;
                    tracking = false;
                    Invalidate();
                }
                else if (draggingHighlight != null)
                {
                    draggingHighlight = null;
                    tracking = false;
                    Invalidate();
                }
                else if (draggingTextBlock != null)
                {
                    draggingTextBlock = null;
                    tracking = false;
                    Invalidate();
                }
                else if (draggingBubble != null)
                {
                    draggingBubble = null;
                    tracking = false;
                    Invalidate();
                }
                else if (isDrawingRect)
                {
                    // The rectangle is normalized, so dragging in any direction works, and it is
                    // kept only if both sides exceed 5 image pixels. Plain clicks and thin drags
                    // therefore create nothing.
                    Rectangle rect = MakeRect(drawStart, imgPt);
                    if (rect.Width > 5 && rect.Height > 5)
                    {
                        var hl = new HighlightRect(rect);
                        Highlights.Add(hl);
                        UndoStack.Add(new UndoAction("highlight", hl));
                    }
                    isDrawingRect = false;
                    tracking = false;
                    Invalidate();
                }
            }
            else if (e.Button == MouseButtons.Right && isDrawingArrow)
            {
                // An arrow is created only if its straight length exceeds 10 image pixels. For
                // example, a drag of (6, 8) has length 10 and is discarded.
                int dx = imgPt.X - drawStart.X;
                int dy = imgPt.Y - drawStart.Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                if (len > 10)
                {
                    var arr = new ArrowAnnotation(drawStart, imgPt);
                    Arrows.Add(arr);
                    UndoStack.Add(new UndoAction("arrow", arr));
                }
                isDrawingArrow = false;
                tracking = false;
                Invalidate();
            }
        }

        // ── Double-click ─────────────────────────────────────────────────

        private void HandleDoubleClick(MouseButtons button, Point imgPt)
        {
            isDrawingArrow = false;
            isDrawingRect = false;
            tracking = false;

            if (button == MouseButtons.Left)
            {
                foreach (var hl in Highlights)
                {
                    if (hl.Rect.Contains(imgPt))
                    {
                        if (hl.CurrentBlurState == BlurState.MotionInside)
                            RemoveBlurEffect(hl);
                        else
                            ApplyMotionBlurInside(hl);
                        return;
                    }
                }
                CreateTextBlock(imgPt);
            }
            else if (button == MouseButtons.Right)
            {
                foreach (var hl in Highlights)
                {
                    if (hl.Rect.Contains(imgPt))
                    {
                        if (hl.CurrentBlurState == BlurState.MotionOutside)
                            RemoveBlurEffect(hl);
                        else
                            ApplyMotionBlurOutside(hl);
                        return;
                    }
                }
                CreateCommentBubble(imgPt);
            }
        }

        /// <summary>
        /// Resize-handle hit test for a highlight, with 8-pixel tolerance and the same codes and
        /// corner-first order as GetCropHandle.
        /// </summary>
        private int GetHighlightHandle(HighlightRect hl, Point imgPt)
        {
            int hs = 8;
            Rectangle r = hl.Rect;
            if (Math.Abs(imgPt.X - r.Left) < hs && Math.Abs(imgPt.Y - r.Top) < hs) return 5;
            if (Math.Abs(imgPt.X - r.Right) < hs && Math.Abs(imgPt.Y - r.Top) < hs) return 6;
            if (Math.Abs(imgPt.X - r.Left) < hs && Math.Abs(imgPt.Y - r.Bottom) < hs) return 7;
            if (Math.Abs(imgPt.X - r.Right) < hs && Math.Abs(imgPt.Y - r.Bottom) < hs) return 8;
            if (Math.Abs(imgPt.X - r.Left) < hs && imgPt.Y > r.Top && imgPt.Y < r.Bottom) return 1;
            if (Math.Abs(imgPt.X - r.Right) < hs && imgPt.Y > r.Top && imgPt.Y < r.Bottom) return 2;
            if (Math.Abs(imgPt.Y - r.Top) < hs && imgPt.X > r.Left && imgPt.X < r.Right) return 3;
            if (Math.Abs(imgPt.Y - r.Bottom) < hs && imgPt.X > r.Left && imgPt.X < r.Right) return 4;
            return 0;
        }

        // ── Effect layer methods ─────────────────────────────────────────

        private EffectLayer FindEffectLayer(int highlightId)
        {
            foreach (var layer in effectLayers)
            if (layer.HighlightId == highlightId) return layer;
            return null;
        }

        public EffectLayer GetEffectLayer(int highlightId) => FindEffectLayer(highlightId);

        /// <summary>
        /// Disposes and removes the highlight's layer; does nothing when there is none.
        /// </summary>
        private void RemoveEffectLayer(int highlightId)
        {
            var layer = FindEffectLayer(highlightId);
            if (layer != null) { layer.Dispose(); effectLayers.Remove(layer); }
        }

        /// <summary>
        /// Replaces any existing effect on the highlight with an inside box blur. Intensity is the
        /// highlight's BlurRadius rounded to an int, so 6.4 becomes 6. Nothing changes when no base
        /// image is set.
        /// </summary>
        private void ApplyBlurInside(HighlightRect hl)
        {
            if (originalBitmap == null) return;
            RemoveEffectLayer(hl.Id);
            var layer = new EffectLayer(hl.Id)
            {
                Type = EffectType.BlurInside,
                TargetRect = hl.Rect,
                Intensity = (int)Math.Round(hl.BlurRadius),
                FeatherWidth = Settings.FeatherWidth
            };
            effectLayers.Add(layer);
            hl.CurrentBlurState = BlurState.BlurInside;
            Invalidate();
        }

        /// <summary>
        /// Same as ApplyBlurInside but with the outside box blur type, which OnPaint and the export
        /// treat as blurring around the highlight.
        /// </summary>
        private void ApplyBlurOutside(HighlightRect hl)
        {
            if (originalBitmap == null) return;
            RemoveEffectLayer(hl.Id);
            var layer = new EffectLayer(hl.Id)
            {
                Type = EffectType.BlurOutside,
                TargetRect = hl.Rect,
                Intensity = (int)Math.Round(hl.BlurRadius),
                FeatherWidth = Settings.FeatherWidth
            };
            effectLayers.Add(layer);
            hl.CurrentBlurState = BlurState.BlurOutside;
            Invalidate();
        }

        /// <summary>
        /// Inside motion blur; intensity comes straight from MotionBlurDistance with no rounding.
        /// </summary>
        private void ApplyMotionBlurInside(HighlightRect hl)
        {
            if (originalBitmap == null) return;
            RemoveEffectLayer(hl.Id);
            var layer = new EffectLayer(hl.Id)
            {
                Type = EffectType.MotionBlurInside,
                TargetRect = hl.Rect,
                Intensity = hl.MotionBlurDistance,
                FeatherWidth = Settings.FeatherWidth
            };
            effectLayers.Add(layer);
            hl.CurrentBlurState = BlurState.MotionInside;
            Invalidate();
        }

        /// <summary>
        /// Outside motion blur, handled by the painters like BlurOutside.
        /// </summary>
        private void ApplyMotionBlurOutside(HighlightRect hl)
        {
            if (originalBitmap == null) return;
            RemoveEffectLayer(hl.Id);
            var layer = new EffectLayer(hl.Id)
            {
                Type = EffectType.MotionBlurOutside,
                TargetRect = hl.Rect,
                Intensity = hl.MotionBlurDistance,
                FeatherWidth = Settings.FeatherWidth
            };
            effectLayers.Add(layer);
            hl.CurrentBlurState = BlurState.MotionOutside;
            Invalidate();
        }

        /// <summary>
        /// Drops the highlight's layer and marks it unblurred, so the next left or right click
        /// applies a fresh effect.
        /// </summary>
        private void RemoveBlurEffect(HighlightRect hl)
        {
            RemoveEffectLayer(hl.Id);
            hl.CurrentBlurState = BlurState.None;
            Invalidate();
        }

        /// <summary>
        /// Rectangle is a value type, so the layer's TargetRect is a separate copy that has to be
        /// reassigned after every move or resize. The layer's Invalidate is then called for the new
        /// area.
        /// </summary>
        private void SyncEffectLayerPosition(HighlightRect hl)
        {
            var layer = FindEffectLayer(hl.Id);
            if (layer != null)
            {
                layer.TargetRect = hl.Rect;
                layer.Invalidate();
            }
        }

        // ── Composite for display ────────────────────────────────────────

        public Bitmap GetCompositeImage()
        {
            if (originalBitmap == null) return null;
            if (effectLayers.Count == 0) return originalBitmap;

            Bitmap result = null;
            foreach (var layer in effectLayers)
            {
                var effectBmp = layer.GetCachedResult(originalBitmap);
                if (effectBmp != null)
                    result = effectBmp;
            }
            return result ?? originalBitmap;
        }

        // ── Composite for export (respects highlights) ──────────────────

        public Bitmap GetFullCompositeImage()
        {
            if (originalBitmap == null) return null;

            Bitmap blurredBackground = GetCompositeImage() ?? originalBitmap;

            Bitmap result = new Bitmap(blurredBackground.Width, blurredBackground.Height,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            // Disposed in the finally block so the Graphics object is released even if a draw call
            // throws.
            Graphics g = Graphics.FromImage(result);
            try
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;

                if (Highlights.Count > 0)
                {
                    bool hasOutsideEffect = false;
                    HighlightRect outsideHighlight = null;
                    bool hasDimDisabled = false;

                    foreach (var hl in Highlights)
                    {
                        if (hl.DimDisabled) hasDimDisabled = true;
                        var layer = FindEffectLayer(hl.Id);
                        if (layer != null &&
                            (layer.Type == EffectType.BlurOutside ||
                             layer.Type == EffectType.MotionBlurOutside))
                        {
                            hasOutsideEffect = true;
                            outsideHighlight = hl;
                        }
                    }

                    if (hasDimDisabled)
                    {
                        g.DrawImage(originalBitmap, 0, 0, result.Width, result.Height);
                    }
                    else if (hasOutsideEffect && outsideHighlight != null)
                    {
                        var layer = FindEffectLayer(outsideHighlight.Id);
                        Bitmap effectBmp = layer.GetCachedResult(originalBitmap);
                        if (effectBmp != null)
                            g.DrawImage(effectBmp, 0, 0, result.Width, result.Height);
                        else
                            g.DrawImage(originalBitmap, 0, 0, result.Width, result.Height);
                    }
                    else if (editor.BlurredBitmap != null)
                    {
                        g.DrawImage(editor.BlurredBitmap, 0, 0, result.Width, result.Height);
                    }
                    else
                    {
                        g.DrawImage(originalBitmap, 0, 0, result.Width, result.Height);
                    }

                    foreach (var hl in Highlights)
                    {
                        var layer = FindEffectLayer(hl.Id);

                        if (layer != null &&
                            (layer.Type == EffectType.BlurOutside ||
                             layer.Type == EffectType.MotionBlurOutside))
                        {
                            // Outside-effect highlights were already handled by the background
                            // choice, so no window is painted for them here.
                            continue;
                        }

                        if (layer != null && layer.Type != EffectType.None)
                        {
                            Bitmap effectBmp = layer.GetCachedResult(originalBitmap);
                            if (effectBmp != null)
                            {
                                // The clip is saved and restored so each highlight's clip does not
                                // narrow the next one.
                                Region oldClip = g.Clip;
                                g.SetClip(hl.Rect);
                                g.DrawImage(effectBmp, 0, 0, result.Width, result.Height);
                                g.Clip = oldClip;
                            }
                        }
                        else
                        {
                            Region oldClip = g.Clip;
                            g.SetClip(hl.Rect);
                            g.DrawImage(originalBitmap, 0, 0, result.Width, result.Height);
                            g.Clip = oldClip;
                        }
                    }
                }
                else
                {
                    // With no highlights, the composite is drawn at its own size.
                    g.DrawImage(blurredBackground, 0, 0, blurredBackground.Width, blurredBackground.Height);
                }

                if (Settings.ShowHighlightBorder)
                {
                    foreach (var hl in Highlights)
                    {
                        // A wider translucent black outline offset by 2 pixels under the colored
                        // border gives it a drop shadow.
                        using (Pen borderPen = new Pen(Color.FromArgb(60, 0, 0, 0), Settings.HighlightBorderWidth + 2f))
                        {
                            g.DrawRectangle(borderPen,
                                new Rectangle(hl.Rect.X + 2, hl.Rect.Y + 2, hl.Rect.Width, hl.Rect.Height));
                        }
                        using (Pen borderPen = new Pen(Settings.HighlightBorderColor, Settings.HighlightBorderWidth))
                        {
                            g.DrawRectangle(borderPen, hl.Rect);
                        }
                    }
                }

                foreach (var arr in Arrows) DrawArrowForExport(g, arr);
                foreach (var marker in Markers) DrawMarker(g, marker);
                foreach (var tb in TextBlocks) DrawTextBlock(g, tb);
                foreach (var bubble in CommentBubbles) DrawBubble(g, bubble);
            }
            finally
            {
                g.Dispose();
            }
            return result;
        }

        /// <summary>
        /// Builds the arrowhead from the curve's tangent at the end. baseCenter lies 20 units back
        /// from the tip, and the two base corners lie 10 units to each side along the perpendicular
        /// (-ty, tx). With a tangent of (1, 0) and a tip at (100, 50), the triangle is (100, 50),
        /// (80, 60), (80, 40). The curve stops at baseCenter so its stroke ends where the head
        /// begins, and the shadow copies are drawn first, offset by ShadowOffset.
        /// </summary>
        private void DrawArrowForExport(Graphics g, ArrowAnnotation arr)
        {
            float arrowHeadLength = 20f;
            float arrowWidth = 10f;
            PointF tangent = arr.GetBezierTangent(1f);
            PointF tip = new PointF(arr.End.X, arr.End.Y);
            PointF baseCenter = new PointF(tip.X - tangent.X * arrowHeadLength, tip.Y - tangent.Y * arrowHeadLength);
            PointF baseLeft = new PointF(baseCenter.X + (-tangent.Y * arrowWidth), baseCenter.Y + (tangent.X * arrowWidth));
            PointF baseRight = new PointF(baseCenter.X - (-tangent.Y * arrowWidth), baseCenter.Y - (tangent.X * arrowWidth));

            using (Pen shadowPen = new Pen(Color.FromArgb(Settings.ShadowAlpha, 0, 0, 0), arr.Width + 2))
            {
                shadowPen.StartCap = LineCap.Round;
                shadowPen.EndCap = LineCap.Round;
                g.DrawBezier(shadowPen,
                    new PointF(arr.Start.X + Settings.ShadowOffset, arr.Start.Y + Settings.ShadowOffset),
                    new PointF(arr.Control1.X + Settings.ShadowOffset, arr.Control1.Y + Settings.ShadowOffset),
                    new PointF(arr.Control2.X + Settings.ShadowOffset, arr.Control2.Y + Settings.ShadowOffset),
                    new PointF(baseCenter.X + Settings.ShadowOffset, baseCenter.Y + Settings.ShadowOffset));
            }

            using (SolidBrush shadowBrush = new SolidBrush(Color.FromArgb(Settings.ShadowAlpha, 0, 0, 0)))
            {
                g.FillPolygon(shadowBrush, new PointF[] {
                    new PointF(tip.X + Settings.ShadowOffset, tip.Y + Settings.ShadowOffset),
                    new PointF(baseLeft.X + Settings.ShadowOffset, baseLeft.Y + Settings.ShadowOffset),
                    new PointF(baseRight.X + Settings.ShadowOffset, baseRight.Y + Settings.ShadowOffset)
                });
            }

            using (Pen arrowPen = new Pen(arr.Color, arr.Width))
            {
                arrowPen.StartCap = LineCap.Round;
                arrowPen.EndCap = LineCap.Round;
                g.DrawBezier(arrowPen, arr.Start, arr.Control1, arr.Control2, baseCenter);
            }

            using (SolidBrush arrowBrush = new SolidBrush(arr.Color))
            {
                g.FillPolygon(arrowBrush, new PointF[] { tip, baseLeft, baseRight });
            }
        }

        /// <summary>
        /// The block is added to the list before typing starts, so it is painted and hit-testable
        /// during editing. An empty commit, whether from Escape or whitespace only, removes it
        /// without an undo entry; otherwise a "text" entry is pushed.
        /// </summary>
        private void CreateTextBlock(Point location)
        {
            TextBlock textBlock = new TextBlock(location);
            TextBlocks.Add(textBlock);
            editingTextBlock = textBlock;
            ShowTextInput(location, textBlock.TextFont, (text) =>
            {
                textBlock.Text = text;
                textBlock.IsEditing = false;
                if (string.IsNullOrEmpty(text))
                    TextBlocks.Remove(textBlock);
                else
                    UndoStack.Add(new UndoAction("text", textBlock));
                editingTextBlock = null;
                Invalidate();
            });
        }

        /// <summary>
        /// Same commit rules as CreateTextBlock, recorded as "bubble".
        /// </summary>
        private void CreateCommentBubble(Point location)
        {
            CommentBubble bubble = new CommentBubble(location);
            CommentBubbles.Add(bubble);
            editingBubble = bubble;
            ShowTextInput(location, bubble.TextFont, (text) =>
            {
                bubble.Text = text;
                bubble.IsEditing = false;
                if (string.IsNullOrEmpty(text))
                    CommentBubbles.Remove(bubble);
                else
                    UndoStack.Add(new UndoAction("bubble", bubble));
                editingBubble = null;
                Invalidate();
            });
        }

        /// <summary>
        /// Opens a TextBlockPopup for the block 10 pixels right of and below the given control
        /// point, converted to screen coordinates. The popup's callback repaints the canvas.
        /// </summary>
        private void ShowTextBlockPopup(TextBlock tb, Point controlLocation)
        {
            Point screenPt = PointToScreen(controlLocation);
            screenPt.X += 10;
            screenPt.Y += 10;
            var popup = new TextBlockPopup(tb, screenPt, () => Invalidate());
            popup.Show();
        }

        /// <summary>
        /// The image point is converted to control coordinates because the box is a child control.
        /// Its size is fixed at 200x60 and the font is the annotation's own font, unscaled by zoom.
        /// Focusing the box is what later lets LostFocus commit.
        /// </summary>
        private void ShowTextInput(Point imgLocation, System.Drawing.Font font, Action<string> callback)
        {
            textInputCallback = callback;
            inputTextBox.Location = ToScreenCoords(imgLocation);
            inputTextBox.Font = font;
            inputTextBox.Text = "";
            inputTextBox.Size = new Size(200, 60);
            inputTextBox.Visible = true;
            inputTextBox.Focus();
        }

        private void InputTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter commits, and SuppressKeyPress stops it from inserting a newline. Shift+Enter
            // falls through, so the multiline box gets a line break. Escape discards the entry.
            if (e.KeyCode == Keys.Return && !e.Shift)
            {
                e.SuppressKeyPress = true;
                FinishTextInput();
            }
            else if (e.KeyCode == Keys.Escape)
            {
                CancelTextInput();
            }
        }

        private void InputTextBox_LostFocus(object sender, EventArgs e)
        {
            // Commits when focus leaves. Finish and Cancel hide the box before invoking the
            // callback, so the LostFocus that hiding a focused box can raise finds it hidden and
            // does not commit twice.
            if (inputTextBox.Visible) FinishTextInput();
        }

        private void FinishTextInput()
        {
            inputTextBox.Visible = false;
            // Trimming turns whitespace-only input into an empty string, which makes the creating
            // callback delete the new item.
            textInputCallback?.Invoke(inputTextBox.Text.Trim());
            textInputCallback = null;
        }

        private void CancelTextInput()
        {
            inputTextBox.Visible = false;
            // An empty string makes the creating callback discard the item being edited.
            textInputCallback?.Invoke("");
            textInputCallback = null;
        }

        /// <summary>
        /// Normalizes two corners into a rectangle with non-negative size. (50, 80) and (20, 30)
        /// give X = 20, Y = 30, Width 30, Height 50.
        /// </summary>
        private Rectangle MakeRect(Point a, Point b)
        {
            return new Rectangle(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y),
                                 Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));
        }

        public void ResetMarkerCount()
        {
            nextMarkerNumber = 1;
        }

        /// <summary>
        /// Pops the newest entry and removes the item it names; an unrecognized type is popped with
        /// no effect. Undoing a highlight also disposes its effect layer.
        /// </summary>
        public void Undo()
        {
            if (UndoStack.Count == 0) return;
            var action = UndoStack[UndoStack.Count - 1];
            UndoStack.RemoveAt(UndoStack.Count - 1);

            switch (action.Type)
            {
                case "highlight":
                    var hl = (HighlightRect)action.Item;
                    RemoveEffectLayer(hl.Id);
                    Highlights.Remove(hl);
                    break;
                case "arrow":
                    Arrows.Remove((ArrowAnnotation)action.Item);
                    break;
                case "marker":
                    Markers.Remove((NumberMarker)action.Item);
                    // After removing a marker, numbering continues from the last marker left in
                    // the list. With markers 1, 2, 3, undoing 3 makes the next number 3; with none
                    // left it restarts at 1.
                    nextMarkerNumber = Markers.Count > 0 ? Markers[Markers.Count - 1].Number + 1 : 1;
                    break;
                case "text":
                    TextBlocks.Remove((TextBlock)action.Item);
                    break;
                case "bubble":
                    CommentBubbles.Remove((CommentBubble)action.Item);
                    break;
            }
            Invalidate();
        }

        // ── Paint ────────────────────────────────────────────────────────

        protected override void OnPaint(PaintEventArgs e)
        {
            // With no base image nothing is drawn.
            if (originalBitmap == null) return;

            Graphics g = e.Graphics;
            float scaledW = originalBitmap.Width  * drawScale;
            float scaledH = originalBitmap.Height * drawScale;

            // destF feeds the D2D path with fractional precision, and destRect is the rounded
            // version for GDI+.
            RectangleF  destF   = new RectangleF(drawX, drawY, scaledW, scaledH);
            Rectangle   destRect = new Rectangle((int)Math.Round(drawX),
                                                  (int)Math.Round(drawY),
                                                  (int)Math.Round(scaledW),
                                                  (int)Math.Round(scaledH));

            // The cheap path needs both an active pan or zoom and a thumbnail to draw from.
            bool isFast = UseFastRendering && cachedThumbnail != null;

            // D2D is used only when the renderer is available and BeginDraw succeeds; otherwise
            // the GDI+ branch below paints the frame.
            if (Effects.D2DRenderer.IsAvailable && Effects.D2DRenderer.BeginDraw())
            {
                try
                {
                    Effects.D2DRenderer.Clear(0, 0, 0, 0);

                    if (isFast)
                    {
                        Effects.D2DRenderer.DrawImage(destF, 1f);
                    }
                    else if (Highlights.Count > 0)
                    {
                        // Decides the on-screen background the same way as the export. Any
                        // DimDisabled shows the sharp image; an outside effect blurs and dims
                        // everything except that one highlight; otherwise everything is blurred
                        // and dimmed and each highlight gets a window showing either its inside
                        // effect or the sharp image.
                        bool hasDimDisabled = false;
                        bool hasOutsideEffect = false;
                        HighlightRect outsideHl = null;

                        foreach (var hl in Highlights)
                        {
                            if (hl.DimDisabled) hasDimDisabled = true;
                            var layer = FindEffectLayer(hl.Id);
                            if (layer != null && (layer.Type == EffectType.BlurOutside || layer.Type == EffectType.MotionBlurOutside))
                            {
                                hasOutsideEffect = true;
                                outsideHl = hl;
                            }
                        }

                        if (hasDimDisabled)
                        {
                            Effects.D2DRenderer.DrawImage(destF, 1f);
                        }
                        else if (hasOutsideEffect && outsideHl != null)
                        {
                            // The blur radius scales with image width relative to
                            // ReferenceResolution. If the image were twice that width, a
                            // BlurRadius of 10 would become 20. The result is never below 1.
                            float scale = (float)originalBitmap.Width / Settings.ReferenceResolution;
                            int blurRadius = Math.Max(1, (int)Math.Round(Settings.BlurRadius * scale));

                            Effects.D2DRenderer.DrawImageBlurred(destF, blurRadius);
                            // DimAlpha on a 0–255 scale becomes the 0–1 opacity D2D expects.
                            Effects.D2DRenderer.DrawDimOverlay(destF, Settings.DimAlpha / 255f);

                            // Converts the highlight to control coordinates using the unrounded
                            // form of ToScreenCoords.
                            RectangleF hlRectF = new RectangleF(
                                destF.X + outsideHl.Rect.X * drawScale,
                                destF.Y + outsideHl.Rect.Y * drawScale,
                                outsideHl.Rect.Width * drawScale,
                                outsideHl.Rect.Height * drawScale);
                            Effects.D2DRenderer.PushClip(hlRectF);
                            Effects.D2DRenderer.DrawImage(destF, 1f);
                            Effects.D2DRenderer.PopClip();
                        }
                        else
                        {
                            float scale = (float)originalBitmap.Width / Settings.ReferenceResolution;
                            int blurRadius = Math.Max(1, (int)Math.Round(Settings.BlurRadius * scale));

                            Effects.D2DRenderer.DrawImageBlurred(destF, blurRadius);
                            Effects.D2DRenderer.DrawDimOverlay(destF, Settings.DimAlpha / 255f);

                            foreach (var hl in Highlights)
                            {
                                RectangleF hlRectF = new RectangleF(
                                    destF.X + hl.Rect.X * drawScale,
                                    destF.Y + hl.Rect.Y * drawScale,
                                    hl.Rect.Width * drawScale,
                                    hl.Rect.Height * drawScale);

                                var effectLayer = FindEffectLayer(hl.Id);
                                if (effectLayer != null && effectLayer.Type != EffectType.None &&
                                    effectLayer.Type != EffectType.BlurOutside &&
                                    effectLayer.Type != EffectType.MotionBlurOutside)
                                {
                                    Effects.D2DRenderer.PushClip(hlRectF);
                                    // Inside effects are drawn live with DrawImageBlurred at the
                                    // layer's Intensity; the same call serves both the box and
                                    // motion inside types.
                                    Effects.D2DRenderer.DrawImageBlurred(destF, effectLayer.Intensity);
                                    Effects.D2DRenderer.PopClip();
                                }
                                else
                                {
                                    Effects.D2DRenderer.PushClip(hlRectF);
                                    Effects.D2DRenderer.DrawImage(destF, 1f);
                                    Effects.D2DRenderer.PopClip();
                                }
                            }
                        }
                    }
                    else
                    {
                        Effects.D2DRenderer.DrawImage(destF, 1f);
                    }

                    // Annotations are drawn through a GDI+ surface from the renderer. Translate
                    // then Scale, both prepended, map image x to x * drawScale + drawX, as
                    // ToScreenCoords does. The transform is reset before the overlay so it draws
                    // in control pixels, and the surface is released in the finally block.
                    Graphics gdiAnnotations = Effects.D2DRenderer.GetGdiGraphics();
                    if (gdiAnnotations != null)
                    {
                        try
                        {
                            gdiAnnotations.SmoothingMode = SmoothingMode.AntiAlias;
                            gdiAnnotations.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                            gdiAnnotations.TranslateTransform(drawX, drawY);
                            gdiAnnotations.ScaleTransform(drawScale, drawScale);
                            DrawAnnotations(gdiAnnotations);
                            gdiAnnotations.ResetTransform();
                            DrawUIOverlay(gdiAnnotations);
                        }
                        finally
                        {
                            Effects.D2DRenderer.ReleaseGdiGraphics(gdiAnnotations);
                        }
                    }
                }
                catch (Exception)
                {
                    // Fall through to EndDraw()
                }
                Effects.D2DRenderer.EndDraw();
            }
            else
            {
                // The back buffer is reallocated only on size change. Each side is kept at least 1
                // because a zero-sized Bitmap cannot be created.
                if (gdiBackBuffer == null
                    || gdiBackBufferW != Width
                    || gdiBackBufferH != Height)
                {
                    gdiBackBuffer?.Dispose();
                    gdiBackBufferW = Math.Max(1, Width);
                    gdiBackBufferH = Math.Max(1, Height);
                    gdiBackBuffer = new Bitmap(gdiBackBufferW, gdiBackBufferH,
                        System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                }

                Graphics buf = Graphics.FromImage(gdiBackBuffer);
                try
                {
                    // The dark fill shows around the image wherever the scaled image does not
                    // cover the control.
                    buf.Clear(Color.FromArgb(35, 35, 38));

                    buf.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    buf.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                    // Low-quality resampling keeps pan and zoom frames cheap; full-quality bicubic
                    // is used when idle.
                    buf.InterpolationMode = isFast
                        ? InterpolationMode.Low
                        : InterpolationMode.HighQualityBicubic;

                    // The thumbnail is stretched to the same destRect as the full image, so
                    // annotations line up either way.
                    if (isFast)
                        buf.DrawImage(cachedThumbnail, destRect);
                    else
                        buf.DrawImage(originalBitmap, destRect);

                    buf.TranslateTransform(drawX, drawY);
                    buf.ScaleTransform(drawScale, drawScale);
                    DrawAnnotations(buf);
                    buf.ResetTransform();
                    DrawUIOverlay(buf);
                }
                finally
                {
                    buf.Dispose();
                }

                // The finished frame reaches the screen in a single blit, which with the Opaque
                // style avoids partial repaints.
                g.DrawImageUnscaled(gdiBackBuffer, 0, 0);
            }
        }

        /// <summary>UI overlay drawn in screen coordinates on top of the annotations.</summary>
        private void DrawUIOverlay(Graphics g)
        {
            editor.PaintUIOnCanvas(g);
        }

        /// <summary>
        /// Draws in image coordinates under the caller's transform. A crop smaller than the
        /// editor's bounds is shaded with four bands: top and bottom span the full width, while
        /// left and right cover only the crop's height so corners are not darkened twice. Then come
        /// highlight borders and handles, the Alt preview, arrows, markers, text, bubbles and
        /// finally the crop handles on top.
        /// </summary>
        private void DrawAnnotations(Graphics g)
        {
            Rectangle crop = editor.CropRect;
            Rectangle screenRect = new Rectangle(0, 0, editor.Bounds.Width, editor.Bounds.Height);
            if (crop != screenRect && crop.Width > 0 && crop.Height > 0)
            {
                using (SolidBrush overlay = new SolidBrush(Color.FromArgb(120, 0, 0, 0)))
                {
                    if (crop.Top > 0) g.FillRectangle(overlay, 0, 0, screenRect.Width, crop.Top);
                    if (crop.Bottom < screenRect.Height) g.FillRectangle(overlay, 0, crop.Bottom, screenRect.Width, screenRect.Height - crop.Bottom);
                    if (crop.Left > 0) g.FillRectangle(overlay, 0, crop.Top, crop.Left, crop.Height);
                    if (crop.Right < screenRect.Width) g.FillRectangle(overlay, crop.Right, crop.Top, screenRect.Width - crop.Right, crop.Height);
                }
                using (Pen cropPen = new Pen(Color.FromArgb(180, 255, 255, 255), 1f))
                {
                    cropPen.DashStyle = DashStyle.Dash;
                    g.DrawRectangle(cropPen, crop);
                }
            }

            // Resize handles are drawn inside this block, so they appear only when highlight
            // borders are enabled.
            if (Highlights.Count > 0 && Settings.ShowHighlightBorder)
            {
                foreach (var hl in Highlights)
                {
                    using (Pen borderPen = new Pen(Color.FromArgb(60, 0, 0, 0), Settings.HighlightBorderWidth + 2f))
                    {
                        g.DrawRectangle(borderPen,
                            new Rectangle(hl.Rect.X + 2, hl.Rect.Y + 2, hl.Rect.Width, hl.Rect.Height));
                    }
                    using (Pen borderPen = new Pen(Settings.HighlightBorderColor, Settings.HighlightBorderWidth))
                    {
                        g.DrawRectangle(borderPen, hl.Rect);
                    }

                    DrawHighlightResizeHandles(g, hl.Rect);
                }
            }

            // While Alt is held, the region that releasing it will add is previewed with a dashed
            // highlight border.
            if (editor.AltPressed && !editor.AutoDetectedRect.IsEmpty)
            {
                using (Pen previewPen = new Pen(Settings.HighlightBorderColor, Settings.HighlightBorderWidth) { DashStyle = DashStyle.Dash })
                {
                    g.DrawRectangle(previewPen, editor.AutoDetectedRect);
                }
            }

            foreach (var arr in Arrows)
            {
                DrawArrowWithControlPoints(g, arr);
            }

            foreach (var marker in Markers) DrawMarker(g, marker);
            foreach (var tb in TextBlocks) DrawTextBlock(g, tb);
            foreach (var bubble in CommentBubbles) DrawBubble(g, bubble);
            DrawCropHandles(g);
        }

        /// <summary>
        /// Draws the on-screen arrow with the same head geometry, shadow and colors as
        /// DrawArrowForExport; the control points themselves are not marked.
        /// </summary>
        private void DrawArrowWithControlPoints(Graphics g, ArrowAnnotation arr)
        {
            float arrowHeadLength = 20f;
            float arrowWidth = 10f;
            PointF tangent = arr.GetBezierTangent(1f);
            PointF tip = new PointF(arr.End.X, arr.End.Y);
            PointF baseCenter = new PointF(tip.X - tangent.X * arrowHeadLength, tip.Y - tangent.Y * arrowHeadLength);
            PointF baseLeft = new PointF(baseCenter.X + (-tangent.Y * arrowWidth), baseCenter.Y + (tangent.X * arrowWidth));
            PointF baseRight = new PointF(baseCenter.X - (-tangent.Y * arrowWidth), baseCenter.Y - (tangent.X * arrowWidth));

            using (Pen shadowPen = new Pen(Color.FromArgb(Settings.ShadowAlpha, 0, 0, 0), arr.Width + 2))
            {
                shadowPen.StartCap = LineCap.Round;
                shadowPen.EndCap = LineCap.Round;
                g.DrawBezier(shadowPen,
                    new PointF(arr.Start.X + Settings.ShadowOffset, arr.Start.Y + Settings.ShadowOffset),
                    new PointF(arr.Control1.X + Settings.ShadowOffset, arr.Control1.Y + Settings.ShadowOffset),
                    new PointF(arr.Control2.X + Settings.ShadowOffset, arr.Control2.Y + Settings.ShadowOffset),
                    new PointF(baseCenter.X + Settings.ShadowOffset, baseCenter.Y + Settings.ShadowOffset));
            }

            using (SolidBrush shadowBrush = new SolidBrush(Color.FromArgb(Settings.ShadowAlpha, 0, 0, 0)))
            {
                g.FillPolygon(shadowBrush, new PointF[] {
                    new PointF(tip.X + Settings.ShadowOffset, tip.Y + Settings.ShadowOffset),
                    new PointF(baseLeft.X + Settings.ShadowOffset, baseLeft.Y + Settings.ShadowOffset),
                    new PointF(baseRight.X + Settings.ShadowOffset, baseRight.Y + Settings.ShadowOffset)
                });
            }

            using (Pen arrowPen = new Pen(arr.Color, arr.Width))
            {
                arrowPen.StartCap = LineCap.Round;
                arrowPen.EndCap = LineCap.Round;
                g.DrawBezier(arrowPen, arr.Start, arr.Control1, arr.Control2, baseCenter);
            }

            using (SolidBrush arrowBrush = new SolidBrush(arr.Color))
            {
                g.FillPolygon(arrowBrush, new PointF[] { tip, baseLeft, baseRight });
            }
        }

        /// <summary>
        /// A circle of MarkerSize centered on Location, with a 3-pixel offset shadow, a 2-pixel
        /// border and the number centered inside. The font size is size / 2.5, so a MarkerSize of
        /// 30 gives 12. Font and format objects are created and disposed on every draw.
        /// </summary>
        private void DrawMarker(Graphics g, NumberMarker marker)
        {
            int size = Settings.MarkerSize;
            Rectangle r = new Rectangle(
                marker.Location.X - size / 2,
                marker.Location.Y - size / 2,
                size, size);
            using (SolidBrush shadow = new SolidBrush(Color.FromArgb(80, 0, 0, 0)))
            {
                g.FillEllipse(shadow, r.X + 3, r.Y + 3, size, size);
            }
            using (SolidBrush bg = new SolidBrush(Settings.MarkerColor))
            {
                g.FillEllipse(bg, r);
            }
            using (Pen border = new Pen(Settings.MarkerBorderColor, 2f))
            {
                g.DrawEllipse(border, r);
            }
            using (var font = new System.Drawing.Font(Settings.MarkerFont, size / 2.5f, FontStyle.Bold))
            using (SolidBrush textBrush = new SolidBrush(Settings.MarkerTextColor))
            {
                using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    g.DrawString(marker.Number.ToString(), font, textBrush, r, sf);
            }
        }

        private void DrawTextBlock(Graphics g, TextBlock tb)
        {
            // The shadow copy of the text is drawn first, offset by ShadowOffset, and only when
            // that offset is positive.
            if (tb.ShadowOffset > 0)
            {
                using (SolidBrush shadow = new SolidBrush(tb.ShadowColor))
                {
                    g.DrawString(tb.Text, tb.TextFont, shadow,
                        tb.Location.X + tb.ShadowOffset, tb.Location.Y + tb.ShadowOffset);
            }
            }
            using (SolidBrush textBrush = new SolidBrush(tb.TextColor))
            {
                g.DrawString(tb.Text, tb.TextFont, textBrush, tb.Location);
            }
        }

        /// <summary>
        /// Skips the bubble when it yields no path. The shadow uses a cloned path shifted by (3,
        /// 3), so the original path stays unmoved for the fill and border. Text goes at the
        /// bubble's own text-bounds origin, and the path is disposed at the end.
        /// </summary>
        private void DrawBubble(Graphics g, CommentBubble bubble)
        {
            var bubblePath = bubble.GetBubblePath(g);
            if (bubblePath == null) return;

            var shadowMatrix = new System.Drawing.Drawing2D.Matrix();
            shadowMatrix.Translate(3, 3);
            var shadowPath = (System.Drawing.Drawing2D.GraphicsPath)bubblePath.Clone();
            shadowPath.Transform(shadowMatrix);
            using (SolidBrush shadow = new SolidBrush(Color.FromArgb(60, 0, 0, 0)))
            {
                g.FillPath(shadow, shadowPath);
            }
            shadowPath.Dispose();

            using (SolidBrush fill = new SolidBrush(bubble.FillColor))
            {
                g.FillPath(fill, bubblePath);
            }
            using (Pen border = new Pen(bubble.BorderColor, (float)bubble.BorderWidth))
            {
                g.DrawPath(border, bubblePath);
            }

            var textBounds = bubble.GetTextBounds(g);
            using (SolidBrush textBrush = new SolidBrush(bubble.TextColor))
            {
                g.DrawString(bubble.Text, bubble.TextFont, textBrush,
                    textBounds.Location.X, textBounds.Location.Y);
            }

            bubblePath.Dispose();
        }

        /// <summary>
        /// Eight 8-unit squares at the crop's corners and edge midpoints, plus a fainter dashed
        /// outline. They are drawn under the image transform, so their screen size grows with zoom.
        /// </summary>
        private void DrawCropHandles(Graphics g)
        {
            Rectangle crop = editor.CropRect;
            int hs = 8;
            using (SolidBrush handleBrush = new SolidBrush(Color.White))
            using (Pen handlePen = new Pen(Color.FromArgb(100, 100, 100), 1f))
            {
                DrawHandle(g, handleBrush, handlePen, crop.Left, crop.Top, hs);
                DrawHandle(g, handleBrush, handlePen, crop.Right, crop.Top, hs);
                DrawHandle(g, handleBrush, handlePen, crop.Left, crop.Bottom, hs);
                DrawHandle(g, handleBrush, handlePen, crop.Right, crop.Bottom, hs);
                DrawHandle(g, handleBrush, handlePen, crop.Left, crop.Top + crop.Height / 2, hs);
                DrawHandle(g, handleBrush, handlePen, crop.Right, crop.Top + crop.Height / 2, hs);
                DrawHandle(g, handleBrush, handlePen, crop.Left + crop.Width / 2, crop.Top, hs);
                DrawHandle(g, handleBrush, handlePen, crop.Left + crop.Width / 2, crop.Bottom, hs);
            }
            using (Pen cropPen = new Pen(Color.FromArgb(100, 255, 255, 255), 1f))
            {
                cropPen.DashStyle = DashStyle.Dash;
                g.DrawRectangle(cropPen, crop);
            }
        }

        /// <summary>
        /// Square centered on (x, y). With x = 100 and size 8 it spans 96 to 104.
        /// </summary>
        private void DrawHandle(Graphics g, Brush brush, Pen pen, int x, int y, int size)
        {
            Rectangle r = new Rectangle(x - size / 2, y - size / 2, size, size);
            g.FillRectangle(brush, r);
            g.DrawRectangle(pen, r);
        }

        /// <summary>
        /// Like the crop handles, but 6 units and outlined in the highlight border color.
        /// </summary>
        private void DrawHighlightResizeHandles(Graphics g, Rectangle rect)
        {
            int hs = 6;
            using (SolidBrush handleBrush = new SolidBrush(Color.White))
            using (Pen handlePen = new Pen(Settings.HighlightBorderColor, 1f))
            {
                DrawHandle(g, handleBrush, handlePen, rect.Left, rect.Top, hs);
                DrawHandle(g, handleBrush, handlePen, rect.Right, rect.Top, hs);
                DrawHandle(g, handleBrush, handlePen, rect.Left, rect.Bottom, hs);
                DrawHandle(g, handleBrush, handlePen, rect.Right, rect.Bottom, hs);
                DrawHandle(g, handleBrush, handlePen, rect.Left + rect.Width / 2, rect.Top, hs);
                DrawHandle(g, handleBrush, handlePen, rect.Left + rect.Width / 2, rect.Bottom, hs);
                DrawHandle(g, handleBrush, handlePen, rect.Left, rect.Top + rect.Height / 2, hs);
                DrawHandle(g, handleBrush, handlePen, rect.Right, rect.Top + rect.Height / 2, hs);
            }
        }

        /// <summary>
        /// Replaces the thumbnail with a clone of the given bitmap, or just clears it on null.
        /// Because EnsureThumbnailCreated keeps an existing thumbnail, one set here is used for
        /// fast rendering instead of a downscale of the base image.
        /// </summary>
        public void SetThumbnail(Bitmap bmp)
        {
            DisposeThumbnail();
            if (bmp != null)
                cachedThumbnail = (Bitmap)bmp.Clone();
        }

        protected override void Dispose(bool disposing)
        {
            // Releases the owned bitmaps, the cached thumbnail, the middle-button timer and the
            // effect layers.
            if (disposing)
            {
                DisposeThumbnail();
                mmbTimer.Dispose();
                originalBitmap?.Dispose();
                gdiBackBuffer?.Dispose();
                inputTextBox?.Dispose();
                // The list is cleared after disposing the layers so it holds no disposed objects.
                foreach (var layer in effectLayers) layer.Dispose();
                effectLayers.Clear();
            }
            base.Dispose(disposing);
        }
    }
}
