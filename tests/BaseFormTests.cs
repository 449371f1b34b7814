using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace VELBELIO.Tests
{
    public class BaseFormTests
    {
        class TestForm : uninst.BaseForm
        {
            public void Press() { OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, 150, 100, 0)); OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, 150, 100, 0)); }
        }

        [Fact]
        public void BaseFormPassesSizeAndMouseEventsOn()
        {
            using (var form = new TestForm { StartPosition = FormStartPosition.Manual, Size = new Size(280, 200) })
            {
                form.Show();
                Application.DoEvents();
                int sized = 0, pressed = 0;
                form.SizeChanged += (s, e) => sized++;
                form.MouseDown += (s, e) => pressed++;
                form.MouseUp += (s, e) => pressed++;
                form.Size = new Size(90, 90);
                Assert.Equal(1, sized);
                form.Press();
                Assert.Equal(2, pressed);
            }
        }
    }
}
