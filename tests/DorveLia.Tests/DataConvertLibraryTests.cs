/*
 * Checks DataConvertLibrary's conversions between values and Modbus register bytes in both
 * directions, building inputs from known bit patterns or from the library's own output, so a round
 * trip must return the starting value.
 */
using System.Text;
using Xunit;

namespace DorveLia.Tests
{
    /// <summary>
    /// DataConvertLibrary の変換のテストです
    /// </summary>
    public class DataConvertLibraryTests
    {
        private readonly DataConvertLibrary DataConvert = new DataConvertLibrary();

        // 値からレジスタのバイト列へ（各ワードは上位バイトが先、32ビット値は下位ワードが先）
        [Fact]
        public void ValuesToRegisterBytes()
        {
            Assert.Equal(new byte[] { 0x12, 0x34 }, DataConvert.WordToByte(0x1234));
            // 3.25f = 0x40500000
            Assert.Equal(new byte[] { 0x00, 0x00, 0x40, 0x50 }, DataConvert.FloatToByte(3.25f));
            Assert.Equal(new byte[] { 0x56, 0x78, 0x12, 0x34 }, DataConvert.DecimaToByte(0x12345678));
            Assert.Equal(new byte[] { 0x0B, 0xC4 }, DataConvert.ByteSwap(new byte[] { 0xC4, 0x0B }));
        }

        // レジスタのバイト列から値へ
        [Fact]
        public void RegisterBytesToValues()
        {
            byte[] FloatBytes = new byte[6];
            // The float is placed at offset 2 of a six-byte buffer, so the read checks that
            // ByteToFloat uses its offset argument.
            DataConvert.FloatToByte(3.25f).CopyTo(FloatBytes, 2);
            Assert.Equal(3.25f, DataConvert.ByteToFloat(FloatBytes, 2));

            Assert.Equal(-123456, DataConvert.ByteToDecimal(DataConvert.DecimaToByte(-123456), 0));
            // The pair reads back as 65534 rather than -2, so the high byte comes first and the
            // result is not sign-extended.
            Assert.Equal(0xFFFE, DataConvert.ByteToInt16(0xFF, 0xFE));

            // 各ワードの2文字は入れ替わる
            Assert.Equal("ABCD", DataConvert.ByteToText(Encoding.ASCII.GetBytes("xBADC"), 1, 5));
            // 奇数長は (byte)20 を補って偶数にする
            Assert.Equal("AB\u0014C", DataConvert.ByteToText(Encoding.ASCII.GetBytes("BAC"), 0, 3));
        }
    }
}
