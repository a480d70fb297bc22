/*
 * Paints a ProgressBar by hand as a black-bordered bar. Its fill width is proportional to Value
 * over Maximum, and its colour changes from green to yellow to red as Value rises past 33 and then
 * 66.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Peldenor.Bots.Controls
{
    internal class DamageBar : ProgressBar
    {
        private Pen _borderPen = new Pen(new SolidBrush(Color.Black));
        private Brush[] _barBrushes = new Brush[]{
            new SolidBrush(Color.Green), new SolidBrush(Color.Yellow), new SolidBrush(Color.Red) };

        public DamageBar()
        {
            SetStyle(ControlStyles.UserPaint, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Rectangle rect = ClientRectangle;
            // DrawRectangle draws one pixel past the given width and height, so both are reduced
            // by one to keep the border inside the control.
            rect.Width -= 1;
            rect.Height -= 1;
            e.Graphics.DrawRectangle(_borderPen, rect);
            
            Brush barBrush;
            // The thresholds apply to raw Value, not to a share of Maximum. For example, Value 50
            // picks yellow and Value 67 picks red.
            if (Value > 66)
            {
                barBrush = _barBrushes[2];
            }
            else if (Value > 33)
            {
                barBrush = _barBrushes[1];
            }
            else
            {
                barBrush = _barBrushes[0];
            }

            rect = ClientRectangle;
            rect.Inflate(-1, -1);
            // For example, a client width of 102 inflates to 100, and Value 25 with Maximum 100
            // fills 25 pixels.
            rect.Width = (int)(rect.Width * (float)Value / Maximum);
            e.Graphics.FillRectangle(barBrush, rect);
        }
    }
}
