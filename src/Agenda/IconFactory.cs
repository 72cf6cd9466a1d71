using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Agenda
{
	public static class IconFactory
	{
		public static readonly Bitmap DownloadIcon = IconFactory.CreateIcon(Theme.InfoText, false, 20);

		public static readonly Bitmap CheckIcon = IconFactory.CreateIcon(Theme.SuccessText, true, 20);

		public static readonly Bitmap EmptyIcon = new Bitmap(1, 1);

		/// <summary>
		/// Draws a tray-style icon on a size-by-size bitmap: a check mark when checkMark is true,
		/// otherwise a down arrow. Coordinates are fractions of size, so size 20 puts the tray bottom
		/// at y 17.2.
		/// </summary>
		public static Bitmap CreateIcon(Color color, bool checkMark, int size = 20)
		{
			Bitmap bitmap = new Bitmap(size, size);
			Graphics graphics = Graphics.FromImage(bitmap);
			try
			{
				graphics.SmoothingMode = SmoothingMode.AntiAlias;
				// Stroke width scales with size but never drops below 2 pixels, so size 40 gives 4
				// and size 20 gives 2.
				Pen pen = new Pen(color, Math.Max(2f, size / 10f));
				pen.StartCap = LineCap.Round;
				pen.EndCap = LineCap.Round;
				pen.LineJoin = LineJoin.Round;
				using (Pen pen2 = pen)
				{
					if (checkMark)
					{
						graphics.DrawLines(pen2, new PointF[]
						{
							new PointF(0.2f * size, 0.45f * size),
							new PointF(0.42f * size, 0.66f * size),
							new PointF(0.82f * size, 0.18f * size)
						});
					}
					else
					{
						graphics.DrawLine(pen2, new PointF(0.5f * size, 0.12f * size), new PointF(0.5f * size, 0.6f * size));
						graphics.DrawLines(pen2, new PointF[]
						{
							new PointF(0.28f * size, 0.4f * size),
							new PointF(0.5f * size, 0.62f * size),
							new PointF(0.72f * size, 0.4f * size)
						});
					}
					// The open tray outline is drawn under both symbols.
					graphics.DrawLines(pen2, new PointF[]
					{
						new PointF(0.14f * size, 0.7f * size),
						new PointF(0.14f * size, 0.86f * size),
						new PointF(0.86f * size, 0.86f * size),
						new PointF(0.86f * size, 0.7f * size)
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
