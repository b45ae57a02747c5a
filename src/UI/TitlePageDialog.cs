/*
 * Modal dialog that collects a Word template path, a work number and five dropdown values, then
 * asks WordIntegration to insert the filled template at the start of the selected Word document.
 * Values come from TitlePageData.Instance when the form loads, and they are written back and saved
 * before insertion, so the history survives a failed insert. The layout is built once in the
 * constructor by helper methods that share a running y cursor passed by ref; each adds its control
 * and advances y. Each entry maps to one %...% key in the replacement dictionary.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using WindowCapture.Integration;
using WindowCapture.Models;

namespace WindowCapture.UI {
    /// <summary>
    /// The dialog that fills in the title page placeholders. Everything is remembered in the data
    /// folder and offered back as a dropdown, so the second work takes a few clicks instead of a
    /// fresh typing session.
    /// </summary>
    public class TitlePageDialog : Form {
        /// <summary>
        /// Used both as the left offset and as the starting y; inner is the client width minus it
        /// twice, 460 - 44 = 416 px.
        /// </summary>
        const int M = 22;
        static readonly Color Bg = Color.FromArgb(26, 28, 33);
        static readonly Color Field = Color.FromArgb(42, 46, 54);
        static readonly Color Line = Color.FromArgb(56, 61, 71);
        static readonly Color Border = Color.FromArgb(98, 103, 113);
        static readonly Color Ink = Color.FromArgb(232, 235, 239);
        static readonly Color Dim = Color.FromArgb(139, 147, 159);
        static readonly Color Accent = Color.FromArgb(80, 200, 255);
        static readonly Color Bad = Color.FromArgb(226, 110, 100);

        TextBox txtTemplate, txtNumber;
        ComboBox cmbDiscipline, cmbTopic, cmbStudent, cmbGroup, cmbTeacher;
        Label lblError;

        public TitlePageDialog() {
            Text = "Титульный лист";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(460, 516);
            BackColor = Bg;
            Font = new Font("Segoe UI", 9f);
            // Lets the form's KeyDown see Escape even when a text box or dropdown has focus.
            KeyPreview = true;

            Build();

            // Values load on Load, after Build has created every control that LoadValues writes
            // to.
            Load += (s, e) => LoadValues();
            KeyDown += (s, e) => {
                if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); }
            };
        }

        int inner { get { return ClientSize.Width - M * 2; } }

        void Build() {
            // Trace of y: 22, then 44 after the hint, 52 after the gap, template row at 69, number
            // row at 122, five 51 px dropdown blocks ending at 413, and the error label from 417
            // to 451, just above the buttons at 462.
            int y = M;

            Head("Заполняется один раз на работу. Всё введённое запомнится.", ref y, Dim, 9f);
            y += 8;

            Label(ref y, "ШАБЛОН ТИТУЛЬНОГО ЛИСТА");
            txtTemplate = new TextBox();
            // The box is 92 px narrower than inner, and the 86 px Browse button sits at its right
            // edge, leaving a 6 px gap.
            txtTemplate.SetBounds(M, y, inner - 92, 24);
            Style(txtTemplate);
            // Read-only, so the path changes only through the file picker.
            txtTemplate.ReadOnly = true;
            Controls.Add(txtTemplate);

            Button btnBrowse = new Button();
            btnBrowse.Text = "Выбрать";
            btnBrowse.SetBounds(M + inner - 86, y - 1, 86, 26);
            btnBrowse.FlatStyle = FlatStyle.Flat;
            btnBrowse.FlatAppearance.BorderColor = Border;
            btnBrowse.BackColor = Field;
            btnBrowse.ForeColor = Dim;
            btnBrowse.Cursor = Cursors.Hand;
            btnBrowse.TabStop = false;
            btnBrowse.Click += Browse_Click;
            Controls.Add(btnBrowse);

            y += 36;

            Label(ref y, "НОМЕР РАБОТЫ");
            txtNumber = new TextBox();
            txtNumber.SetBounds(M, y, 90, 24);
            Style(txtNumber);
            Controls.Add(txtNumber);

            y += 36;

            cmbDiscipline = Combo(ref y, "ДИСЦИПЛИНА");
            cmbTopic = Combo(ref y, "ТЕМА РАБОТЫ");
            cmbStudent = Combo(ref y, "СТУДЕНТ");
            cmbGroup = Combo(ref y, "ГРУППА");
            cmbTeacher = Combo(ref y, "ПРЕПОДАВАТЕЛЬ");

            lblError = new Label();
            lblError.SetBounds(M, y + 4, inner, 34);
            lblError.ForeColor = Bad;
            lblError.BackColor = Color.Transparent;
            lblError.Font = new Font("Segoe UI", 8.5f);
            Controls.Add(lblError);

            Button btnOk = new Button();
            btnOk.Text = "Вставить в начало документа";
            // Both buttons sit 54 px above the bottom edge (y 462); OK spans 308 px and Cancel the
            // last 100 px, with an 8 px gap between them.
            btnOk.SetBounds(M, ClientSize.Height - 54, inner - 108, 34);
            btnOk.FlatStyle = FlatStyle.Flat;
            btnOk.FlatAppearance.BorderColor = Accent;
            btnOk.BackColor = Color.FromArgb(28, 80, 108);
            btnOk.ForeColor = Accent;
            btnOk.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            btnOk.Cursor = Cursors.Hand;
            btnOk.Click += Ok_Click;
            Controls.Add(btnOk);

            Button btnCancel = new Button();
            btnCancel.Text = "Отмена";
            btnCancel.SetBounds(M + inner - 100, ClientSize.Height - 54, 100, 34);
            btnCancel.FlatStyle = FlatStyle.Flat;
            btnCancel.FlatAppearance.BorderColor = Border;
            btnCancel.BackColor = Field;
            btnCancel.ForeColor = Dim;
            btnCancel.Cursor = Cursors.Hand;
            btnCancel.TabStop = false;
            btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(btnCancel);
        }

        void Head(string text, ref int y, Color color, float size) {
            Label l = new Label();
            l.Text = text;
            l.SetBounds(M, y, inner, 20);
            l.ForeColor = color;
            l.BackColor = Color.Transparent;
            l.Font = new Font("Segoe UI", size);
            Controls.Add(l);
            // Advances by the margin rather than the 20 px label height, leaving 2 px spare.
            y += M;
        }

        void Label(ref int y, string text) {
            Label l = new Label();
            l.Text = text;
            l.SetBounds(M, y, inner, 14);
            l.ForeColor = Dim;
            l.BackColor = Color.Transparent;
            l.Font = new Font("Segoe UI", 7.5f, FontStyle.Bold);
            Controls.Add(l);
            // The 14 px caption plus 3 px of spacing, so the field below starts right under it.
            y += 17;
        }

        void Style(TextBox t) {
            t.BorderStyle = BorderStyle.FixedSingle;
            t.BackColor = Field;
            t.ForeColor = Ink;
            t.Font = new Font("Segoe UI", 9.5f);
        }

        /// <summary>A dropdown that also accepts free text - history is not a fixed list.</summary>
        ComboBox Combo(ref int y, string caption) {
            Label(ref y, caption);
            ComboBox c = new ComboBox();
            c.SetBounds(M, y, inner, 24);
            c.DropDownStyle = ComboBoxStyle.DropDown;
            c.FlatStyle = FlatStyle.Flat;
            c.BackColor = Field;
            c.ForeColor = Ink;
            c.Font = new Font("Segoe UI", 9.5f);
            c.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            c.AutoCompleteSource = AutoCompleteSource.ListItems;
            Controls.Add(c);
            // A captioned dropdown uses 51 px of height: 17 for the caption and 34 for the box and
            // its gap.
            y += 34;
            return c;
        }

        void LoadValues() {
            TitlePageData d = TitlePageData.Instance;

            txtTemplate.Text = d.TemplatePath ?? "";
            // Falls back to "1" when no number has been stored yet.
            txtNumber.Text = d.LastWorkNumber ?? "1";

            Fill(cmbDiscipline, d.Disciplines, d.GetLastSelectedIndex("discipline"));
            Fill(cmbTopic, d.Topics, d.GetLastSelectedIndex("topic"));
            Fill(cmbStudent, d.Students, d.GetLastSelectedIndex("student"));
            Fill(cmbGroup, d.Groups, d.GetLastSelectedIndex("group"));
            Fill(cmbTeacher, d.Teachers, d.GetLastSelectedIndex("teacher"));
        }

        /// <summary>
        /// An index outside the list, including -1, falls back to the last item; with 3 items and a
        /// stored 5, index 2 is chosen. A null or empty list leaves the box blank but still
        /// editable.
        /// </summary>
        static void Fill(ComboBox c, List<string> items, int selected) {
            c.Items.Clear();
            if (items == null) return;

            foreach (string item in items) c.Items.Add(item);

            if (selected >= 0 && selected < c.Items.Count) c.SelectedIndex = selected;
            else if (c.Items.Count > 0) c.SelectedIndex = c.Items.Count - 1;
        }

        void Browse_Click(object sender, EventArgs e) {
            using (OpenFileDialog dlg = new OpenFileDialog()) {
                dlg.Filter = "Документы Word|*.docx;*.doc|Все файлы|*.*";
                dlg.Title = "Выберите файл с титульным листом";

                // Starts in the current template's folder only if that file still exists.
                if (!string.IsNullOrEmpty(txtTemplate.Text) && System.IO.File.Exists(txtTemplate.Text)) {
                    dlg.InitialDirectory = System.IO.Path.GetDirectoryName(txtTemplate.Text);
                }

                if (dlg.ShowDialog(this) == DialogResult.OK) txtTemplate.Text = dlg.FileName;
            }
        }

        void Ok_Click(object sender, EventArgs e) {
            // Cleared first so the final check can tell a message set in the catch from a plain
            // false result.
            lblError.Text = "";

            if (string.IsNullOrEmpty(txtTemplate.Text) || !System.IO.File.Exists(txtTemplate.Text)) {
                lblError.Text = "Выберите файл-шаблон с метками %WORKNUMBER%, %DISCIPLINE%, %TOPIC%, %STUDENT%, %GROUP%, %TEACHER%.";
                return;
            }

            // Checked before Remember, so nothing is saved when there is no target document.
            WordDocumentInfo target = WordIntegration.SelectedDocument;
            if (target == null) {
                lblError.Text = "Откройте документ в Word, в который вставить титульный лист.";
                return;
            }

            // Saved before insertion, so typed values persist even if the insert fails.
            Remember();

            Dictionary<string, string> replacements = new Dictionary<string, string> {
                { "%WORKNUMBER%", txtNumber.Text.Trim() },
                { "%DISCIPLINE%", cmbDiscipline.Text.Trim() },
                { "%TOPIC%", cmbTopic.Text.Trim() },
                { "%STUDENT%", cmbStudent.Text.Trim() },
                { "%GROUP%", cmbGroup.Text.Trim() },
                { "%TEACHER%", cmbTeacher.Text.Trim() }
            };

            bool ok;
            try {
                ok = WordIntegration.InsertTitlePage(txtTemplate.Text, replacements);
            } catch (Exception ex) {
                ok = false;
                lblError.Text = "Ошибка: " + ex.Message;
            }

            if (ok) {
                DialogResult = DialogResult.OK;
                Close();
            } else if (string.IsNullOrEmpty(lblError.Text)) {
                lblError.Text = "Не удалось вставить титульный лист. Проверьте, что файл-шаблон открывается в Word.";
            }
        }

        /// <summary>
        /// Remembers what was typed and which value was chosen in each list, so next time the
        /// dropdown holds the history - pick instead of type.
        /// </summary>
        void Remember() {
            TitlePageData d = TitlePageData.Instance;

            d.TemplatePath = txtTemplate.Text;
            d.LastWorkNumber = txtNumber.Text.Trim();

            Store(d, "discipline", cmbDiscipline);
            Store(d, "topic", cmbTopic);
            Store(d, "student", cmbStudent);
            Store(d, "group", cmbGroup);
            Store(d, "teacher", cmbTeacher);

            d.Save();
        }

        static void Store(TitlePageData d, string list, ComboBox c) {
            // Blank values are skipped so they never enter the history.
            string value = c.Text.Trim();
            if (string.IsNullOrEmpty(value)) return;

            d.AddToList(list, value);

            // The stored index is the value's position after AddToList; when IndexOf finds nothing
            // it is -1, and Fill treats an out-of-range index as the last item.
            List<string> items = d.GetList(list);
            if (items != null) d.SetLastSelectedIndex(list, items.IndexOf(value));
        }
    }
}
