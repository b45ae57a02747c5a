/*
 * Produces a preview bitmap of a .docx file. RenderDocx first asks ExtractThumbnail for a
 * thumbnail image stored in the package. If none decodes, ParseDocx reads word/document.xml and
 * the images its relationships point to, and ParseDocumentXml turns each paragraph with text or a
 * picture into a DocElement. RenderElements then lays those elements out top to bottom on a
 * fixed-width white page capped at a maximum height. Each stage swallows its exceptions and
 * reports failure as null or an empty list, and RenderDocx disposes the decoded element images
 * once drawing is done.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Xml;
using System.IO.Packaging;

namespace WindowCapture.Integration
{
    public class DocxRenderer
    {
        private static readonly Font NormalFont = new Font("Times New Roman", 9f);
        private static readonly Font BoldFont = new Font("Times New Roman", 9f, FontStyle.Bold);
        private static readonly Font ItalicFont = new Font("Times New Roman", 9f, FontStyle.Italic);
        private static readonly Font CaptionFont = new Font("Times New Roman", 8f);
        private static readonly Color TextColor = Color.Black;
        private static readonly Color PageColor = Color.White;
        /// <summary>
        /// Content is drawn in a 260-pixel column, which equals PageWidth minus PageMargin on both
        /// sides (280 - 2 × 10); the 260 below is written as a literal, so it must be kept in step
        /// with these constants by hand.
        /// </summary>
        private const int PageWidth = 280;
        private const int PageMargin = 10;
        private const int LineHeight = 14;
        private const int ParagraphSpacing = 8;

        /// <summary>
        /// Returns a standalone copy of the first thumbnail part that decodes, trying the EMF, WMF,
        /// JPEG and PNG paths in that order. It returns null for an empty or missing path, a file
        /// that is not a package, or when no candidate decodes. The package is opened read-only
        /// while allowing others to write, so a file still open elsewhere can be read.
        /// </summary>
        public static Bitmap ExtractThumbnail(string filePath)
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) return null;

            try
            {
                using (Package pkg = Package.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    string[] candidates = new string[] {
                        "/docProps/thumbnail.emf",
                        "/docProps/thumbnail.wmf",
                        "/docProps/thumbnail.jpeg",
                        "/docProps/thumbnail.png"
                    };
                    foreach (string candidate in candidates)
                    {
                        Uri uri = new Uri(candidate, UriKind.Relative);
                        if (pkg.PartExists(uri))
                        {
                            PackagePart part = pkg.GetPart(uri);
                            using (Stream s = part.GetStream())
                            {
                                using (MemoryStream ms = new MemoryStream())
                                {
                                    // The part is copied into a memory buffer first, so decoding
                                    // works from a seekable stream that stays alive as long as the
                                    // image built from it.
                                    byte[] buffer = new byte[4096];
                                    int len;
                                    while ((len = s.Read(buffer, 0, buffer.Length)) > 0) ms.Write(buffer, 0, len);
                                    ms.Position = 0;
                                    try
                                    {
                                        using (Image img = Image.FromStream(ms)) {
                                            // The image, vector formats included, is redrawn at
                                            // its own size onto an opaque white 32-bit ARGB
                                            // bitmap, so transparent areas come out white and the
                                            // returned bitmap no longer depends on ms or img,
                                            // which are disposed on return.
                                            Bitmap bmp = new Bitmap(img.Width, img.Height, PixelFormat.Format32bppArgb);
                                            using (Graphics g = Graphics.FromImage(bmp)) {
                                                g.Clear(Color.White);
                                                g.DrawImage(img, 0, 0, img.Width, img.Height);
                                            }
                                            return bmp;
                                        }
                                    } catch {
                                        // If redrawing fails, decoding the same bytes directly as
                                        // a Bitmap is tried before moving to the next candidate;
                                        // it is copied so it does not need the stream.
                                        ms.Position = 0;
                                        try { using (Bitmap b = new Bitmap(ms)) return new Bitmap(b); } catch { }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch { }
            // Reached when no candidate part exists or every one failed to decode; an exception
            // while opening the package also ends here.
            return null;
        }

        /// <summary>
        /// maxHeight only caps the fallback rendering; an embedded thumbnail is returned at its own
        /// size. Returns null for a missing file, a document with no drawable paragraphs, or any
        /// exception, including a non-positive maxHeight that makes the bitmap constructor throw.
        /// </summary>
        public static Bitmap RenderDocx(string filePath, int maxHeight = 400)
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) return null;

            try
            {
                Bitmap thumb = ExtractThumbnail(filePath);
                if (thumb != null) return thumb;

                List<DocElement> elements = ParseDocx(filePath);
                if (elements == null || elements.Count == 0) return null;

                // The finally disposes the element images after RenderElements has drawn them into
                // its own bitmap, and also when it throws, so their GDI+ resources are released
                // promptly.
                try { return RenderElements(elements, maxHeight); }
                finally { foreach (DocElement e in elements) if (e.Image != null) e.Image.Dispose(); }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns an empty list when the package has no word/document.xml or anything fails before
        /// ParseDocumentXml runs, which RenderDocx turns into null.
        /// </summary>
        private static List<DocElement> ParseDocx(string filePath)
        {
            var elements = new List<DocElement>();
            try
            {
                using (Package pkg = Package.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    Uri docUri = new Uri("/word/document.xml", UriKind.Relative);
                    if (!pkg.PartExists(docUri)) return elements;

                    PackagePart docPart = pkg.GetPart(docUri);
                    string xml;
                    using (Stream stream = docPart.GetStream())
                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        xml = reader.ReadToEnd();
                    }

                    // Maps a relationship Id, the value that r:embed attributes in the document
                    // use, to the raw bytes of the image part it targets.
                    Dictionary<string, byte[]> imageMap = new Dictionary<string, byte[]>();
                    Uri relUri = new Uri("/word/_rels/document.xml.rels", UriKind.Relative);
                    if (pkg.PartExists(relUri))
                    {
                        PackagePart relPart = pkg.GetPart(relUri);
                        var rels = ParseRelationships(relPart);
                        foreach (var kv in rels)
                        {
                            // The extension check is case-sensitive and covers only these four, so
                            // an image with any other ending is not loaded and its paragraph keeps
                            // HasImage without a bitmap.
                            if (kv.Value.EndsWith(".png") || kv.Value.EndsWith(".jpg") || kv.Value.EndsWith(".jpeg") || kv.Value.EndsWith(".gif"))
                            {
                                // Targets are resolved under the word folder: "media/image1.png"
                                // becomes "/word/media/image1.png", and a leading slash is dropped
                                // first, so "/media/image1.png" maps to the same part.
                                string target = "/word/" + kv.Value.TrimStart('/');
                                Uri imgUri = new Uri(target, UriKind.Relative);
                                if (pkg.PartExists(imgUri))
                                {
                                    PackagePart imgPart = pkg.GetPart(imgUri);
                                    using (Stream s = imgPart.GetStream())
                                    using (MemoryStream ms = new MemoryStream())
                                    {
                                        byte[] buffer = new byte[4096];
                                        int len;
                                        while ((len = s.Read(buffer, 0, buffer.Length)) > 0) ms.Write(buffer, 0, len);
                                        // Bytes are kept rather than bitmaps, so each paragraph
                                        // decodes its own copy of an image.
                                        imageMap[kv.Key] = ms.ToArray();
                                    }
                                }
                            }
                        }
                    }

                    ParseDocumentXml(xml, elements, imageMap);
                }
            }
            catch { }
            return elements;
        }

        /// <summary>
        /// Returns Id → Target for each Relationship element that has both attributes; a repeated
        /// Id keeps the last Target, and a part that fails to load yields an empty map.
        /// </summary>
        private static Dictionary<string, string> ParseRelationships(PackagePart relsPart)
        {
            var map = new Dictionary<string, string>();
            try
            {
                using (Stream stream = relsPart.GetStream())
                using (StreamReader reader = new StreamReader(stream))
                {
                    XmlDocument doc = new XmlDocument();
                    // With no resolver set, LoadXml does not fetch external DTDs or entities
                    // referenced by the part.
                    doc.XmlResolver = null;
                    doc.LoadXml(reader.ReadToEnd());
                    // Matched by local tag name only; the element's namespace is not checked.
                    XmlNodeList nodes = doc.GetElementsByTagName("Relationship");
                    foreach (XmlNode node in nodes)
                    {
                        XmlAttribute idAttr = node.Attributes["Id"];
                        XmlAttribute targetAttr = node.Attributes["Target"];
                        // External targets are addresses, not parts of the package.
                        if (idAttr != null && targetAttr != null && node.Attributes["TargetMode"]?.Value != "External")
                        {
                            map[idAttr.Value] = targetAttr.Value;
                        }
                    }
                }
            }
            catch { }
            return map;
        }

        /// <summary>
        /// Appends one DocElement per paragraph in document order, with formatting summarised for
        /// the whole paragraph rather than per run. An exception stops the walk but keeps the
        /// elements already added.
        /// </summary>
        private static void ParseDocumentXml(string xml, List<DocElement> elements, Dictionary<string, byte[]> imageMap)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(xml);
                XmlNamespaceManager nsm = new XmlNamespaceManager(doc.NameTable);
                nsm.AddNamespace("w", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                nsm.AddNamespace("a", "http://schemas.openxmlformats.org/drawingml/2006/main");
                nsm.AddNamespace("pic", "http://schemas.openxmlformats.org/drawingml/2006/picture");
                nsm.AddNamespace("r", "http://schemas.openxmlformats.org/officeDocument/2006/relationships");

                // //w:p finds paragraphs at any depth, so paragraphs inside tables and other
                // containers are included in document order.
                XmlNodeList paragraphs = doc.SelectNodes("//w:p", nsm);
                if (paragraphs == null) return;

                foreach (XmlNode para in paragraphs)
                {
                    DocElement elem = new DocElement { Type = ElementType.Paragraph };
                    StringBuilder textBuilder = new StringBuilder();
                    bool isBold = false, isItalic = false, isCentered = false, hasImage = false;
                    string imageRef = null;

                    // Check alignment
                    XmlNode jc = para.SelectSingleNode(".//w:jc/@w:val", nsm);
                    // Only an explicit center value counts; every other alignment is drawn from
                    // the left margin.
                    if (jc != null && jc.Value == "center") isCentered = true;

                    // Check for images
                    XmlNode blip = para.SelectSingleNode(".//a:blip/@r:embed", nsm);
                    // Only the first picture in the paragraph is used; its Id is looked up in
                    // imageMap further down.
                    if (blip != null)
                    {
                        hasImage = true;
                        imageRef = blip.Value;
                    }

                    // Extract text runs
                    XmlNodeList runs = para.SelectNodes(".//w:r", nsm);
                    if (runs != null)
                    {
                        foreach (XmlNode run in runs)
                        {
                            XmlNode boldNode = run.SelectSingleNode(".//w:b", nsm);
                            XmlNode italicNode = run.SelectSingleNode(".//w:i", nsm);
                            // A w:b or w:i in any run marks the whole paragraph. Only the
                            // element's presence is checked, not its w:val, and bold wins over
                            // italic when the font is chosen later.
                            if (boldNode != null) isBold = true;
                            if (italicNode != null) isItalic = true;

                            XmlNodeList textNodes = run.SelectNodes(".//w:t", nsm);
                            if (textNodes != null)
                            {
                                foreach (XmlNode textNode in textNodes)
                                {
                                    // The text of all runs is joined with nothing in between, and
                                    // tabs and breaks, which are not w:t, add no spacing.
                                    textBuilder.Append(textNode.InnerText);
                                }
                            }
                        }
                    }

                    elem.Text = textBuilder.ToString();
                    elem.IsBold = isBold;
                    elem.IsItalic = isItalic;
                    elem.IsCentered = isCentered;
                    elem.HasImage = hasImage;

                    // HasImage stays true when the Id is unknown or decoding fails, which keeps an
                    // image-only paragraph in the list with a null Image; rendering then draws
                    // nothing for it.
                    if (hasImage && imageRef != null && imageMap.ContainsKey(imageRef))
                    {
                        try
                        {
                            using (MemoryStream ms = new MemoryStream(imageMap[imageRef]))
                            using (Bitmap decoded = new Bitmap(ms))
                            {
                                // A copy, since a bitmap still reads from the stream it came from.
                                elem.Image = new Bitmap(decoded);
                            }
                        }
                        catch { }
                    }

                    // Paragraphs that are blank and have no picture are dropped, so empty lines
                    // add no vertical space.
                    if (!string.IsNullOrWhiteSpace(elem.Text) || elem.HasImage)
                    {
                        elements.Add(elem);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Works in two passes: the first measures every element to estimate the page height, and
        /// the second draws into a bitmap of that height capped at maxHeight. Example: a 520×300
        /// image followed by text measuring 28 px gives 20 + (150 + 8) + (28 + 8) = 214, so with
        /// maxHeight 400 the page is 214 px tall and gets no fade.
        /// </summary>
        private static Bitmap RenderElements(List<DocElement> elements, int maxHeight)
        {
            // Calculate total height needed
            int estimatedHeight = 20;
            // A 1×1 bitmap supplies a Graphics for measuring text before the real page size is
            // known.
            using (Bitmap dummy = new Bitmap(1, 1))
            using (Graphics measure = Graphics.FromImage(dummy))
            {
                foreach (var elem in elements)
                {
                    if (elem.HasImage && elem.Image != null)
                    {
                        // Wider images are scaled down to 260 px with the aspect ratio kept, and
                        // narrower ones keep their size: 520×300 gives imgW 260 and imgH 300 / 520
                        // × 260 = 150.
                        int imgW = Math.Min(elem.Image.Width, 260);
                        int imgH = (int)((float)elem.Image.Height / elem.Image.Width * imgW);
                        estimatedHeight += imgH + 8;
                    }
                    if (!string.IsNullOrWhiteSpace(elem.Text))
                    {
                        // The estimate ignores the caption font used when drawing and adds 8 after
                        // images where drawing adds 4, so it can come out slightly larger than the
                        // drawn content.
                        Font f = elem.IsBold ? BoldFont : (elem.IsItalic ? ItalicFont : NormalFont);
                        // Rough word-wrap estimate
                        SizeF size = measure.MeasureString(elem.Text, f, 260);
                        estimatedHeight += (int)size.Height + ParagraphSpacing;
                    }
                }
            }

            // Create final bitmap
            int finalHeight = Math.Min(estimatedHeight, maxHeight);
            Bitmap result = new Bitmap(PageWidth, finalHeight);
            using (Graphics g = Graphics.FromImage(result))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                g.Clear(PageColor);

                // Page border
                using (Pen borderPen = new Pen(Color.FromArgb(200, 200, 200)))
                    g.DrawRectangle(borderPen, 0, 0, PageWidth - 1, finalHeight - 1);

                int y = PageMargin;
                foreach (var elem in elements)
                {
                    // Drawing stops once the cursor is within PageMargin of the bottom edge, and
                    // the remaining elements are skipped.
                    if (y >= finalHeight - PageMargin) break;

                    // Draw image
                    if (elem.HasImage && elem.Image != null)
                    {
                        int imgW = Math.Min(elem.Image.Width, 260);
                        int imgH = (int)((float)elem.Image.Height / elem.Image.Width * imgW);
                        // A centered image is placed in the middle of the full page width: a
                        // 200-px image gets x = (280 - 200) / 2 = 40.
                        int x = elem.IsCentered ? (PageWidth - imgW) / 2 : PageMargin;
                        // An image that would cross the bottom edge is skipped rather than
                        // clipped, but y still advances past its height.
                        if (y + imgH <= finalHeight)
                        {
                            g.DrawImage(elem.Image, x, y, imgW, imgH);
                        }
                        y += imgH + 4;
                    }

                    // Draw text
                    if (!string.IsNullOrWhiteSpace(elem.Text) && y < finalHeight - PageMargin)
                    {
                        Font font = elem.IsBold ? BoldFont : (elem.IsItalic ? ItalicFont : NormalFont);
                        // Paragraphs starting with this prefix are drawn in the smaller 8-point
                        // caption font, which overrides bold or italic.
                        if (elem.Text.StartsWith("Рисунок ")) font = CaptionFont;

                        SizeF tsize = g.MeasureString(elem.Text, font, 260);
                        // Centered text is shifted by half the free width: a 100-px line gives x =
                        // 90. The 260-wide rectangle then starts there, so wrapped lines within it
                        // stay left-aligned.
                        int textX = elem.IsCentered ? (int)((PageWidth - tsize.Width) / 2) : PageMargin;

                        using (SolidBrush brush = new SolidBrush(TextColor))
                        {
                            RectangleF rect = new RectangleF(textX, y, 260, tsize.Height);
                            g.DrawString(elem.Text, font, brush, rect);
                        }
                        // Unlike images, text is not checked for fit, so the last paragraph drawn
                        // may be cut off at the page edge.
                        y += (int)tsize.Height + ParagraphSpacing;
                    }
                }

                // Fade at bottom if truncated
                if (estimatedHeight > maxHeight)
                {
                    // Over the bottom 30 px, a vertical gradient runs from transparent to opaque
                    // white and fades out the content that was cut off.
                    using (var fadeBrush = new System.Drawing.Drawing2D.LinearGradientBrush(
                        new Rectangle(0, finalHeight - 30, PageWidth, 30),
                        Color.FromArgb(0, 255, 255, 255),
                        Color.FromArgb(255, 255, 255, 255), 90f))
                    {
                        g.FillRectangle(fadeBrush, 0, finalHeight - 30, PageWidth, 30);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Summary of one paragraph: its joined text, paragraph-wide bold, italic and centered
        /// flags, and an optional decoded picture that RenderDocx disposes.
        /// </summary>
        private class DocElement
        {
            public ElementType Type;
            public string Text;
            public bool IsBold;
            public bool IsItalic;
            public bool IsCentered;
            public bool HasImage;
            public Bitmap Image;
        }

        private enum ElementType { Paragraph, Image }
    }
}
