using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Gma.QrCodeNet.Encoding.Windows.Render;

namespace Jalmevik.Forest
{
	public static class Util
	{
		public static void qrcodetopngstream(string code, int width, System.IO.Stream stream)
		{
			var qrEncoder = new Gma.QrCodeNet.Encoding.QrEncoder(Gma.QrCodeNet.Encoding.ErrorCorrectionLevel.H);
			Gma.QrCodeNet.Encoding.QrCode qrCode;
			// Error correction level H tolerates the most damage to the code, but it also gives
			// the lowest capacity, so long text can fail to encode.
			if (!qrEncoder.TryEncode(code, out qrCode)) throw new Exception("(1546)");

			// The requested width is raised to at least the module count, so each module is at
			// least one pixel wide.
			var render = new Gma.QrCodeNet.Encoding.Windows.Render.GraphicsRenderer(new FixedWidthSizeCalculation(Math.Max(width, qrCode.Matrix.Width)));

			render.WriteToStream(qrCode.Matrix, ImageFormat.Png, stream);


		}
	}



	internal class FixedWidthSizeCalculation : Gma.QrCodeNet.Encoding.Windows.Render.ISizeCalculation
	{
		private int _width;
		public FixedWidthSizeCalculation() : this(240)
		{
		}
		public FixedWidthSizeCalculation(int width)
		{
			_width = width;
		}
		public DrawingSize GetSize(int width)
		{
			// The width argument is the module count; the module size is reduced so the modules fit
			// the fixed width set in the constructor, with no quiet zone around the code.
			return new DrawingSize(Math.Max(1, Math.Min(5, _width / width)), _width, Gma.QrCodeNet.Encoding.Windows.Render.QuietZoneModules.Zero);
		}
	}
}
