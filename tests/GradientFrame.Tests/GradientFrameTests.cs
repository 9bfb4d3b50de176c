using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace GradientFrame.Tests
{
    public class GradientFrameTests
    {
        // On a shown form the frame paints its rounded outline with the gradient from the first
        // colour (top) to the second (bottom) at 90 degrees; the corners outside the outline stay
        // the control's background.
        [Fact]
        public void PaintsGradientOnForm()
        {
            using (var form = new Form { ClientSize = new Size(120, 120) })
            {
                var frame = new global::GradientFrame.GradientFrame { Dock = DockStyle.Fill, FirstColor = Color.Red, SecondColor = Color.Blue, BackColor = Color.Lime };
                form.Controls.Add(frame);
                form.Show();
                Application.DoEvents();

                using (var bmp = new Bitmap(frame.Width, frame.Height))
                {
                    frame.DrawToBitmap(bmp, new Rectangle(0, 0, frame.Width, frame.Height));
                    Color top = bmp.GetPixel(60, 6), bottom = bmp.GetPixel(60, 112), corner = bmp.GetPixel(0, 0);
                    Assert.True(top.R > 200 && top.B < 60, "top " + top);
                    Assert.True(bottom.B > 200 && bottom.R < 60, "bottom " + bottom);
                    Assert.Equal(Color.Lime.ToArgb(), corner.ToArgb());
                }
                form.Close();
            }
        }
    }
}
