/*
 * Drives a running Microsoft Word instance through late-bound COM calls (InvokeMember) to list
 * open documents, append screenshots with a description and a numbered "Рисунок" caption, paste a
 * title page from a template, add footer page numbers, and read or rewrite description and caption
 * paragraphs. Two static fields hold the shared state: wordApp, the Word connection, and
 * selectedDocument, which the caller sets through SelectedDocument before any per-document method
 * will act. wordApp is filled by GetOpenDocuments or lazily by the methods that need it.
 * ExtractDescriptionsAndCaptions produces DocumentTextItem records whose paragraph indexes
 * ApplyReplacements later resolves again, so paragraphs must not be added or removed between the
 * two calls. Cleanup releases both COM references, and most failures become false, null, 0 or an
 * empty list rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using WindowCapture.Helpers;

namespace WindowCapture.Integration
{
    /// <summary>
    /// Every member is static, so all callers share one Word connection and one selected document;
    /// nothing here takes a lock around that state.
    /// </summary>
    public static class WordIntegration
    {
        /// <summary>
        /// Late binding offers no interop enum types, so the Word values used below are kept as int
        /// constants named after their Word counterparts, next to the Win32 flags used for window
        /// capture.
        /// </summary>
        private const int wdCollapseEnd = 0;
        private const int wdAlignParagraphLeft = 0;
        private const int wdAlignParagraphCenter = 1;
        private const int wdAlignParagraphJustify = 3;
        private const int wdLineSpaceMultiple = 5;
        private const int wdStory = 6;
        private const int wdLine = 5;
        private const int wdExtend = 1;
        private const int wdCaptionPositionBelow = 1;
        private const int wdCaptionPositionAbove = 0;
        /// <summary>
        /// HRESULT raised by GetActiveObject when no object is registered in the Running Object
        /// Table under the ProgID; DiagnoseConnectFailure branches on it.
        /// </summary>
        private const int MK_E_UNAVAILABLE = unchecked((int)0x800401E3);
        private const uint PW_CLIENTONLY = 1;
        /// <summary>
        /// Flag passed to PrintWindow so the window renders its full content into the target device
        /// context, not only the parts GDI can redraw on request.
        /// </summary>
        private const uint PW_RENDERFULLCONTENT = 2;
        private const int wdFormatOriginalFormatting = 16;
        private const int wdActiveEndPageNumber = 3;

        /// <summary>
        /// Returns the whole window rectangle in screen coordinates, frame included;
        /// GetWordWindowScreenshot sizes its bitmap from it and uses its corner for the screen-copy
        /// fallback.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        /// <summary>
        /// Asks the window to draw itself into the given device context, which works even when
        /// other windows cover it; returns false on failure.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool PrintWindow(IntPtr hWnd, IntPtr hdcBlt, uint nFlags);

        /// <summary>
        /// True for a minimized window, which GetWordWindowScreenshot refuses to capture.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left; public int Top; public int Right; public int Bottom; }

        /// <summary>
        /// Late-bound Word.Application shared by all methods; assigned by GetOpenDocuments or
        /// lazily through GetRunningWordApp, and released and cleared only by Cleanup.
        /// </summary>
        private static object wordApp;
        /// <summary>
        /// Document the per-document methods act on; while it or its DocumentObject is null they
        /// return their empty result: false, null, 0, or 1 for NextFigureNumber.
        /// </summary>
        private static WordDocumentInfo selectedDocument;

        /// <summary>
        /// Appends a line stamped with the time of day (no date) to word_log.txt under the user's
        /// ApplicationData\WindowCapture folder. Any failure, such as that folder not existing, is
        /// swallowed so logging cannot interrupt a Word operation.
        /// </summary>
        private static void Log(string message)
        {
            try
            {
                string logPath = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "WindowCapture", "word_log.txt");
                System.IO.File.AppendAllText(logPath,
                    DateTime.Now.ToString("HH:mm:ss") + " " + message + "\r\n");
            }
            catch { }
        }

        /// <summary>
        /// Looks the Word.Application ProgID up in the registry without starting Word; a null type
        /// or any exception counts as not installed.
        /// </summary>
        public static bool IsWordInstalled()
        {
            try
            {
                Type t = Type.GetTypeFromProgID("Word.Application");
                return t != null;
            }
            catch { return false; }
        }

        /// <summary>
        /// User-facing message from the latest GetRunningWordApp call: null after a successful
        /// connection, otherwise the diagnosis text.
        /// </summary>
        public static string LastConnectError { get; private set; }

        public static object GetRunningWordApp()
        {
            try
            {
                // GetActiveObject only attaches to an instance that is already running and never
                // starts Word; with no registered instance it throws a COMException handled below.
                object app = Marshal.GetActiveObject("Word.Application");
                LastConnectError = null;
                return app;
            }
            catch (COMException cex)
            {
                // COM failures get a specific diagnosis, and the raw HRESULT is logged as eight
                // hex digits, for example 0x800401E3.
                LastConnectError = DiagnoseConnectFailure(cex);
                Log("GetRunningWordApp failed: 0x" + cex.ErrorCode.ToString("X8") + " " + cex.Message);
                return null;
            }
            catch (Exception ex)
            {
                LastConnectError = "Не удалось связаться с Word: " + ex.Message;
                Log("GetRunningWordApp failed: " + ex);
                return null;
            }
        }

        /// <summary>
        /// Chooses the message in a fixed order: Word absent from the registry first, then
        /// MK_E_UNAVAILABLE split by whether a WINWORD process exists, then a generic text quoting
        /// the HRESULT. Example: MK_E_UNAVAILABLE with WINWORD running gives the rights-mismatch
        /// message; the same code with no process asks the user to open a document.
        /// </summary>
        private static string DiagnoseConnectFailure(COMException ex)
        {
            if (!IsWordInstalled())
                return "Microsoft Word не установлен. Вставка в документ работает только с Word.";
            if (ex.ErrorCode == MK_E_UNAVAILABLE)
            {
                if (IsWordProcessRunning())
                {
                    return "Word запущен, но недоступен для программы. Чаще всего это значит, что Word и программа запущены с разными правами — закройте Word и откройте его обычным способом, без «Запуск от имени администратора».";
                }
                return "Откройте документ в Word — программа вставляет рисунки в уже открытый документ.";
            }
            return "Word не отвечает (код 0x" + ex.ErrorCode.ToString("X8") + "). Попробуйте закрыть и открыть документ.";
        }

        /// <summary>
        /// Looks processes up by executable name without extension; if enumeration throws, Word is
        /// treated as not running.
        /// </summary>
        private static bool IsWordProcessRunning()
        {
            try { return System.Diagnostics.Process.GetProcessesByName("WINWORD").Length > 0; }
            catch { return false; }
        }

        /// <summary>
        /// Connects to Word, caches the connection in wordApp, and builds one WordDocumentInfo per
        /// open document holding its name, full path and live COM document object. A document whose
        /// Item or Name read throws is left out; any outer failure returns what was collected so
        /// far, possibly an empty list.
        /// </summary>
        public static List<WordDocumentInfo> GetOpenDocuments()
        {
            List<WordDocumentInfo> result = new List<WordDocumentInfo>();
            try
            {
                object app = GetRunningWordApp();
                if (app == null) return result;

                // Cached before enumerating so later insert, preview and screenshot calls reuse
                // this instance instead of reconnecting.
                wordApp = app;
                object docs = app.GetType().InvokeMember("Documents",
                    BindingFlags.GetProperty, null, app, null);

                int count = (int)docs.GetType().InvokeMember("Count",
                    BindingFlags.GetProperty, null, docs, null);

                // Word collections are 1-based, so indexes run from 1 through Count inclusive.
                for (int i = 1; i <= count; i++)
                {
                    try
                    {
                        object doc = docs.GetType().InvokeMember("Item",
                            BindingFlags.InvokeMethod, null, docs, new object[] { i });

                        string name = (string)doc.GetType().InvokeMember("Name",
                            BindingFlags.GetProperty, null, doc, null);

                        // FullName is read in its own try so a failure there only leaves the path
                        // empty instead of dropping the document.
                        string fullName = "";
                        try
                        {
                            fullName = (string)doc.GetType().InvokeMember("FullName",
                                BindingFlags.GetProperty, null, doc, null);
                        }
                        catch { }

                        result.Add(new WordDocumentInfo
                        {
                            Name = name,
                            FullPath = fullName,
                            DocumentObject = doc
                        });
                    }
                    catch { }
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// The setter stores the value as given, including null; nothing here checks that the
        /// document is still open in Word.
        /// </summary>
        public static WordDocumentInfo SelectedDocument
        {
            get { return selectedDocument; }
            set { selectedDocument = value; }
        }

        /// <summary>
        /// Appends to the end of the selected document, in order: an optional description
        /// paragraph, the image, and an optional Word caption labelled "Рисунок". Returns false
        /// when no document is selected, Word cannot be reached or any COM call throws, after
        /// logging the exception. Whatever was inserted before a failure stays in the document.
        /// </summary>
        public static bool InsertImageWithCaption(Bitmap image, string description, string captionText)
        {
            Log("=== InsertImageWithCaption start ===");
            Log("Description: " + (description ?? "null"));
            Log("Caption: " + (captionText ?? "null"));

            if (selectedDocument == null || selectedDocument.DocumentObject == null)
            {
                Log("ERROR: selectedDocument is null");
                return false;
            }

            try
            {
                object doc = selectedDocument.DocumentObject;
                // Falls back to a fresh connection when wordApp is unset, and caches it for later
                // calls.
                object app = wordApp;
                if (app == null)
                {
                    Log("wordApp is null, getting running Word app...");
                    app = GetRunningWordApp();
                    if (app == null)
                    {
                        Log("ERROR: Could not get Word app");
                        return false;
                    }
                    wordApp = app;
                }

                Log("Getting next figure number...");
                // Counted before anything is inserted, so the caption added further down is not
                // yet among the counted fields. Example: two existing figure caption fields give
                // 3.
                int nextFigNum = GetNextFigureNumber(doc);
                Log("Next figure number: " + nextFigNum);

                // Every %PICNUM% occurrence in the description becomes that number; a description
                // without the token is typed unchanged.
                if (!string.IsNullOrEmpty(description) && description.Contains("%PICNUM%"))
                {
                    description = description.Replace("%PICNUM%", nextFigNum.ToString());
                }

                // Selection belongs to the active window, so the selected document is activated
                // first. Otherwise the text would go into whichever document is active.
                doc.GetType().InvokeMember("Activate",
                    BindingFlags.InvokeMethod, null, doc, null);
                object selection = app.GetType().InvokeMember("Selection",
                    BindingFlags.GetProperty, null, app, null);

                // Collapsing the document's Content range to its end and selecting it moves the
                // insertion point after the last character, so everything below is appended rather
                // than typed over whatever the user had selected.
                object content = doc.GetType().InvokeMember("Content",
                    BindingFlags.GetProperty, null, doc, null);
                content.GetType().InvokeMember("Collapse",
                    BindingFlags.InvokeMethod, null, content, new object[] { wdCollapseEnd });
                content.GetType().InvokeMember("Select",
                    BindingFlags.InvokeMethod, null, content, null);

                // Formatting is set on the selection before typing so the description takes it:
                // Times New Roman 14, justified, first-line indent 35.4 points, and the multiple
                // line-spacing rule with 18 points, which Word reads as 1.5 lines because it
                // counts 12 points per line under that rule.
                if (!string.IsNullOrEmpty(description))
                {
                    object font = selection.GetType().InvokeMember("Font",
                        BindingFlags.GetProperty, null, selection, null);
                    font.GetType().InvokeMember("Name",
                        BindingFlags.SetProperty, null, font, new object[] { "Times New Roman" });
                    font.GetType().InvokeMember("Size",
                        BindingFlags.SetProperty, null, font, new object[] { 14f });
                    font.GetType().InvokeMember("Color",
                        BindingFlags.SetProperty, null, font, new object[] { 0 });

                    object paraFormat = selection.GetType().InvokeMember("ParagraphFormat",
                        BindingFlags.GetProperty, null, selection, null);
                    paraFormat.GetType().InvokeMember("LineSpacingRule",
                        BindingFlags.SetProperty, null, paraFormat, new object[] { wdLineSpaceMultiple });
                    paraFormat.GetType().InvokeMember("LineSpacing",
                        BindingFlags.SetProperty, null, paraFormat, new object[] { 18f });
                    paraFormat.GetType().InvokeMember("FirstLineIndent",
                        BindingFlags.SetProperty, null, paraFormat, new object[] { 35.4f });
                    paraFormat.GetType().InvokeMember("Alignment",
                        BindingFlags.SetProperty, null, paraFormat, new object[] { wdAlignParagraphJustify });

                    selection.GetType().InvokeMember("TypeText",
                        BindingFlags.InvokeMethod, null, selection, new object[] { description });
                    // Ending the description paragraph here puts the picture in a new paragraph
                    // that inherits this formatting until it is overridden below.
                    selection.GetType().InvokeMember("TypeParagraph",
                        BindingFlags.InvokeMethod, null, selection, null);
                }

                // The tick count makes the file name differ between calls; the file is deleted in
                // the finally block whether or not the insertion succeeds.
                string tempPath = System.IO.Path.Combine(
                    System.IO.Path.GetTempPath(),
                    "wc_temp_" + DateTime.Now.Ticks + ".png");

                // A save failure goes straight to the outer catch, which logs it and returns false
                // before anything is inserted after the description.
                image.Save(tempPath, ImageFormat.Png);

                try
                {
                    // The picture paragraph drops the description's layout: centered, no
                    // first-line indent, and the line-spacing rule set to 0.
                    object paragraphFormat = selection.GetType().InvokeMember("ParagraphFormat",
                        BindingFlags.GetProperty, null, selection, null);
                    paragraphFormat.GetType().InvokeMember("FirstLineIndent",
                        BindingFlags.SetProperty, null, paragraphFormat, new object[] { 0f });
                    paragraphFormat.GetType().InvokeMember("Alignment",
                        BindingFlags.SetProperty, null, paragraphFormat, new object[] { wdAlignParagraphCenter });
                    paragraphFormat.GetType().InvokeMember("LineSpacingRule",
                        BindingFlags.SetProperty, null, paragraphFormat, new object[] { 0 });

                    object inlineShapes = selection.GetType().InvokeMember("InlineShapes",
                        BindingFlags.GetProperty, null, selection, null);
                    // AddPicture with LinkToFile false and SaveWithDocument true embeds the image
                    // in the document, which is why the temp file can be deleted right afterwards.
                    object shape = inlineShapes.GetType().InvokeMember("AddPicture",
                        BindingFlags.InvokeMethod, null, inlineShapes,
                        new object[] { tempPath, false, true });

                    float width = (float)shape.GetType().InvokeMember("Width",
                        BindingFlags.GetProperty, null, shape, null);
                    float height = (float)shape.GetType().InvokeMember("Height",
                        BindingFlags.GetProperty, null, shape, null);

                    // Scaling keeps the aspect ratio by using the smaller of the width and height
                    // factors but never shrinks below 75%, so a very large image can still exceed
                    // the 425 x 240 point box. Example: 850 x 300 gives factors 0.5 and 0.8, scale
                    // 0.5 raised to 0.75, result 637.5 x 225; 500 x 200 gives 0.85, result 425 x
                    // 170; an image inside the box keeps its size.
                    const float maxWidth = 425f;
                    const float maxHeight = 240f;
                    const float minScale = 0.75f;
                    float scaleW = width > maxWidth ? maxWidth / width : 1f;
                    float scaleH = height > maxHeight ? maxHeight / height : 1f;
                    float scale = Math.Min(scaleW, scaleH);
                    if (scale < minScale)
                        scale = minScale;
                    if (scale < 1f)
                    {
                        float newWidth = width * scale;
                        float newHeight = height * scale;
                        shape.GetType().InvokeMember("Width",
                            BindingFlags.SetProperty, null, shape, new object[] { newWidth });
                        shape.GetType().InvokeMember("Height",
                            BindingFlags.SetProperty, null, shape, new object[] { newHeight });
                    }

                    // EndKey with wdStory moves the insertion point past the new picture to the
                    // end of the document before the caption or closing paragraph is added.
                    selection.GetType().InvokeMember("EndKey",
                        BindingFlags.InvokeMethod, null, selection, new object[] { wdStory });

                    if (!string.IsNullOrEmpty(captionText))
                    {
                        // A new paragraph separates the caption from the picture paragraph.
                        selection.GetType().InvokeMember("TypeParagraph",
                            BindingFlags.InvokeMethod, null, selection, null);

                        // InsertCaption needs the label to exist in Word's CaptionLabels, so it is
                        // registered first when absent.
                        EnsureFigureCaptionLabel(app);

                        // Arguments are label, title appended after the label and number, no
                        // AutoText, position below, and ExcludeLabel false. Word numbers the
                        // caption through a SEQ field, the kind GetNextFigureNumber counts.
                        // Example: captionText "Главное окно" gives a caption reading "Рисунок 3 —
                        // Главное окно".
                        selection.GetType().InvokeMember("InsertCaption",
                            BindingFlags.InvokeMethod, null, selection,
                            new object[] { "Рисунок", " — " + captionText, Type.Missing, wdCaptionPositionBelow, false });

                        // Selecting from the start to the end of the current line covers the
                        // caption just inserted, so the settings below replace the caption style's
                        // look: Times New Roman 12, not italic, centered, no indent, line-spacing
                        // rule 0.
                        selection.GetType().InvokeMember("HomeKey",
                            BindingFlags.InvokeMethod, null, selection, new object[] { wdLine });
                        selection.GetType().InvokeMember("EndKey",
                            BindingFlags.InvokeMethod, null, selection, new object[] { wdLine, wdExtend });

                        object captionFont = selection.GetType().InvokeMember("Font",
                            BindingFlags.GetProperty, null, selection, null);
                        captionFont.GetType().InvokeMember("Name",
                            BindingFlags.SetProperty, null, captionFont, new object[] { "Times New Roman" });
                        captionFont.GetType().InvokeMember("Size",
                            BindingFlags.SetProperty, null, captionFont, new object[] { 12f });
                        captionFont.GetType().InvokeMember("Color",
                            BindingFlags.SetProperty, null, captionFont, new object[] { 0 });
                        captionFont.GetType().InvokeMember("Italic",
                            BindingFlags.SetProperty, null, captionFont, new object[] { false });

                        object captionFormat = selection.GetType().InvokeMember("ParagraphFormat",
                            BindingFlags.GetProperty, null, selection, null);
                        captionFormat.GetType().InvokeMember("Alignment",
                            BindingFlags.SetProperty, null, captionFormat, new object[] { wdAlignParagraphCenter });
                        captionFormat.GetType().InvokeMember("FirstLineIndent",
                            BindingFlags.SetProperty, null, captionFormat, new object[] { 0f });
                        captionFormat.GetType().InvokeMember("LineSpacingRule",
                            BindingFlags.SetProperty, null, captionFormat, new object[] { 0 });

                        // Collapses the selection to the line end and opens a new paragraph, so
                        // the next insertion starts after the caption instead of inside it.
                        selection.GetType().InvokeMember("EndKey",
                            BindingFlags.InvokeMethod, null, selection, new object[] { wdLine });
                        selection.GetType().InvokeMember("TypeParagraph",
                            BindingFlags.InvokeMethod, null, selection, null);
                    }
                    else
                    {
                        // Without a caption a paragraph still follows the picture, so the next
                        // insertion starts on a new line.
                        selection.GetType().InvokeMember("TypeParagraph",
                            BindingFlags.InvokeMethod, null, selection, null);
                    }
                }
                finally
                {
                    // Deletion errors are ignored; the file may then remain in the temp folder,
                    // but the call still returns true.
                    try { File.Delete(tempPath); } catch { }
                }

                return true;
            }
            catch (Exception ex)
            {
                Log("ERROR: " + ex.Message + "\n" + ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Lets callers show the number the next inserted figure would get; 1 when no document is
        /// selected or the count throws.
        /// </summary>
        public static int NextFigureNumber()
        {
            try
            {
                if (selectedDocument == null || selectedDocument.DocumentObject == null) return 1;
                return GetNextFigureNumber(selectedDocument.DocumentObject);
            }
            catch { return 1; }
        }

        /// <summary>
        /// Counts every field in the document whose code text contains both "SEQ" and "Рисунок" and
        /// returns that count plus one. Fields that cannot be read are logged and skipped, and a
        /// failure reaching the collection returns 1. Example: 5 fields, two of them figure caption
        /// fields, give 3. All fields are visited, so the time grows with the document's field
        /// total.
        /// </summary>
        private static int GetNextFigureNumber(object doc)
        {
            try
            {
                Log("GetNextFigureNumber: getting fields...");

                object fields = doc.GetType().InvokeMember("Fields",
                    BindingFlags.GetProperty, null, doc, null);
                int count = (int)fields.GetType().InvokeMember("Count",
                    BindingFlags.GetProperty, null, fields, null);

                Log("GetNextFigureNumber: found " + count + " fields");

                int figCount = 0;

                for (int i = 1; i <= count; i++)
                {
                    try
                    {
                        object field = fields.GetType().InvokeMember("Item",
                            BindingFlags.InvokeMethod, null, fields, new object[] { i });
                        object codeObj = field.GetType().InvokeMember("Code",
                            BindingFlags.GetProperty, null, field, null);
                        string code = (string)codeObj.GetType().InvokeMember("Text",
                            BindingFlags.GetProperty, null, codeObj, null);

                        // Plain substring tests on the field code; the result is a count plus one,
                        // so it does not depend on where in the document the fields sit.
                        if (code != null && code.Contains("SEQ") && code.Contains("Рисунок"))
                        {
                            figCount++;
                        }
                    }
                    catch (Exception ex) { Log("GetNextFigureNumber field error: " + ex.Message); }
                }

                return figCount + 1;
            }
            catch { return 1; }
        }

        /// <summary>
        /// Probes CaptionLabels for "Рисунок" and adds the label when that lookup throws. Any other
        /// failure is swallowed, leaving a still-absent label to surface as an error from
        /// InsertCaption.
        /// </summary>
        private static void EnsureFigureCaptionLabel(object app)
        {
            try
            {
                object captionLabels = app.GetType().InvokeMember("CaptionLabels",
                    BindingFlags.GetProperty, null, app, null);
                try
                {
                    captionLabels.GetType().InvokeMember("Item",
                        BindingFlags.InvokeMethod, null, captionLabels, new object[] { "Рисунок" });
                }
                catch
                {
                    captionLabels.GetType().InvokeMember("Add",
                        BindingFlags.InvokeMethod, null, captionLabels, new object[] { "Рисунок" });
                }
            }
            catch { }
        }

        /// <summary>
        /// Searches the selected document backwards for the last paragraph that is not blank, does
        /// not start with "Рисунок" and has at least 20 characters after trimming, and returns its
        /// trimmed text. Every failure returns null, and a paragraph that throws is skipped.
        /// </summary>
        public static string GetLastDescription()
        {
            if (selectedDocument == null || selectedDocument.DocumentObject == null)
                return null;

            try
            {
                object doc = selectedDocument.DocumentObject;
                object content = doc.GetType().InvokeMember("Content",
                    BindingFlags.GetProperty, null, doc, null);
                if (content == null) return null;

                string fullText = null;
                try
                {
                    fullText = (string)content.GetType().InvokeMember("Text",
                        BindingFlags.GetProperty, null, content, null);
                }
                catch { return null; }
                // If the whole text trims to fewer than 20 characters, no paragraph could pass the
                // length test below, so the paragraph walk is skipped.
                if (string.IsNullOrEmpty(fullText) || fullText.Trim().Length < 20)
                    return null;

                object paragraphs = null;
                try
                {
                    paragraphs = doc.GetType().InvokeMember("Paragraphs",
                        BindingFlags.GetProperty, null, doc, null);
                }
                catch { return null; }
                if (paragraphs == null) return null;

                int pCount = 0;
                try
                {
                    pCount = (int)paragraphs.GetType().InvokeMember("Count",
                        BindingFlags.GetProperty, null, paragraphs, null);
                }
                catch { return null; }

                if (pCount == 0) return null;

                // Walking from the end finds the newest text first. Example: a description, a
                // picture paragraph, a "Рисунок 2 — ..." caption and an empty line at the end: the
                // empty line, the caption and the short picture paragraph are passed over and the
                // description is returned.
                for (int i = pCount; i >= 1; i--)
                {
                    try
                    {
                        object para = paragraphs.GetType().InvokeMember("Item",
                            BindingFlags.InvokeMethod, null, paragraphs, new object[] { i });
                        if (para == null) continue;
                        object paraRange = para.GetType().InvokeMember("Range",
                            BindingFlags.GetProperty, null, para, null);
                        if (paraRange == null) continue;

                        string paraText = (string)paraRange.GetType().InvokeMember("Text",
                            BindingFlags.GetProperty, null, paraRange, null);

                        if (string.IsNullOrWhiteSpace(paraText)) continue;
                        paraText = paraText.Trim();
                        // Tested after Trim, so a caption with leading spaces is still recognised
                        // and passed over.
                        if (paraText.StartsWith("Рисунок")) continue;
                        if (paraText.Length < 20) continue;

                        Log("GetLastDescription: found: " + paraText.Substring(0, Math.Min(50, paraText.Length)) + "...");
                        return paraText;
                    }
                    catch { }
                }

                return null;
            }
            catch (Exception ex)
            {
                Log("GetLastDescription error: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Brings the cached Word application forward through its Activate method; does nothing
        /// before a connection exists, and errors are ignored.
        /// </summary>
        public static void ActivateWord()
        {
            try
            {
                if (wordApp != null)
                {
                    wordApp.GetType().InvokeMember("Activate",
                        BindingFlags.InvokeMethod, null, wordApp, null);
                }
            }
            catch { }
        }

        /// <summary>
        /// Reads the built-in document property at index 14 and returns its Value as an int; 0 when
        /// no document is selected or any step throws, including when the value is not a boxed int.
        /// </summary>
        public static int GetPageCount()
        {
            if (selectedDocument == null || selectedDocument.DocumentObject == null)
                return 0;

            try
            {
                object doc = selectedDocument.DocumentObject;
                object builtInProps = doc.GetType().InvokeMember("BuiltInDocumentProperties",
                    BindingFlags.GetProperty, null, doc, null);
                object pagesProp = builtInProps.GetType().InvokeMember("Item",
                    BindingFlags.GetProperty, null, builtInProps, new object[] { 14 });
                return (int)pagesProp.GetType().InvokeMember("Value",
                    BindingFlags.GetProperty, null, pagesProp, null);
            }
            catch { return 0; }
        }

        /// <summary>
        /// Renders the selected document's whole content to the clipboard with CopyAsPicture and
        /// reads it back as an image. This replaces the user's clipboard contents, and the
        /// Clipboard class needs an STA calling thread. The clipboard image is passed to
        /// BitmapHelper.Clone32, then disposed, and the result is returned; null when nothing is
        /// selected, Word is unreachable, no image arrived on the clipboard, or any call throws.
        /// </summary>
        public static Bitmap GetDocumentPreview()
        {
            if (selectedDocument == null || selectedDocument.DocumentObject == null)
                return null;

            if (wordApp == null)
            {
                wordApp = GetRunningWordApp();
                if (wordApp == null) return null;
            }

            try
            {
                object doc = selectedDocument.DocumentObject;

                object content = doc.GetType().InvokeMember("Content",
                    BindingFlags.GetProperty, null, doc, null);

                content.GetType().InvokeMember("CopyAsPicture",
                    BindingFlags.InvokeMethod, null, content, null);

                if (System.Windows.Forms.Clipboard.ContainsImage())
                {
                    System.Drawing.Image img = System.Windows.Forms.Clipboard.GetImage();
                    if (img != null)
                    {
                        Bitmap bmp = BitmapHelper.Clone32(img);
                        img.Dispose();
                        return bmp;
                    }
                }

                return null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Captures Word's main window, found through the application's Hwnd, into a 32-bit ARGB
        /// bitmap sized by GetWindowRect. Returns null for a zero handle, a minimized window, a
        /// failed or empty rectangle, or any exception. PrintWindow draws the window even when it
        /// is covered; only if it fails is the screen area copied, which then includes whatever
        /// overlaps the window.
        /// </summary>
        public static Bitmap GetWordWindowScreenshot()
        {
            if (wordApp == null)
            {
                wordApp = GetRunningWordApp();
                if (wordApp == null) return null;
            }

            try
            {
                // Hwnd arrives as an int and is wrapped into an IntPtr for the Win32 calls.
                int hwndVal = (int)wordApp.GetType().InvokeMember("Hwnd",
                    BindingFlags.GetProperty, null, wordApp, null);

                if (hwndVal == 0) return null;

                IntPtr hwnd = new IntPtr(hwndVal);

                if (IsIconic(hwnd))
                {
                    return null;
                }

                RECT rc;
                if (!GetWindowRect(hwnd, out rc)) return null;

                // Example: a rectangle of (100, 50, 1380, 770) gives a 1280 x 720 bitmap.
                int width = rc.Right - rc.Left;
                int height = rc.Bottom - rc.Top;

                // An empty or inverted rectangle is turned away here because the Bitmap
                // constructor rejects a zero or negative size.
                if (width <= 0 || height <= 0) return null;

                Bitmap bmp = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    // The device context is released right after PrintWindow, because other
                    // drawing on the same Graphics, such as CopyFromScreen, throws while the
                    // handle is held.
                    IntPtr hdc = g.GetHdc();
                    bool printed = PrintWindow(hwnd, hdc, PW_RENDERFULLCONTENT);
                    g.ReleaseHdc(hdc);

                    if (!printed)
                    {
                        g.CopyFromScreen(rc.Left, rc.Top, 0, 0,
                            new System.Drawing.Size(width, height));
                    }
                }
                // The caller owns the returned bitmap and has to dispose it.
                return bmp;
            }
            catch { return null; }
        }

        /// <summary>
        /// Pastes a template file's whole content at the start of the selected document, then
        /// replaces placeholder text across the document. The template is opened read-only in the
        /// same Word instance, copied through the clipboard, and closed and released in a finally
        /// block even when pasting fails. Returns false for no selection, an empty path or a
        /// nonexistent file, no Word connection, or any COM error; replacements run only after the
        /// paste succeeded.
        /// </summary>
        public static bool InsertTitlePage(string templatePath, Dictionary<string, string> replacements)
        {
            if (selectedDocument == null || selectedDocument.DocumentObject == null)
                return false;

            if (string.IsNullOrEmpty(templatePath) || !File.Exists(templatePath))
                return false;

            try
            {
                object targetDoc = selectedDocument.DocumentObject;
                object app = wordApp;
                if (app == null)
                {
                    app = GetRunningWordApp();
                    if (app == null) return false;
                    wordApp = app;
                }

                object docs = app.GetType().InvokeMember("Documents",
                    BindingFlags.GetProperty, null, app, null);
                // Open arguments are the file name, ConfirmConversions false and ReadOnly true.
                object templateDoc = docs.GetType().InvokeMember("Open",
                    BindingFlags.InvokeMethod, null, docs,
                    new object[] { templatePath, false, true });

                try
                {
                    object srcContent = templateDoc.GetType().InvokeMember("Content",
                        BindingFlags.GetProperty, null, templateDoc, null);
                    srcContent.GetType().InvokeMember("Copy",
                        BindingFlags.InvokeMethod, null, srcContent, null);

                    // Selection belongs to the active window, so the target is activated before it
                    // is fetched; HomeKey with wdStory then puts the insertion point at the very
                    // start, placing the title page before existing text.
                    targetDoc.GetType().InvokeMember("Activate",
                        BindingFlags.InvokeMethod, null, targetDoc, null);

                    object selection = app.GetType().InvokeMember("Selection",
                        BindingFlags.GetProperty, null, app, null);
                    selection.GetType().InvokeMember("HomeKey",
                        BindingFlags.InvokeMethod, null, selection, new object[] { wdStory });

                    // PasteAndFormat with wdFormatOriginalFormatting keeps the template's
                    // formatting instead of adopting the target document's styles.
                    selection.GetType().InvokeMember("PasteAndFormat",
                        BindingFlags.InvokeMethod, null, selection,
                        new object[] { wdFormatOriginalFormatting });
                }
                finally
                {
                    // Closing with argument 0 and releasing inside finally keeps the template from
                    // staying open in Word when the copy or paste throws.
                    templateDoc.GetType().InvokeMember("Close",
                        BindingFlags.InvokeMethod, null, templateDoc,
                        new object[] { 0 });
                    Marshal.ReleaseComObject(templateDoc);
                }

                // Each key is searched and replaced throughout the document, in the dictionary's
                // enumeration order; a null dictionary skips this step. Example: the pair
                // "{TITLE}" and "Report" turns every "{TITLE}" in the pasted page and the rest of
                // the document into "Report".
                if (replacements != null)
                {
                    object content = targetDoc.GetType().InvokeMember("Content",
                        BindingFlags.GetProperty, null, targetDoc, null);
                    object find = content.GetType().InvokeMember("Find",
                        BindingFlags.GetProperty, null, content, null);

                    foreach (var kvp in replacements)
                    {
                        // Formatting criteria are cleared on both the search and the replacement,
                        // so only text is matched and the replacement carries no formatting left
                        // from an earlier search.
                        find.GetType().InvokeMember("ClearFormatting",
                            BindingFlags.InvokeMethod, null, find, null);

                        object replacement = find.GetType().InvokeMember("Replacement",
                            BindingFlags.GetProperty, null, find, null);
                        replacement.GetType().InvokeMember("ClearFormatting",
                            BindingFlags.InvokeMethod, null, replacement, null);

                        find.GetType().InvokeMember("Text",
                            BindingFlags.SetProperty, null, find, new object[] { kvp.Key });
                        replacement.GetType().InvokeMember("Text",
                            BindingFlags.SetProperty, null, replacement, new object[] { kvp.Value });

                        // Positional Execute arguments: the search text comes from Find.Text,
                        // case, whole-word, wildcard, sounds-like, all-word-forms and format
                        // matching are off, the direction is forward, and the replacement text
                        // comes from Replacement.Text.
                        find.GetType().InvokeMember("Execute",
                            BindingFlags.InvokeMethod, null, find,
                            new object[] { Type.Missing, false, false, false, false, false, true, 1, false, Type.Missing, 2 });

                        // Executing a find can redefine the range it belongs to as the match, so
                        // Content and its Find are fetched again to restore the whole-document
                        // scope for the next key.
                        content = targetDoc.GetType().InvokeMember("Content",
                            BindingFlags.GetProperty, null, targetDoc, null);
                        find = content.GetType().InvokeMember("Find",
                            BindingFlags.GetProperty, null, content, null);
                    }
                }

                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Adds page numbers to footer 1 of the first section, gives that section a separate
        /// first-page header and footer, restarts numbering at 1, and formats the footer text as
        /// Times New Roman 14, centered. Only section 1 is touched. Returns false when nothing is
        /// selected, Word is unreachable or any COM call throws; steps completed before the failure
        /// stay applied.
        /// </summary>
        public static bool AddPageNumbering()
        {
            if (selectedDocument == null || selectedDocument.DocumentObject == null)
                return false;

            try
            {
                object doc = selectedDocument.DocumentObject;
                object app = wordApp;
                if (app == null)
                {
                    app = GetRunningWordApp();
                    if (app == null) return false;
                    wordApp = app;
                }

                object activeWindow = doc.GetType().InvokeMember("ActiveWindow",
                    BindingFlags.GetProperty, null, doc, null);
                object activePane = activeWindow.GetType().InvokeMember("ActivePane",
                    BindingFlags.GetProperty, null, activeWindow, null);
                object view = activePane.GetType().InvokeMember("View",
                    BindingFlags.GetProperty, null, activePane, null);
                view.GetType().InvokeMember("Type",
                    BindingFlags.SetProperty, null, view, new object[] { 3 });

                object sections = doc.GetType().InvokeMember("Sections",
                    BindingFlags.GetProperty, null, doc, null);
                object section = sections.GetType().InvokeMember("Item",
                    BindingFlags.InvokeMethod, null, sections, new object[] { 1 });

                object footers = section.GetType().InvokeMember("Footers",
                    BindingFlags.GetProperty, null, section, null);
                object footer = footers.GetType().InvokeMember("Item",
                    BindingFlags.InvokeMethod, null, footers, new object[] { 1 });

                object pageSetup = section.GetType().InvokeMember("PageSetup",
                    BindingFlags.GetProperty, null, section, null);
                // DifferentFirstPageHeaderFooter gives the section's first page its own header and
                // footer, separate from the one edited below.
                pageSetup.GetType().InvokeMember("DifferentFirstPageHeaderFooter",
                    BindingFlags.SetProperty, null, pageSetup, new object[] { true });

                object footerRange = footer.GetType().InvokeMember("Range",
                    BindingFlags.GetProperty, null, footer, null);

                // Existing footer content is cleared first so old text does not remain beside the
                // new page number; the range is then fetched again to work on the emptied footer.
                footerRange.GetType().InvokeMember("Delete",
                    BindingFlags.InvokeMethod, null, footerRange, null);

                footerRange = footer.GetType().InvokeMember("Range",
                    BindingFlags.GetProperty, null, footer, null);

                object pageNumbers = footer.GetType().InvokeMember("PageNumbers",
                    BindingFlags.GetProperty, null, footer, null);
                // The second argument is FirstPage; false keeps the number off the first page.
                pageNumbers.GetType().InvokeMember("Add",
                    BindingFlags.InvokeMethod, null, pageNumbers,
                    new object[] { 1, false });

                // Numbering in this section is set to start at 1.
                pageNumbers.GetType().InvokeMember("StartingNumber",
                    BindingFlags.SetProperty, null, pageNumbers, new object[] { 1 });

                // Fetched once more after Add so the font and alignment apply to the footer
                // content as it now stands.
                footerRange = footer.GetType().InvokeMember("Range",
                    BindingFlags.GetProperty, null, footer, null);
                object font = footerRange.GetType().InvokeMember("Font",
                    BindingFlags.GetProperty, null, footerRange, null);
                font.GetType().InvokeMember("Name",
                    BindingFlags.SetProperty, null, font, new object[] { "Times New Roman" });
                font.GetType().InvokeMember("Size",
                    BindingFlags.SetProperty, null, font, new object[] { 14f });
                font.GetType().InvokeMember("Color",
                    BindingFlags.SetProperty, null, font, new object[] { 0 });

                object paraFormat = footerRange.GetType().InvokeMember("ParagraphFormat",
                    BindingFlags.GetProperty, null, footerRange, null);
                paraFormat.GetType().InvokeMember("Alignment",
                    BindingFlags.SetProperty, null, paraFormat, new object[] { wdAlignParagraphCenter });

                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Connects afresh on each call without caching the connection in wordApp, and reports
        /// whether Word has at least one document open; no Word or any COM error gives false. The
        /// connection attempt updates LastConnectError.
        /// </summary>
        public static bool HasOpenDocuments()
        {
            try
            {
                object app = GetRunningWordApp();
                if (app == null) return false;

                object docs = app.GetType().InvokeMember("Documents",
                    BindingFlags.GetProperty, null, app, null);
                int count = (int)docs.GetType().InvokeMember("Count",
                    BindingFlags.GetProperty, null, docs, null);
                return count > 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Scans the given document's paragraphs from first to last, skipping those whose end lies
        /// on page 1, and collects two kinds of DocumentTextItem: captions matching "Рисунок
        /// &lt;number&gt; &lt;dash&gt;", whose text after the dash is offered for rephrasing, and
        /// description paragraphs recognised by length and formatting. A paragraph that throws is
        /// logged and skipped; a failure reading the collection returns what was gathered so far.
        /// </summary>
        public static List<DocumentTextItem> ExtractDescriptionsAndCaptions(object doc)
        {
            List<DocumentTextItem> items = new List<DocumentTextItem>();
            Log("=== ExtractDescriptionsAndCaptions start ===");

            try
            {
                object paragraphs = doc.GetType().InvokeMember("Paragraphs",
                    BindingFlags.GetProperty, null, doc, null);
                int pCount = (int)paragraphs.GetType().InvokeMember("Count",
                    BindingFlags.GetProperty, null, paragraphs, null);

                Log("Total paragraphs: " + pCount);

                // Matches the label, a number and a hyphen, em dash or en dash with any
                // surrounding whitespace, anywhere in the paragraph. Example: "Рисунок 3 — Главное
                // окно" gives the prefix "Рисунок 3 — " and the text "Главное окно".
                System.Text.RegularExpressions.Regex captionRegex = new System.Text.RegularExpressions.Regex(
                    @"Рисунок\s+\d+\s*[\-—–]\s*");

                // The 1-based index i is stored as ParagraphIndex and passed back to
                // Paragraphs.Item in ApplyReplacements.
                for (int i = 1; i <= pCount; i++)
                {
                    try
                    {
                        object para = paragraphs.GetType().InvokeMember("Item",
                            BindingFlags.InvokeMethod, null, paragraphs, new object[] { i });
                        object paraRange = para.GetType().InvokeMember("Range",
                            BindingFlags.GetProperty, null, para, null);

                        try
                        {
                            // Information with wdActiveEndPageNumber gives the page holding the
                            // paragraph's end; page 1 paragraphs are skipped, and if the page
                            // cannot be read the paragraph is processed anyway.
                            object pageObj = paraRange.GetType().InvokeMember("Information",
                                BindingFlags.GetProperty, null, paraRange, new object[] { wdActiveEndPageNumber });
                            int pageNum = Convert.ToInt32(pageObj);
                            if (pageNum <= 1)
                            {
                                continue;
                            }
                        }
                        catch (Exception ex)
                        {
                            Log("Page number check failed for para " + i + ": " + ex.Message + " — processing anyway");
                        }

                        string paraText = (string)paraRange.GetType().InvokeMember("Text",
                            BindingFlags.GetProperty, null, paraRange, null);
                        if (string.IsNullOrWhiteSpace(paraText)) continue;
                        // Only CR, LF and character 7, Word's paragraph and table-cell marks, are
                        // trimmed, not spaces; this text is stored as OriginalText.
                        paraText = paraText.Trim(new char[] { '\r', '\n', '\x07' });
                        if (paraText.Length < 5) continue;

                        System.Text.RegularExpressions.Match m = captionRegex.Match(paraText);
                        if (m.Success)
                        {
                            // The prefix runs from the paragraph start through the dash, so any
                            // text before the match stays in it. A match whose remaining text has
                            // 2 characters or fewer yields no item but still bypasses the
                            // description checks.
                            string prefix = paraText.Substring(0, m.Index + m.Length);
                            string rest = paraText.Substring(m.Index + m.Length).Trim();
                            if (rest.Length > 2)
                            {
                                DocumentTextItem item = new DocumentTextItem
                                {
                                    ParagraphIndex = i,
                                    OriginalText = paraText,
                                    TextToRephrase = rest,
                                    IsCaption = true,
                                    CaptionPrefix = prefix
                                };
                                items.Add(item);
                                Log("Found caption [" + i + "]: " + paraText.Substring(0, Math.Min(80, paraText.Length)));
                            }
                            continue;
                        }

                        // A description needs at least 20 characters and no "Рисунок" anywhere,
                        // which also keeps caption-like lines the pattern missed out of the list.
                        if (paraText.Length < 20) continue;
                        if (paraText.Contains("Рисунок")) continue;

                        // These defaults stay in place if a formatting read throws before they are
                        // assigned: empty font, size 0, alignment -1. With all three defaults only
                        // the no-format-info rule below can accept the paragraph.
                        string paraFont = "";
                        float paraFontSize = 0;
                        int paraAlign = -1;

                        try
                        {
                            object fontObj = paraRange.GetType().InvokeMember("Font",
                                BindingFlags.GetProperty, null, paraRange, null);
                            object fontNameObj = fontObj.GetType().InvokeMember("Name",
                                BindingFlags.GetProperty, null, fontObj, null);
                            object fontSizeObj = fontObj.GetType().InvokeMember("Size",
                                BindingFlags.GetProperty, null, fontObj, null);
                            object formatObj = para.GetType().InvokeMember("Format",
                                BindingFlags.GetProperty, null, para, null);
                            object alignmentVal = formatObj.GetType().InvokeMember("Alignment",
                                BindingFlags.GetProperty, null, formatObj, null);

                            paraFont = fontNameObj != null ? fontNameObj.ToString() : "";
                            paraFontSize = Convert.ToSingle(fontSizeObj);
                            paraAlign = Convert.ToInt32(alignmentVal);
                        }
                        catch (Exception ex)
                        {
                            Log("Format check failed for para " + i + ": " + ex.Message);
                        }

                        Log("Para [" + i + "] font='" + paraFont + "' size=" + paraFontSize +
                            " align=" + paraAlign + " len=" + paraText.Length +
                            " text='" + paraText.Substring(0, Math.Min(50, paraText.Length)) + "'");

                        bool isDescription = false;
                        if (paraText.Length >= 20)
                        {
                            // Three acceptance rules are tried in order: a Times font at 12 to 15
                            // points, justified or left-aligned; a size above 100, which the log
                            // calls mixed formatting, not centered and at least 40 characters
                            // long; or no font name at all with at least 40 characters. Example: a
                            // 60-character, 14-point Times New Roman justified paragraph passes
                            // the first rule, while a centered 12-point Times paragraph fails all
                            // three.
                            if (paraFont.Contains("Times") && paraFontSize >= 12 && paraFontSize <= 15 &&
                                (paraAlign == wdAlignParagraphJustify || paraAlign == wdAlignParagraphLeft))
                            {
                                isDescription = true;
                            }
                            else if (paraFontSize > 100 && paraAlign != wdAlignParagraphCenter && paraText.Length >= 40)
                            {
                                isDescription = true;
                                Log("Para [" + i + "] accepted via fallback (mixed formatting)");
                            }
                            else if (paraFont == "" && paraText.Length >= 40)
                            {
                                isDescription = true;
                                Log("Para [" + i + "] accepted via fallback (no format info)");
                            }
                        }

                        if (isDescription)
                        {
                            DocumentTextItem item = new DocumentTextItem
                            {
                                ParagraphIndex = i,
                                OriginalText = paraText,
                                TextToRephrase = paraText,
                                IsCaption = false,
                                CaptionPrefix = null
                            };
                            items.Add(item);
                            Log("Found description [" + i + "]: " + paraText.Substring(0, Math.Min(60, paraText.Length)));
                        }
                    }
                    catch (Exception ex)
                    {
                        Log("Error processing paragraph " + i + ": " + ex.Message);
                    }
                }

                Log("Total items found: " + items.Count);
            }
            catch (Exception ex)
            {
                Log("ExtractDescriptionsAndCaptions error: " + ex.Message);
            }

            return items;
        }

        /// <summary>
        /// Writes NewText back for each item marked Accepted with a non-empty NewText and returns
        /// how many were written. Items go from the highest paragraph index down, so editing a
        /// later paragraph cannot shift the index of an earlier one still to be handled. Each
        /// item's failure is logged and skipped, but a failure fetching the Paragraphs collection
        /// is not caught here and reaches the caller.
        /// </summary>
        public static int ApplyReplacements(object doc, List<DocumentTextItem> items)
        {
            Log("=== ApplyReplacements start ===");
            int replaced = 0;

            // Sorting a copy leaves the caller's list in its own order.
            List<DocumentTextItem> sorted = new List<DocumentTextItem>(items);
            sorted.Sort(delegate(DocumentTextItem a, DocumentTextItem b)
            {
                return b.ParagraphIndex.CompareTo(a.ParagraphIndex);
            });

            object paragraphs = doc.GetType().InvokeMember("Paragraphs",
                BindingFlags.GetProperty, null, doc, null);

            foreach (DocumentTextItem item in sorted)
            {
                if (!item.Accepted || string.IsNullOrEmpty(item.NewText)) continue;

                try
                {
                    object para = paragraphs.GetType().InvokeMember("Item",
                        BindingFlags.InvokeMethod, null, paragraphs, new object[] { item.ParagraphIndex });
                    object paraRange = para.GetType().InvokeMember("Range",
                        BindingFlags.GetProperty, null, para, null);

                    if (item.IsCaption)
                    {
                        string origText = (string)paraRange.GetType().InvokeMember("Text",
                            BindingFlags.GetProperty, null, paraRange, null);

                        int dashPos = -1;
                        string[] dashes = new string[] { " — ", " – ", " - " };
                        string dashUsed = null;
                        // The dash nearest the start wins, so a dash inside the title itself is
                        // left alone.
                        foreach (string d in dashes)
                        {
                            int pos = origText.IndexOf(d);
                            if (pos >= 0 && (dashPos < 0 || pos < dashPos)) { dashPos = pos; dashUsed = d; }
                        }

                        // The replaced span starts right after the dash and ends one character
                        // before the paragraph end, keeping label, number, dash and paragraph
                        // mark. Example: a paragraph starting at 100 with text "Рисунок 3 —
                        // Окно\r" has the dash at 9, so the span starts at 100 + 9 + 3 = 112 and
                        // stops before the mark.
                        if (dashPos >= 0 && dashUsed != null)
                        {
                            int descStart = dashPos + dashUsed.Length;
                            int paraStart = (int)paraRange.GetType().InvokeMember("Start",
                                BindingFlags.GetProperty, null, paraRange, null);
                            int paraEnd = (int)paraRange.GetType().InvokeMember("End",
                                BindingFlags.GetProperty, null, paraRange, null);

                            object descRange = doc.GetType().InvokeMember("Range",
                                BindingFlags.InvokeMethod, null, doc,
                                new object[] { paraStart + descStart, paraEnd - 1 });
                            descRange.GetType().InvokeMember("Text",
                                BindingFlags.SetProperty, null, descRange, new object[] { item.NewText });
                            replaced++;
                            Log("Replaced caption [" + item.ParagraphIndex + "]: " + item.NewText.Substring(0, Math.Min(40, item.NewText.Length)));
                        }
                        else
                        {
                            // A caption with no spaced dash is logged and not counted as replaced.
                            Log("Could not find dash separator in caption at paragraph " + item.ParagraphIndex);
                        }
                    }
                    else
                    {
                        // The whole paragraph except its final mark is replaced, so the paragraph
                        // itself and its index survive the edit.
                        int start = (int)paraRange.GetType().InvokeMember("Start",
                            BindingFlags.GetProperty, null, paraRange, null);
                        int end = (int)paraRange.GetType().InvokeMember("End",
                            BindingFlags.GetProperty, null, paraRange, null);

                        object newRange = doc.GetType().InvokeMember("Range",
                            BindingFlags.InvokeMethod, null, doc,
                            new object[] { start, end - 1 });
                        newRange.GetType().InvokeMember("Text",
                            BindingFlags.SetProperty, null, newRange, new object[] { item.NewText });

                        // Looked up again by index after the text change so the font and paragraph
                        // settings cover the new text; they match the layout
                        // InsertImageWithCaption gives descriptions.
                        para = paragraphs.GetType().InvokeMember("Item",
                            BindingFlags.InvokeMethod, null, paragraphs, new object[] { item.ParagraphIndex });
                        paraRange = para.GetType().InvokeMember("Range",
                            BindingFlags.GetProperty, null, para, null);
                        object font = paraRange.GetType().InvokeMember("Font",
                            BindingFlags.GetProperty, null, paraRange, null);
                        font.GetType().InvokeMember("Name",
                            BindingFlags.SetProperty, null, font, new object[] { "Times New Roman" });
                        font.GetType().InvokeMember("Size",
                            BindingFlags.SetProperty, null, font, new object[] { 14f });
                        font.GetType().InvokeMember("Color",
                            BindingFlags.SetProperty, null, font, new object[] { 0 });

                        object fmt = para.GetType().InvokeMember("Format",
                            BindingFlags.GetProperty, null, para, null);

                        fmt.GetType().InvokeMember("Alignment",
                            BindingFlags.SetProperty, null, fmt, new object[] { wdAlignParagraphJustify });
                        fmt.GetType().InvokeMember("LineSpacingRule",
                            BindingFlags.SetProperty, null, fmt, new object[] { wdLineSpaceMultiple });
                        fmt.GetType().InvokeMember("LineSpacing",
                            BindingFlags.SetProperty, null, fmt, new object[] { 18f });
                        fmt.GetType().InvokeMember("FirstLineIndent",
                            BindingFlags.SetProperty, null, fmt, new object[] { 35.4f });

                        replaced++;
                        Log("Replaced description [" + item.ParagraphIndex + "]: " + item.NewText.Substring(0, Math.Min(40, item.NewText.Length)));
                    }
                }
                catch (Exception ex)
                {
                    Log("Error replacing paragraph " + item.ParagraphIndex + ": " + ex.Message);
                }
            }

            Log("Total replaced: " + replaced);
            return replaced;
        }

        /// <summary>
        /// Releases the selected document's COM object and the Word connection and clears both
        /// fields, so later calls reconnect. Word and its documents stay open; only this program's
        /// references are dropped. If the first release throws, the catch skips the second, leaving
        /// wordApp as it was.
        /// </summary>
        public static void Cleanup()
        {
            try
            {
                if (selectedDocument != null && selectedDocument.DocumentObject != null)
                {
                    Marshal.ReleaseComObject(selectedDocument.DocumentObject);
                    selectedDocument = null;
                }
                if (wordApp != null)
                {
                    Marshal.ReleaseComObject(wordApp);
                    wordApp = null;
                }
            }
            catch { }
        }
    }
}
