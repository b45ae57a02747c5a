using System.Collections.Generic;
using System.Linq;

namespace WindowCapture.Tests
{
    /// <summary>
    /// A Word document as far as the tested code reaches it through late binding: the text is one
    /// string with '\r' closing each paragraph, ranges read and write it, and each paragraph has
    /// one style object that answers as both its Font and its Format. Members the code may ask
    /// for but the tests do not need (Information, InlineShapes, Find, PageSetup) are missing, so
    /// those calls fail the way the code already tolerates.
    /// </summary>
    internal class FakeWordDocument
    {
        public string Body;
        public readonly List<FakeStyle> Styles;

        public FakeWordDocument(params string[] paragraphs)
        {
            Body = string.Concat(paragraphs.Select(p => p + "\r"));
            Styles = paragraphs.Select(p => new FakeStyle()).ToList();
        }

        /// <summary>The paragraph texts without their marks, for asserts.</summary>
        public string[] Texts { get { return Body.Substring(0, Body.Length - 1).Split('\r'); } }

        public object Application { get { return null; } }
        public FakeParagraphs Paragraphs { get { return new FakeParagraphs(this); } }
        public FakeRange Content { get { return new FakeRange(this, 0, Body.Length, null); } }
        public FakeRange Range(int start, int end) { return new FakeRange(this, start, end, null); }
    }

    internal class FakeParagraphs
    {
        private readonly FakeWordDocument doc;
        public FakeParagraphs(FakeWordDocument doc) { this.doc = doc; }

        public int Count { get { return doc.Texts.Length; } }

        /// <summary>1-based, as in Word; the range includes the paragraph mark.</summary>
        public FakeParagraph Item(int index)
        {
            int start = 0;
            for (int i = 1; i < index; i++) start = doc.Body.IndexOf('\r', start) + 1;
            FakeStyle style = doc.Styles[index - 1];
            return new FakeParagraph
            {
                Range = new FakeRange(doc, start, doc.Body.IndexOf('\r', start) + 1, style),
                Format = style
            };
        }
    }

    internal class FakeParagraph
    {
        public FakeRange Range { get; set; }
        public FakeStyle Format { get; set; }
    }

    internal class FakeRange
    {
        private readonly FakeWordDocument doc;

        public FakeRange(FakeWordDocument doc, int start, int end, FakeStyle font)
        {
            this.doc = doc;
            Start = start;
            End = end;
            Font = font;
        }

        public int Start { get; set; }
        public int End { get; set; }
        public FakeStyle Font { get; private set; }

        public string Text
        {
            get { return doc.Body.Substring(Start, End - Start); }
            set
            {
                doc.Body = doc.Body.Substring(0, Start) + value + doc.Body.Substring(End);
                End = Start + value.Length;
            }
        }
    }

    /// <summary>Starts as a justified 14 pt Times New Roman body paragraph.</summary>
    internal class FakeStyle
    {
        public string Name { get; set; } = "Times New Roman";
        public float Size { get; set; } = 14;
        public int Color { get; set; }
        public int Alignment { get; set; } = 3;
        public int LineSpacingRule { get; set; }
        public float LineSpacing { get; set; }
        public float FirstLineIndent { get; set; }
    }
}
