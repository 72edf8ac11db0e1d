using System.Drawing;
using System.Windows.Forms;

namespace WellaZa
{
    /// <summary>Flat button: accent-filled with white text (primary), or white with accent text and a border.</summary>
    internal class FlatButton : Button
    {
        bool primary = true;

        public FlatButton()
        {
            FlatStyle = FlatStyle.Flat;
            Cursor = Cursors.Hand;
            Font = new Font("Segoe UI Semibold", 9.75f);
            UseVisualStyleBackColor = false;
            Apply();
        }

        public bool Primary
        {
            get { return primary; }
            set { primary = value; Apply(); }
        }

        void Apply()
        {
            BackColor = primary ? Brand.Accent : Color.White;
            ForeColor = primary ? Color.White : Brand.Accent;
            FlatAppearance.BorderSize = primary ? 0 : 1;
            FlatAppearance.BorderColor = Brand.Line;
            FlatAppearance.MouseOverBackColor = primary ? Brand.Darker(Brand.Accent, 0.9) : Brand.Soft;
            FlatAppearance.MouseDownBackColor = primary ? Brand.Darker(Brand.Accent, 0.8) : Brand.Line;
        }
    }
}
