using System;
using System.Drawing;
using System.Windows.Forms;

namespace Drarotro.Platform.WebInstaller.Core 
{
	/// <summary>
	/// Progress bar that paints its own progress.
	/// </summary>
	public class NewProgressBar : System.Windows.Forms.ProgressBar 
	{
		/// <summary>
		/// UserPaint makes the control draw through OnPaint instead of the native progress bar.
		/// </summary>
		public NewProgressBar()
		{
			// Use Control Style, so the BackgroundPaint & Paint events are got
			this.SetStyle(ControlStyles.UserPaint,true);

		}

		/// <summary>
		/// Override the OnPaintBackground method and do nothing
		/// so no background is drawn when painting progress bar
		/// </summary>
		/// <param name="pevent">The default PaintEventArgs, not used here</param>
		protected override void OnPaintBackground(System.Windows.Forms.PaintEventArgs pevent)
		{
			// Do nothing, painting is done from OnPaint override
		}
		
		/// <summary>
		/// Override the OnPaint method to get a custom drawed ProgressBar
		/// </summary>
		/// <param name="e">PaintEventArgs used as Graphics when painting</param>
		protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
		{
			System.Drawing.SolidBrush DrawBrush = null;
			try
			{
				if (e == null)
				{
					throw new ArgumentNullException("e");
				}

				using (Image offscreenImage = new Bitmap(this.Width, this.Height))
				{
					using (Graphics offscreenGraphics = Graphics.FromImage(offscreenImage))
					{
						Rectangle rect = new Rectangle(0, 0, this.Width, this.Height);
						if (ProgressBarRenderer.IsSupported) ProgressBarRenderer.DrawHorizontalBar(offscreenGraphics, rect);
						// Shrinking by 2 on each side leaves a 2-pixel border, which is why the
						// fill starts at (2, 2). A 100x20 bar gets a 96x16 area.
						rect.Inflate(new Size(-2, -2)); // shrink
						// Double division keeps the fraction: Value 30 of Maximum 100 on a
						// 96-pixel area gives 28 pixels, with 28.8 truncated.
						rect.Width = (int)(rect.Width * ((double)Value / (double)Maximum));
						if (rect.Width == 0) rect.Width = 1; // Can't draw rec with width of 0

						DrawBrush = new System.Drawing.SolidBrush(this.ForeColor); // Color of progress
						offscreenGraphics.FillRectangle(DrawBrush, 2, 2, rect.Width, rect.Height);

						e.Graphics.DrawImage(offscreenImage, 0, 0);
					}
				}
			}
			finally
			{
				// Runs even when drawing throws, so the brush is always released.
				if (DrawBrush != null)
				{
					DrawBrush.Dispose();
					DrawBrush = null;
				}
			}
		}
	}
}
