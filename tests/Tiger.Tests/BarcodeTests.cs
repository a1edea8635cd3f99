/*
 * Checks Jalmevik's to_Barcode string extension: two eight-digit numbers become BMP files of
 * height 40 with equal sizes but different bars, and empty text writes no file at all.
 */
using System;
using System.IO;
using Jalmevik;
using Xunit;

public class BarcodeTests
{
    [Fact]
    public void coupon_number_to_barcode_bmp_and_empty_text_writes_none()
    {
        // A new GUID folder keeps runs apart; the finally block removes it.
        string dir = Path.Combine(Path.GetTempPath(), "tiger_bc" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            string a = Path.Combine(dir, "a.bmp"), b = Path.Combine(dir, "b.bmp"), c = Path.Combine(dir, "c.bmp");
            "12345678".to_Barcode(a, 200);
            "87654321".to_Barcode(b, 200);
            "".to_Barcode(c, 200);
            byte[] ba = File.ReadAllBytes(a), bb = File.ReadAllBytes(b);
            Assert.Equal("BM", System.Text.Encoding.ASCII.GetString(ba, 0, 2));
            // Offset 22 in a BMP file is the signed height field of its info header.
            Assert.Equal(40, BitConverter.ToInt32(ba, 22));     // the height to_Barcode asks for
            Assert.Equal(ba.Length, bb.Length);                 // same length of text, other bars
            Assert.NotEqual(Convert.ToBase64String(ba), Convert.ToBase64String(bb));
            Assert.False(File.Exists(c));
        }
        finally { Directory.Delete(dir, true); }
    }
}
