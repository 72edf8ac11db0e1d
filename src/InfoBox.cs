using System.Drawing;
using System.Windows.Forms;

namespace WellaZa
{
    /// <summary>A message area: hidden until a text is shown, multi-line, in the colour of the message.</summary>
    internal class InfoBox : Label
    {
        public InfoBox()
        {
            AutoSize = false;
            BackColor = Brand.Soft;
            Padding = new Padding(10, 6, 10, 6);
            Font = new Font("Segoe UI", 9.5f);
            Visible = false;
        }

        public void Show(string text, Color color)
        {
            Text = text;
            ForeColor = color;
            Visible = true;
        }

        public void Clear()
        {
            Text = "";
            Visible = false;
        }
    }
}
