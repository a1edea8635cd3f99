// Stand-in for the QrCode.Net library (namespace Gma.QrCodeNet.Encoding.Windows.Render), whose package is not
// served: renders a Gma.QrCodeNet.Encoding.BitMatrix to an image with System.Drawing.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Gma.QrCodeNet.Encoding.Windows.Render
{
	public enum QuietZoneModules { Zero = 0, Two = 2, Four = 4 }

	/// <summary>图像边长 CodeWidth 像素，每个模块 ModuleSize 像素，四周留 QuietZoneModules 个模块的静区</summary>
	public class DrawingSize
	{
		public DrawingSize(int moduleSize, int codeWidth, QuietZoneModules quietZoneModules)
		{
			ModuleSize = moduleSize;
			CodeWidth = codeWidth;
			QuietZoneModules = quietZoneModules;
		}

		public int ModuleSize { get; private set; }
		public int CodeWidth { get; private set; }
		public QuietZoneModules QuietZoneModules { get; private set; }
	}

	public interface ISizeCalculation
	{
		DrawingSize GetSize(int matrixWidth);
	}

	public class GraphicsRenderer
	{
		private readonly ISizeCalculation _size;

		public GraphicsRenderer(ISizeCalculation sizeCalculation)
		{
			_size = sizeCalculation;
		}

		/// <summary>
		/// 按 ISizeCalculation 给出的尺寸画出矩阵并以 imageFormat 写入 stream。
		/// 模块放不下时缩小模块尺寸（至少 1 像素），码居中。
		/// </summary>
		public void WriteToStream(BitMatrix matrix, ImageFormat imageFormat, Stream stream)
		{
			DrawingSize size = _size.GetSize(matrix.Width);
			int quiet = (int)size.QuietZoneModules;
			int modules = matrix.Width + 2 * quiet;
			int module = Math.Max(1, Math.Min(size.ModuleSize, size.CodeWidth / modules));
			int offset = (size.CodeWidth - modules * module) / 2 + quiet * module;
			using (Bitmap bmp = new Bitmap(size.CodeWidth, size.CodeWidth))
			{
				using (Graphics g = Graphics.FromImage(bmp))
				{
					g.Clear(Color.White);
					for (int y = 0; y < matrix.Width; y++)
						for (int x = 0; x < matrix.Width; x++)
							if (matrix[x, y]) g.FillRectangle(Brushes.Black, offset + x * module, offset + y * module, module, module);
				}
				bmp.Save(stream, imageFormat);
			}
		}
	}
}
