using System.Linq;
using System.Drawing;
using System.Windows.Forms;

using PhoneControl;
using Xunit;

public class PhoneViewTests
{
    [Fact]
    public void OpensWithItsImagesAndButtonsSizedToThem()
    {
        using (Form form = new Form())
        {
            PhoneView view = new PhoneView();
            form.Controls.Add(view);
            form.Show();
            Control call = view.Controls["callBtn"];
            Control decline = view.Controls["declineBtn"];
            Assert.Equal(new Size(84, 35), call.Size);
            Assert.Equal(new Size(84, 35), decline.Size);
            Assert.All(view.Controls.OfType<PictureBox>(), icon => Assert.Equal(new Size(48, 39), icon.Image.Size));
            Assert.False(call.Enabled);
        }
    }
}
