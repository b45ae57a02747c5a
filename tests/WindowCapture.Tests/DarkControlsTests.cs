/*
 * Checks three dark controls through their public members. In the colour picker, both the numeric
 * fields and the hex text box update SelectedColor. DarkNumeric clamps its value into range and
 * raises ValueChanged only when the value moves, and DarkComboBox raises SelectedIndexChanged only
 * on a real change.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using WindowCapture.UI;
using Xunit;

namespace WindowCapture.Tests
{
    public class DarkControlsTests
    {
        [Fact]
        public void ColorPickerNumericChangesColor()
        {
            using (var picker = new DarkColorPicker(Color.FromArgb(255, 0, 0)))
            {
                // The fields are added as R, G, B, A.
                picker.Controls.OfType<DarkNumeric>().ElementAt(1).Value = 255;
                // Starting from red, setting the second field (G) to 255 gives yellow with full
                // alpha.
                Assert.Equal(Color.FromArgb(255, 255, 255, 0), picker.SelectedColor);

                // An ARGB code typed one key at a time is read whole, not cut at six digits.
                TextBox hex = picker.Controls.OfType<TextBox>().Single();
                hex.Text = "";
                // SelectedText inserts at the caret, so each assignment acts like one typed key;
                // the leading 80 is the alpha byte, 128.
                foreach (char c in "80FF0000") hex.SelectedText = c.ToString();
                Assert.Equal(Color.FromArgb(128, 255, 0, 0), picker.SelectedColor);
            }
        }

        [Fact]
        public void NumericKeepsValueInRangeAndRaisesOnlyOnChange()
        {
            using (var nud = new DarkNumeric { Minimum = 0, Maximum = 255 })
            {
                int raised = 0;
                nud.ValueChanged += (s, e) => raised++;
                // Trace: 300 clamps to 255 (event 1), 400 clamps to the same 255 (no event), -5
                // clamps to 0 (event 2), 150 is taken as is (event 3), and lowering Maximum to 100
                // pulls the value down (event 4).
                nud.Value = 300;
                Assert.Equal(255, nud.Value);
                nud.Value = 400;
                Assert.Equal(1, raised);
                nud.Value = -5;
                Assert.Equal(0, nud.Value);
                nud.Value = 150;
                nud.Maximum = 100;
                Assert.Equal(100, nud.Value);
                Assert.Equal(4, raised);
            }
        }

        [Fact]
        public void ComboBoxSelection()
        {
            using (var cmb = new DarkComboBox())
            {
                cmb.Items.Add("Arial");
                cmb.Items.Add("Verdana");
                int raised = 0;
                cmb.SelectedIndexChanged += (s, e) => raised++;
                Assert.Null(cmb.SelectedItem);
                cmb.SelectedIndex = cmb.Items.IndexOf("Verdana");
                // Setting the index that is already selected raises no second event.
                cmb.SelectedIndex = 1;
                Assert.Equal("Verdana", cmb.SelectedItem);
                Assert.Equal(1, raised);
            }
        }
    }
}
