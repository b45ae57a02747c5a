using WindowCapture.Models;

namespace WindowCapture.UI
{
    /// <summary>
    /// The on-screen gesture hints, the same lines as the cheat-sheet in TrayApp.OnAbout. Built on
    /// each read, so a changed activation key shows up at once.
    /// </summary>
    public static class Hints
    {
        /// <summary>
        /// The editor's gestures ("В редакторе").
        /// </summary>
        public static Hint[] Editor
        {
            get
            {
                return new[]
                {
                    new Hint("Ctrl+Пробел", "описать через ИИ и вставить в Word"),
                    new Hint("Пробел", "копировать в буфер и закрыть"),
                    new Hint("ЛКМ протяжка", "рамка выделения"),
                    new Hint("ПКМ протяжка", "стрелка"),
                    new Hint("СКМ", "номер по порядку"),
                    new Hint("2×ЛКМ по пустому", "текст"),
                    new Hint("2×ПКМ по пустому", "выноска"),
                    new Hint("ЛКМ по рамке", "размыть внутри"),
                    new Hint("ПКМ по рамке", "размыть вокруг"),
                    new Hint("2×ЛКМ по рамке", "размытие движением внутри"),
                    new Hint("2×ПКМ по рамке", "размытие движением вокруг"),
                    new Hint(Settings.ActivationKeyName, "найти области внутри снимка"),
                    new Hint("Ctrl+колесо", "масштаб"),
                    new Hint("Ctrl+Z", "отменить"),
                    new Hint("Ctrl+S", "сохранить в файл"),
                    new Hint("Esc", "закрыть")
                };
            }
        }

        /// <summary>
        /// The overlay's gestures ("Во время выбора области").
        /// </summary>
        public static Hint[] Capture
        {
            get
            {
                return new[]
                {
                    new Hint("ЛКМ", "снять подсвеченную область"),
                    new Hint("ЛКМ протяжка", "добавить ещё области"),
                    new Hint("ПКМ протяжка", "выделить свой прямоугольник"),
                    new Hint("ПКМ + ЛКМ", "найти медиа на странице"),
                    new Hint("СКМ", "выбрать окно целиком"),
                    new Hint("Колесо", "расширить или сузить область"),
                    new Hint("Отпустить " + Settings.ActivationKeyName, "отмена")
                };
            }
        }
    }
}
