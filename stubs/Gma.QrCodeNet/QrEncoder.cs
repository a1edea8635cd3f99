// Stand-in for the QrCode.Net library (namespace Gma.QrCodeNet.Encoding), whose package is not served:
// the members Tiger/src/Jalmevik/Forest/QRCode.cs uses, encoding through QRCoder (NuGet QRCoder 1.8.1).
using QRCoder;

namespace Gma.QrCodeNet.Encoding
{
	public enum ErrorCorrectionLevel { L, M, Q, H }

	/// <summary>QR 编码器：把文本编成模块矩阵（不含静区）</summary>
	public class QrEncoder
	{
		private readonly ErrorCorrectionLevel _level;

		public QrEncoder(ErrorCorrectionLevel level)
		{
			_level = level;
		}

		/// <summary>编码成功返回 true；内容超出所选纠错级别的容量时返回 false</summary>
		public bool TryEncode(string content, out QrCode qrCode)
		{
			qrCode = null;
			try
			{
				using (QRCodeGenerator gen = new QRCodeGenerator())
				using (QRCodeData data = gen.CreateQrCode(content, (QRCodeGenerator.ECCLevel)(int)_level))
				{
					// QRCoder 的矩阵四周各带 4 个模块的静区，这里去掉
					int width = data.ModuleMatrix.Count - 8;
					BitMatrix m = new BitMatrix(width);
					for (int y = 0; y < width; y++)
						for (int x = 0; x < width; x++)
							m[x, y] = data.ModuleMatrix[y + 4][x + 4];
					qrCode = new QrCode(m);
				}
				return true;
			}
			catch (QRCoder.Exceptions.DataTooLongException)
			{
				return false;
			}
		}
	}

	public class QrCode
	{
		public QrCode(BitMatrix matrix)
		{
			Matrix = matrix;
		}

		public BitMatrix Matrix { get; private set; }
	}

	/// <summary>方形模块矩阵，true 为深色模块</summary>
	public class BitMatrix
	{
		private readonly bool[,] _bits;

		public BitMatrix(int width)
		{
			_bits = new bool[width, width];
		}

		public int Width { get { return _bits.GetLength(0); } }

		public bool this[int x, int y]
		{
			get { return _bits[x, y]; }
			set { _bits[x, y] = value; }
		}
	}
}
