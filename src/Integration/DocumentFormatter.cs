/*
 * Formats a Word document through COM calls, guided by an Options object, and returns a Report of
 * what changed. Format first sets the page margins. It then walks every paragraph once, classifies
 * each as empty, image, caption, heading or body, and styles it, while collecting caption
 * positions and empty paragraph indices. Later steps reuse those collected indices: captions are
 * renumbered in document order, text references to the old numbers are rewritten, spaces are
 * cleaned with Find/Replace, empty paragraphs are deleted from the end, and page numbering is
 * added. Screen updating is switched off for the run and restored in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace WindowCapture.Integration
{
    /// <summary>
    /// Форматирует документ так, чтобы он соответствовал стандарту: шрифт,
    /// отступы, подписи и номера рисунков, поля страницы и нумерация.
    /// </summary>
    public static class DocumentFormatter
    {
        /// <summary>
        /// Settings for one Format call; a null Options passed to Format is replaced by a default
        /// instance, so these initialisers are the defaults.
        /// </summary>
        public class Options
        {
            /// <summary>
            /// Font face applied to body, caption and heading paragraphs alike.
            /// </summary>
            public string FontName = "Times New Roman";
            /// <summary>Кегль основного текста, пт.</summary>
            public float BodySize = 14;
            /// <summary>Кегль подписей к рисункам.</summary>
            public float CaptionSize = 12;
            /// <summary>Межстрочный интервал.</summary>
            public float LineSpacing = 1.5f;
            /// <summary>Красная строка, см.</summary>
            public float FirstLineIndentCm = 1.25f;
            /// <summary>Левое поле, мм.</summary>
            public float MarginLeftMm = 30;
            /// <summary>Правое поле, мм.</summary>
            public float MarginRightMm = 10;
            /// <summary>Верхнее поле, мм.</summary>
            public float MarginTopMm = 20;
            /// <summary>
            /// Bottom margin in millimetres, passed through Com.Mm like the other three margins.
            /// </summary>
            public float MarginBottomMm = 20;
            /// <summary>
            /// Each flag below turns one step of Format on or off; headings are styled with no flag
            /// check.
            /// </summary>
            public bool SetMargins = true;
            public bool StyleBody = true;
            public bool StyleCaptions = true;
            public bool CenterImages = true;
            public bool RenumberFigures = true;
            public bool FixReferences = true;
            /// <summary>
            /// Besides the Find/Replace passes, this flag decides whether empty paragraphs are
            /// collected during the main pass and deleted afterwards.
            /// </summary>
            public bool CleanWhitespace = true;
            public bool PageNumbers = true;
            /// <summary>Абзацы первой страницы (титульный лист) не оформляются.</summary>
            public bool SkipFirstPage = true;
        }

        /// <summary>
        /// Counters filled in while Format runs, plus free-text warnings that never stop the run.
        /// </summary>
        public class Report
        {
            public int Body;
            public int Captions;
            public int Images;
            public int Headings;
            /// <summary>
            /// Counts paragraphs that could not be read or were classified Unknown; paragraphs
            /// passed over by SkipFirstPage are not counted here.
            /// </summary>
            public int Skipped;
            public int FiguresRenumbered;
            public int ReferencesFixed;
            public int EmptyParagraphsRemoved;
            /// <summary>
            /// Counts Find/Replace passes that found something, not individual occurrences
            /// replaced.
            /// </summary>
            public int SpaceRunsFixed;
            public bool MarginsSet;
            public bool PageNumbersSet;
            public readonly List<string> Warnings = new List<string>();

            /// <summary>
            /// Builds a one-line result; the optional parts appear only when their counter is above
            /// zero.
            /// </summary>
            public string Summary()
            {
                StringBuilder sb = new StringBuilder();
                // Images are left out of this total: 10 body, 2 captions and 3 headings give 15
                // even if 4 images were centred.
                sb.Append("Оформлено абзацев: ").Append(Body + Captions + Headings);
                if (FiguresRenumbered > 0)
                    sb.Append(", рисунков перенумеровано: ").Append(FiguresRenumbered);
                if (ReferencesFixed > 0)
                    sb.Append(", ссылок поправлено: ").Append(ReferencesFixed);
                if (EmptyParagraphsRemoved > 0)
                    sb.Append(", пустых строк убрано: ").Append(EmptyParagraphsRemoved);
                if (Skipped > 0)
                    sb.Append(". Не тронуто: ").Append(Skipped);
                return sb.ToString();
            }
        }

        // Word wdAlignParagraph*
        private const int AlignLeft = 0;
        /// <summary>
        /// Used both to style captions and images and, in Classify, to treat a centred short line
        /// as a heading.
        /// </summary>
        private const int AlignCenter = 1;
        private const int AlignJustify = 3;
        // Word wdLineSpace*
        private const int LineSpaceSingle = 0;
        /// <summary>
        /// With the multiple rule, Word reads LineSpacing in points where 12 means single spacing,
        /// hence the 12 * LineSpacing below.
        /// </summary>
        private const int LineSpaceMultiple = 5;
        // Word wdStyle*
        private const int StyleHeading1 = -2; // wdStyleHeading1
        private const int StyleHeading2 = -3; // wdStyleHeading2
        /// <summary>
        /// Passed as Find.Wrap so a search stops at the end of the content instead of wrapping
        /// round.
        /// </summary>
        private const int FindStop = 0;
        /// <summary>
        /// Passed as the eleventh Execute argument (Replace), so each call replaces every match.
        /// </summary>
        private const int ReplaceAll = 2;
        private const int FieldsUpdate = 0;

        /// <summary>
        /// Matches a whole caption paragraph: "Рисунок 3 — Схема" gives group 1 = "3" and group 2 =
        /// "Схема"; the dash is optional and Singleline lets the tail span line breaks.
        /// </summary>
        private static readonly Regex CaptionRe = new Regex(
            @"^\s*Рисунок\s+(\d+)\s*[\-—–]?\s*(.*)$",
            RegexOptions.Singleline);

        /// <summary>
        /// Finds references such as "рис. 3", "Рис.3" or "рисунке 3" in any case; group 1 is the
        /// number that FixReferences rewrites.
        /// </summary>
        private static readonly Regex ReferenceRe = new Regex(
            @"рис(?:унок|унк\w*)?\.?\s*(\d+)",
            RegexOptions.IgnoreCase);

        // ============================================================
        // Публичный путь: через собственный интерфейс Word (COM)
        // ============================================================

        public static Report Format(object doc, Options o, Action<string> progress)
        {
            // The document object is required, while null options fall back to defaults and a null
            // progress callback is allowed.
            if (doc == null) throw new ArgumentNullException("doc");
            if (o == null) o = new Options();
            Report report = new Report();

            Say(progress, "Читаю документ…");

            // Screen updating is read and switched off before any edits; if reading fails,
            // screenUpdating stays true, and that is the value restored later.
            object app = Com.Get(doc, "Application");
            bool screenUpdating = true;
            try
            {
                screenUpdating = Convert.ToBoolean(Com.Get(app, "ScreenUpdating"));
                Com.TrySet(app, "ScreenUpdating", false);
            }
            catch { }

            try
            {
                // Margins are set before the paragraph pass, so the page numbers read by PageOf
                // reflect the new layout.
                if (o.SetMargins) ApplyMargins(doc, o, report);

                object paragraphs = Com.Get(doc, "Paragraphs");
                int count = Com.GetInt(paragraphs, "Count");
                // The paragraph count is always added to Warnings, so that list is never empty
                // after a successful run.
                report.Warnings.Add("Абзацев в документе: " + count);

                List<CaptionRef> captions = new List<CaptionRef>();
                List<int> empty = new List<int>();

                // Word collections are 1-based, so i runs 1..count and serves directly as the
                // paragraph index stored for captions and empty lines.
                for (int i = 1; i <= count; i++)
                {
                    // Progress is reported every 25 paragraphs, e.g. 25, 50 and 75 of 80.
                    if (i % 25 == 0)
                        Say(progress, "Оформляю абзац " + i + " из " + count + "…");

                    object para;
                    object range;
                    try
                    {
                        para = Com.Call(paragraphs, "Item", i);
                        range = Com.Get(para, "Range");
                    }
                    catch
                    {
                        report.Skipped++;
                        continue;
                    }

                    // When the page cannot be read, PageOf returns 2, so the paragraph is
                    // formatted rather than left alone.
                    if (o.SkipFirstPage && PageOf(range) <= 1)
                        continue;

                    // Trims the paragraph mark, line breaks, Word's end-of-cell character and
                    // spaces before classifying, so an empty table cell reads as empty.
                    string text = Com.GetString(range, "Text").Trim('\r', '\n', '\x07', ' ');
                    switch (Classify(range, text))
                    {
                        case Kind.Empty:
                            if (o.CleanWhitespace) empty.Add(i);
                            break;

                        case Kind.Image:
                            if (o.CenterImages)
                            {
                                StyleImage(para, o);
                                report.Images++;
                            }
                            break;

                        case Kind.Caption:
                            if (o.StyleCaptions)
                            {
                                StyleCaption(para, range, o);
                                report.Captions++;
                            }
                            // Captions are recorded even when StyleCaptions is off, so renumbering
                            // does not depend on caption styling.
                            captions.Add(new CaptionRef { Index = i, Text = text });
                            break;

                        case Kind.Heading:
                            StyleHeading(para, range, o);
                            report.Headings++;
                            break;

                        case Kind.Body:
                            if (o.StyleBody)
                            {
                                StyleBody(para, range, o);
                                report.Body++;
                            }
                            break;

                        default:
                            report.Skipped++;
                            break;
                    }
                }

                if (o.RenumberFigures && captions.Count > 0)
                {
                    Say(progress, "Перенумеровываю рисунки…");
                    // Renumbering runs after the full pass because the new numbers depend on every
                    // caption's position in the list.
                    Dictionary<int, int> map = Renumber(paragraphs, captions, report);

                    // An empty map means no caption changed its number, so there are no references
                    // to rewrite.
                    if (o.FixReferences && map.Count > 0)
                    {
                        Say(progress, "Поправляю ссылки на рисунки…");
                        FixReferences(doc, paragraphs, captions, map, report);
                    }
                }

                if (o.CleanWhitespace)
                {
                    Say(progress, "Убираю лишние пробелы…");
                    CleanWhitespace(doc, report);
                    // Empty paragraphs are deleted last among paragraph edits, because the
                    // renumbering and reference steps address paragraphs by the indices collected
                    // in the main pass.
                    DeleteEmpty(paragraphs, empty, report);
                }

                if (o.PageNumbers)
                {
                    Say(progress, "Проставляю номера страниц…");
                    try
                    {
                        // The page-numbering call works without this document argument, and any
                        // exception it throws becomes a warning.
                        report.PageNumbersSet = WordIntegration.AddPageNumbering();
                    }
                    catch (Exception pex)
                    {
                        report.Warnings.Add("Нумерация страниц: " + pex.Message);
                    }
                }

                Say(progress, "Готово");
                return report;
            }
            finally
            {
                // Runs even when formatting throws, so Word's screen updating is put back to the
                // value saved at the start.
                try { Com.TrySet(app, "ScreenUpdating", screenUpdating); }
                catch { }
            }
        }

        private static void Say(Action<string> progress, string text)
        {
            if (progress != null) progress(text);
        }

        // ----------------------------------------------------------------
        // Разбор абзацев
        // ----------------------------------------------------------------

        private enum Kind
        {
            Empty,
            Caption,
            Image,
            Heading,
            Body,
            Unknown,
        }

        /// <summary>
        /// Pairs a caption's 1-based paragraph index with its trimmed text as read during the main
        /// pass.
        /// </summary>
        private class CaptionRef
        {
            public int Index;
            public string Text;
        }

        /// <summary>
        /// Checks in a fixed order: an inline shape makes the paragraph an image even if it also
        /// holds caption text; then empty text, then the caption pattern, then the heading tests.
        /// </summary>
        private static Kind Classify(object range, string text)
        {
            try
            {
                object shapes = Com.Get(range, "InlineShapes");
                if (Com.GetInt(shapes, "Count") > 0) return Kind.Image;
            }
            catch { }

            if (text.Length == 0) return Kind.Empty;
            if (CaptionRe.IsMatch(text)) return Kind.Caption;

            // Only short lines not ending in ".", "," or ":" can be headings; a 120-character line
            // or "Итак:" goes on to the length test below.
            if (text.Length <= 90
                && !text.EndsWith(".") && !text.EndsWith(",") && !text.EndsWith(":"))
            {
                bool bold = false;
                try { bold = Convert.ToInt32(Com.Get(Com.Get(range, "Font"), "Bold")) != 0; }
                catch { }
                int align = Com.GetInt(Com.Get(range, "ParagraphFormat"), "Alignment");
                // Any of these marks a heading: "1.2 Методы" is numbered, and "ВВЕДЕНИЕ" equals
                // its upper-case form and is longer than 3 characters.
                bool numbered = Regex.IsMatch(text, @"^\d+(\.\d+)*\.?\s+\S");
                bool allCaps = text == text.ToUpperInvariant() && text.Length > 3;

                if (bold || numbered || allCaps || align == AlignCenter)
                    return Kind.Heading;
            }

            // A short line with no heading marks, such as "Итого 5", is Unknown and only counted
            // as skipped; 20 characters or more is body text.
            return text.Length < 20 ? Kind.Unknown : Kind.Body;
        }

        /// <summary>
        /// Gives the page on which the range ends, as Word's Information property reports it.
        /// </summary>
        private static int PageOf(object range)
        {
            try
            {
                // wdActiveEndPageNumber
                return Convert.ToInt32(Com.Get(range, "Information", 3));
            }
            catch
            {
                // A failed lookup returns 2 so callers treat the paragraph as beyond the title
                // page.
                return 2;
            }
        }

        // ----------------------------------------------------------------
        // Стили
        // ----------------------------------------------------------------

        private static void StyleBody(object para, object range, Options o)
        {
            // Sets the font on the paragraph range, then the spacing, indents and justification
            // through the paragraph's Format object.
            object font = Com.Get(range, "Font");
            Com.TrySet(font, "Name", o.FontName);
            Com.TrySet(font, "Size", o.BodySize);
            Com.TrySet(font, "Color", 0); // wdColorAutomatic

            object fmt = Com.Get(para, "Format");
            Com.TrySet(fmt, "LineSpacingRule", LineSpaceMultiple);
            // With the default LineSpacing of 1.5 this writes 18 points, i.e. one and a half
            // lines.
            Com.TrySet(fmt, "LineSpacing", 12 * o.LineSpacing);
            Com.TrySet(fmt, "FirstLineIndent", Com.Cm(o.FirstLineIndentCm));
            Com.TrySet(fmt, "LeftIndent", 0f);
            Com.TrySet(fmt, "RightIndent", 0f);
            Com.TrySet(fmt, "Alignment", AlignJustify);
            Com.TrySet(fmt, "SpaceBefore", 0f);
            Com.TrySet(fmt, "SpaceAfter", 0f);
        }

        /// <summary>
        /// Captions get single spacing, no indent and centring, with bold and italic cleared and a
        /// gap of 4 mm after.
        /// </summary>
        private static void StyleCaption(object para, object range, Options o)
        {
            object font = Com.Get(range, "Font");
            Com.TrySet(font, "Name", o.FontName);
            Com.TrySet(font, "Size", o.CaptionSize);
            Com.TrySet(font, "Color", 0);
            Com.TrySet(font, "Italic", 0);
            Com.TrySet(font, "Bold", 0);

            object fmt = Com.Get(para, "Format");
            Com.TrySet(fmt, "LineSpacingRule", LineSpaceSingle);
            Com.TrySet(fmt, "FirstLineIndent", 0f);
            Com.TrySet(fmt, "LeftIndent", 0f);
            Com.TrySet(fmt, "Alignment", AlignCenter);
            Com.TrySet(fmt, "SpaceBefore", 0f);
            Com.TrySet(fmt, "SpaceAfter", Com.Mm(4));
            // KeepWithNext is cleared so the caption does not pull the following paragraph onto
            // its page.
            Com.TrySet(fmt, "KeepWithNext", 0);
        }

        /// <summary>
        /// Only paragraph layout changes here; the image itself is not resized.
        /// </summary>
        private static void StyleImage(object para, Options o)
        {
            object fmt = Com.Get(para, "Format");
            Com.TrySet(fmt, "Alignment", AlignCenter);
            Com.TrySet(fmt, "FirstLineIndent", 0f);
            Com.TrySet(fmt, "LeftIndent", 0f);
            Com.TrySet(fmt, "LineSpacingRule", LineSpaceSingle);
            Com.TrySet(fmt, "SpaceBefore", Com.Mm(4));
            Com.TrySet(fmt, "SpaceAfter", 0f);
            // KeepWithNext set to -1 (true in Word COM) keeps the image on the same page as its
            // following caption.
            Com.TrySet(fmt, "KeepWithNext", -1);
        }

        /// <summary>
        /// Headings keep the body font size but are bold and left-aligned, with space above and
        /// below, and are kept with the next paragraph.
        /// </summary>
        private static void StyleHeading(object para, object range, Options o)
        {
            object font = Com.Get(range, "Font");
            Com.TrySet(font, "Name", o.FontName);
            Com.TrySet(font, "Size", o.BodySize);
            Com.TrySet(font, "Color", 0);
            Com.TrySet(font, "Bold", -1);

            object fmt = Com.Get(para, "Format");
            Com.TrySet(fmt, "LineSpacingRule", LineSpaceMultiple);
            Com.TrySet(fmt, "LineSpacing", 12 * o.LineSpacing);
            Com.TrySet(fmt, "FirstLineIndent", Com.Cm(o.FirstLineIndentCm));
            Com.TrySet(fmt, "Alignment", AlignLeft);
            Com.TrySet(fmt, "SpaceBefore", Com.Mm(6));
            Com.TrySet(fmt, "SpaceAfter", Com.Mm(3));
            Com.TrySet(fmt, "KeepWithNext", -1);

            // OutlineLevel 1 is given only to a single leading number: "2 Анализ" or "2. Анализ"
            // gets level 1, while "2.1 Методы" and unnumbered headings get level 2.
            bool topLevel = Regex.IsMatch(
                Com.GetString(range, "Text").Trim(), @"^\d+\.?\s");
            Com.TrySet(fmt, "OutlineLevel", topLevel ? 1 : 2);
        }

        /// <summary>
        /// MarginsSet becomes true once the PageSetup object has been read and the four setters
        /// have run; an exception instead adds a warning.
        /// </summary>
        private static void ApplyMargins(object doc, Options o, Report report)
        {
            try
            {
                object setup = Com.Get(doc, "PageSetup");
                Com.TrySet(setup, "LeftMargin", Com.Mm(o.MarginLeftMm));
                Com.TrySet(setup, "RightMargin", Com.Mm(o.MarginRightMm));
                Com.TrySet(setup, "TopMargin", Com.Mm(o.MarginTopMm));
                Com.TrySet(setup, "BottomMargin", Com.Mm(o.MarginBottomMm));
                report.MarginsSet = true;
            }
            catch (Exception ex)
            {
                report.Warnings.Add("Поля страницы: " + ex.Message);
            }
        }

        // ----------------------------------------------------------------
        // Рисунки
        // ----------------------------------------------------------------

        private static Dictionary<int, int> Renumber(
            object paragraphs, List<CaptionRef> captions, Report report)
        {
            // map links an old figure number to its new one and is later used by FixReferences;
            // claimed records old numbers already seen.
            Dictionary<int, int> map = new Dictionary<int, int>();
            HashSet<int> claimed = new HashSet<int>();
            for (int n = 0; n < captions.Count; n++)
            {
                CaptionRef c = captions[n];
                Match m = CaptionRe.Match(c.Text);
                if (!m.Success) continue;

                int oldNo;
                if (!int.TryParse(m.Groups[1].Value, out oldNo)) continue;

                // The new number is the caption's position in document order, counting captions
                // whose text no longer matches the pattern.
                int newNo = n + 1;
                // The first caption in document order with an old number decides where references
                // to that number point.
                bool first = claimed.Add(oldNo);
                // A caption that keeps its number still claims it, so a later duplicate gets no
                // map entry: with numbers 1, 3, 3 the second caption maps 3 to 2 and the third is
                // left as 3.
                if (oldNo == newNo) continue;

                string tail = m.Groups[2].Value.Trim();
                // Rebuilds the caption in one fixed form, e.g. "Рисунок 3 Схема" with new number 2
                // becomes "Рисунок 2 — Схема".
                string text = "Рисунок " + newNo + (tail.Length > 0 ? " — " + tail : "");

                try
                {
                    object para = Com.Call(paragraphs, "Item", c.Index);
                    object range = Com.Get(para, "Range");
                    int start = Com.GetInt(range, "Start");
                    int end = Com.GetInt(range, "End");
                    // Shrinking the range by one character leaves the paragraph mark out, so
                    // setting Text replaces the caption without merging it into the next
                    // paragraph.
                    Com.TrySet(range, "End", end - 1);
                    Com.TrySet(range, "Text", text);

                    if (first) map[oldNo] = newNo;
                    report.FiguresRenumbered++;
                }
                catch (Exception ex)
                {
                    report.Warnings.Add("Подпись " + oldNo + ": " + ex.Message);
                }
            }
            return map;
        }

        private static void FixReferences(
            object doc,
            object paragraphs,
            List<CaptionRef> captions,
            Dictionary<int, int> map,
            Report report)
        {
            // Reads the whole content text once; regex offsets in it are turned into document
            // positions by adding the content's Start.
            object content;
            string docText;
            int startOfDoc;
            try
            {
                content = Com.Get(doc, "Content");
                docText = Com.GetString(content, "Text");
                startOfDoc = Com.GetInt(content, "Start");
            }
            catch
            {
                return;
            }

            // Caption ranges are read after renumbering, so they cover the new caption text that
            // ReferenceRe would also match.
            List<int[]> captionRanges = new List<int[]>();
            foreach (CaptionRef c in captions)
            {
                try
                {
                    object para = Com.Call(paragraphs, "Item", c.Index);
                    object range = Com.Get(para, "Range");
                    captionRanges.Add(new int[]
                    {
                        Com.GetInt(range, "Start"),
                        Com.GetInt(range, "End"),
                    });
                }
                catch { }
            }

            List<int[]> hits = new List<int[]>();
            foreach (Match m in ReferenceRe.Matches(docText))
            {
                int oldNo;
                if (!int.TryParse(m.Groups[1].Value, out oldNo)) continue;
                if (!map.ContainsKey(oldNo)) continue;

                // A match is skipped when its number falls inside a caption, leaving captions to
                // Renumber alone.
                int absolute = startOfDoc + m.Groups[1].Index;
                bool inCaption = false;
                foreach (int[] r in captionRanges)
                    if (absolute >= r[0] && absolute < r[1]) { inCaption = true; break; }
                if (inCaption) continue;

                // Each hit stores the offset in docText, the old number and the length of the
                // digits.
                hits.Add(new int[] { m.Groups[1].Index, oldNo, m.Groups[1].Length });
            }

            // Заменяем с конца, чтобы не сбивались позиции.
            hits.Reverse();
            // Each hit's digits are replaced with the mapped number; for example "рис. 3" becomes
            // "рис. 2" when 3 maps to 2.
            foreach (int[] h in hits)
            {
                try
                {
                    object range = Com.Call(doc, "Range",
                        startOfDoc + h[0], startOfDoc + h[0] + h[2]);
                    Com.TrySet(range, "Text", map[h[1]].ToString());
                    report.ReferencesFixed++;
                }
                catch (Exception ex)
                {
                    report.Warnings.Add("Ссылка на рисунок " + h[1] + ": " + ex.Message);
                }
            }
        }

        // ----------------------------------------------------------------
        // Пробелы и пустые абзацы
        // ----------------------------------------------------------------

        private static void CleanWhitespace(object doc, Report report)
        {
            // Двойной пробел, пробел перед знаком препинания и "^p" с
            // пробелом перед ним. Порядок важен: сначала схлопываем пробелы.
            string[][] pairs = new string[][]
            {
                new string[] { "  ", " " },
                new string[] { " ,", "," },
                new string[] { " .", "." },
                new string[] { " ;", ";" },
                new string[] { " :", ":" },
                new string[] { " ^p", "^p" },
            };

            // A pair is applied at most three times, stopping early once a pass finds nothing: a
            // run of eight spaces becomes 4, then 2, then 1.
            foreach (string[] p in pairs)
            {
                for (int pass = 0; pass < 3; pass++)
                {
                    if (!ReplaceAllText(doc, p[0], p[1], report)) break;
                }
            }
        }

        /// <summary>
        /// Runs one Replace All over the whole content and returns whether Execute reported a
        /// match; failures add a warning and return false.
        /// </summary>
        private static bool ReplaceAllText(object doc, string from, string to, Report report)
        {
            try
            {
                object content = Com.Get(doc, "Content");
                object find = Com.Get(content, "Find");
                // Formatting is cleared on both the search and the replacement, so only plain text
                // is matched and no formatting is applied.
                Com.Call(find, "ClearFormatting");
                object rep = Com.Get(find, "Replacement");
                Com.Call(rep, "ClearFormatting");

                Com.TrySet(find, "Text", from);
                Com.TrySet(rep, "Text", to);
                Com.TrySet(find, "Forward", true);
                Com.TrySet(find, "Wrap", FindStop);   // wdFindStop
                Com.TrySet(find, "MatchCase", false);
                Com.TrySet(find, "MatchWildcards", false);

                object hit = Com.Call(find, "Execute",
                     Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                     Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                     Type.Missing, Type.Missing, ReplaceAll); // wdReplaceAll

                // Execute returns a boolean for found or not found; a null result counts as
                // nothing found.
                bool any = hit != null && Convert.ToBoolean(hit);
                if (any) report.SpaceRunsFixed++;
                return any;
            }
            catch (Exception ex)
            {
                report.Warnings.Add("Замена \"" + from + "\": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Deletes from the highest index down, so removing paragraph 40 does not shift paragraph
        /// 12.
        /// </summary>
        private static void DeleteEmpty(object paragraphs, List<int> indices, Report report)
        {
            indices.Sort();
            indices.Reverse();
            foreach (int i in indices)
            {
                try
                {
                    object para = Com.Call(paragraphs, "Item", i);
                    object range = Com.Get(para, "Range");
                    string text = Com.GetString(range, "Text").Trim('\r', '\n', '\x07', ' ');
                    // The paragraph is read again and kept if it now contains text, since earlier
                    // steps may have changed it after it was collected.
                    if (text.Length != 0) continue;

                    Com.Call(range, "Delete");
                    report.EmptyParagraphsRemoved++;
                }
                catch { }
            }
        }
    }
}
