/*
 * Tests of figure renumbering, description and caption extraction, and replacement writing, each
 * run against an in-memory FakeWordDocument whose Texts hold the paragraphs and whose Styles hold
 * their font name and alignment. Each test builds its paragraphs, calls DocumentFormatter or
 * WordIntegration, then compares Texts, Styles or the returned items with the expected values.
 */
using System.Collections.Generic;
using System.Linq;
using WindowCapture.Integration;
using Xunit;

namespace WindowCapture.Tests
{
    public class WordDocumentTests
    {
        [Fact]
        public void FormatRenumbersFiguresAndTheirReferences()
        {
            // Captions run 1, 3, 4, and "рис. 3" points at the second caption, so closing the gap
            // to 1, 2, 3 must also turn that reference into "рис. 2".
            var doc = new FakeWordDocument(
                "Рисунок 1 — Главное окно",
                "Как видно на рис. 3, меню открывается правой кнопкой мыши.",
                "Рисунок 3 — Контекстное меню",
                "Рисунок 4 — Окно настроек");

            DocumentFormatter.Report report = DocumentFormatter.Format(doc, new DocumentFormatter.Options(), null);

            Assert.Equal(new[]
            {
                "Рисунок 1 — Главное окно",
                "Как видно на рис. 2, меню открывается правой кнопкой мыши.",
                "Рисунок 2 — Контекстное меню",
                "Рисунок 3 — Окно настроек",
            }, doc.Texts);
            // Two captions changed (3→2 and 4→3) and one reference was rewritten.
            Assert.Equal(2, report.FiguresRenumbered);
            Assert.Equal(1, report.ReferencesFixed);

            // A second caption with a number already in its right place does not take its references.
            doc = new FakeWordDocument("Рисунок 1 — Главное окно", "Рисунок 1 — Меню", "См. рис. 1.");
            DocumentFormatter.Format(doc, new DocumentFormatter.Options(), null);
            // The second "Рисунок 1" becomes 2, but "См. рис. 1" stays, because it still belongs
            // to the first caption.
            Assert.Equal(new[] { "Рисунок 1 — Главное окно", "Рисунок 2 — Меню", "См. рис. 1." }, doc.Texts);
        }

        [Fact]
        public void ExtractFindsDescriptionAndCaptionOfEachFigure()
        {
            var doc = new FakeWordDocument(
                "Отчёт по лабораторной работе",
                "На рисунке 1 показано главное окно программы.",
                "Рисунок 1 — Главное окно",
                "Окно настроек открывается из меню «Файл».",
                "Рисунок 2 - Окно настроек");
            // A centred title in another font is not a description.
            doc.Styles[0].Name = "Arial";
            doc.Styles[0].Alignment = 1;

            // ParagraphIndex counts from 1: the title is paragraph 1 and is skipped, so the items
            // start at 2.
            List<DocumentTextItem> items = WordIntegration.ExtractDescriptionsAndCaptions(doc);

            // A caption is split into its CaptionPrefix, kept with whichever dash it had, and the
            // TextToRephrase after it.
            Assert.Equal(new[]
            {
                "2 На рисунке 1 показано главное окно программы.",
                "3 [Рисунок 1 — ]Главное окно",
                "4 Окно настроек открывается из меню «Файл».",
                "5 [Рисунок 2 - ]Окно настроек",
            }, items.Select(i => i.ParagraphIndex + " " + (i.IsCaption ? "[" + i.CaptionPrefix + "]" : "") + i.TextToRephrase));
        }

        [Fact]
        public void ApplyReplacementsWritesAcceptedTextsOnly()
        {
            var doc = new FakeWordDocument(
                "Старое описание главного окна программы.",
                "Рисунок 1 — Старая подпись",
                "Описание, которое пользователь отклонил.");
            // The first description is given another font so the test can see it reset after the
            // rewrite.
            doc.Styles[0].Name = "Arial";
            doc.Styles[0].Alignment = 0;
            // The first two items leave Accepted at its default, and the count of 2 shows they are
            // written; the third sets it false and must be skipped.
            var items = new List<DocumentTextItem>
            {
                new DocumentTextItem { ParagraphIndex = 1, NewText = "Новое описание окна." },
                new DocumentTextItem { ParagraphIndex = 2, IsCaption = true, NewText = "Новая подпись" },
                new DocumentTextItem { ParagraphIndex = 3, NewText = "Не то.", Accepted = false },
            };

            int replaced = WordIntegration.ApplyReplacements(doc, items);

            Assert.Equal(2, replaced);
            // Only the part after the caption prefix is replaced, so "Рисунок 1 — " survives.
            Assert.Equal(new[]
            {
                "Новое описание окна.",
                "Рисунок 1 — Новая подпись",
                "Описание, которое пользователь отклонил.",
            }, doc.Texts);
            // A rewritten description gets the body look back.
            Assert.Equal("Times New Roman", doc.Styles[0].Name);
            Assert.Equal(3, doc.Styles[0].Alignment);
        }
    }
}
