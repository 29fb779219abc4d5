/*
 * A flat button that paints itself: a solid rectangle in Fill with centred text, using a faded
 * fill and grey text when disabled.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SolriRix
{
    sealed class NiceButton : Button
    {
        internal Color Fill;
        internal NiceButton() { FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0; ForeColor = Color.White; Height = 40; Cursor = Cursors.Hand; }
        protected override void OnPaint(PaintEventArgs e)
        {
            // Clearing with the parent's background keeps the edges matching the surrounding
            // surface.
            e.Graphics.Clear(Parent != null ? Parent.BackColor : BackColor);
            // An alpha of 90 out of 255 gives the disabled look.
            using (var b = new SolidBrush(Enabled ? Fill : Color.FromArgb(90, Fill))) e.Graphics.FillRectangle(b, ClientRectangle);
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Enabled ? ForeColor : Color.FromArgb(150, 155, 175), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}
