using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Agenda
{
	public static class IconFactory
	{
		public static readonly Bitmap PlainIcon = IconFactory.CreateIcon(Theme.InfoText, false, 20);

		public static readonly Bitmap CheckIcon = IconFactory.CreateIcon(Theme.SuccessText, true, 20);

		public static readonly Bitmap EmptyIcon = new Bitmap(1, 1);

		/// <summary>
		/// Draws a tray-style icon on a num-by-num bitmap: a check mark when flag is true,
		/// otherwise a down arrow. Coordinates are fractions of num, so num 20 puts the tray bottom
		/// at y 17.2.
		/// </summary>
		public static Bitmap CreateIcon(Color color, bool flag, int num = 20)
		{
			int val = num;
			Bitmap bitmap = new Bitmap(val, val);
			int num2 = val;
			Graphics graphics = Graphics.FromImage(bitmap);
			try
			{
				graphics.SmoothingMode = SmoothingMode.AntiAlias;
				// Stroke width scales with size but never drops below 2 pixels, so num 40 gives 4
				// and num 20 gives 2.
				Pen pen = new Pen(color, Math.Max(2f, (float)num2 / 10f));
				pen.StartCap = LineCap.Round;
				pen.EndCap = LineCap.Round;
				pen.LineJoin = LineJoin.Round;
				using (Pen pen2 = pen)
				{
					if (flag)
					{
						graphics.DrawLines(pen2, new PointF[]
						{
							new PointF(0.2f * (float)num2, 0.45f * (float)num2),
							new PointF(0.42f * (float)num2, 0.66f * (float)num2),
							new PointF(0.82f * (float)num2, 0.18f * (float)num2)
						});
					}
					else
					{
						graphics.DrawLine(pen2, new PointF(0.5f * (float)num2, 0.12f * (float)num2), new PointF(0.5f * (float)num2, 0.6f * (float)num2));
						graphics.DrawLines(pen2, new PointF[]
						{
							new PointF(0.28f * (float)num2, 0.4f * (float)num2),
							new PointF(0.5f * (float)num2, 0.62f * (float)num2),
							new PointF(0.72f * (float)num2, 0.4f * (float)num2)
						});
					}
					// The open tray outline is drawn under both symbols.
					graphics.DrawLines(pen2, new PointF[]
					{
						new PointF(0.14f * (float)num2, 0.7f * (float)num2),
						new PointF(0.14f * (float)num2, 0.86f * (float)num2),
						new PointF(0.86f * (float)num2, 0.86f * (float)num2),
						new PointF(0.86f * (float)num2, 0.7f * (float)num2)
					});
				}
			}
			finally
			{
				if (graphics != null)
				{
					graphics.Dispose();
				}
			}
			return bitmap;
		}
	}
}
