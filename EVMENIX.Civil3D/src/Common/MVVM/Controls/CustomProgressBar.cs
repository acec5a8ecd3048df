/*
 * Draws a WinForms progress bar by hand: first a fill across the whole client area in the channel
 * colour, then a left-aligned fill whose width is Value's share of Maximum. Both colours start
 * from the shared theme and can be changed in the designer or at run time, and each change
 * repaints the bar.
 */
using EVMENIX.Civil3D.Common.Theme;
using System.Drawing;
using System.Windows.Forms;

namespace EVMENIX.Civil3D.Common.MVVM.Controls
{
    public class CustomProgressBar : ProgressBar
    {
        /// <summary>
        /// Visible serialization lets the designer write this colour into the form's generated
        /// code, so a colour picked at design time survives a rebuild.
        /// </summary>
        [System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Visible)]
        public Color ChannelColor
        {
            get => channelColor;
            set
            {
                channelColor = value;
                this.Invalidate(); // Forces redraw when changed
            }
        }

        [System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Visible)]
        public Color SliderColor
        {
            get => sliderColor;
            set
            {
                sliderColor = value;
                this.Invalidate(); // Forces redraw when changed
            }
        }

        private Color channelColor = AppColors.ProgressBar.Channel;
        private Color sliderColor = AppColors.Primary;

        public CustomProgressBar()
        {
            // UserPaint makes the control call OnPaint instead of letting the system draw the bar;
            // the other two styles skip the separate background erase and paint through an
            // off-screen buffer, which keeps frequent updates from flickering.
            this.SetStyle(ControlStyles.UserPaint, true);
            this.SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            this.SetStyle(ControlStyles.DoubleBuffer, true);

            channelColor = AppColors.ProgressBar.Channel;
            sliderColor = AppColors.Primary;
            this.BackColor = AppColors.ProgressBar.Background;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Rectangle rect = this.ClientRectangle;
            Graphics g = e.Graphics;

            // Draw the channel background
            using (SolidBrush brush = new SolidBrush(channelColor))
            {
                g.FillRectangle(brush, rect);
            }

            // Draw the progress slider
            if (this.Value > 0)
            {
                // The division is done in double so it doesn't truncate to zero: a 200-pixel-wide
                // bar with Value 30 and Maximum 100 gets a 60-pixel slider.
                Rectangle sliderRect = new Rectangle(rect.X, rect.Y,
                    (int)(rect.Width * ((double)Value / Maximum)), rect.Height);

                using (SolidBrush brush = new SolidBrush(sliderColor))
                {
                    g.FillRectangle(brush, sliderRect);
                }
            }
        }
    }
}
