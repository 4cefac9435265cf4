/*
 * Converts between 16-bit-word byte layouts and .NET values: floats, 32-bit integers, text and
 * words. Each word is high byte first, and the 32-bit conversions put the low word before the high
 * word. Each To-Byte method writes the layout that its matching Byte-To method reads back. The
 * reordering assumes BitConverter runs little-endian. The class holds no state.
 */
using System;
using System.Collections.Generic;
using System.Text;


namespace DorveLia
{
    /// <summary>
    /// バッファー変換に関するクラスです
    /// </summary>
    public class DataConvertLibrary
    {
        /// <summary>
        /// バイナリデータをIEEE-754形式の浮動小数点数に変換します
        /// </summary>
        /// <param name="ByteData">変換対象のバイナリデータ</param>
        /// <param name="StartPoint">変換対象の開始位置</param>
        /// <returns>引数で指定したバイナリデータを変換して取得できた浮動小数点数</returns>
        public float ByteToFloat(byte[] ByteData, int StartPoint)
        {
            //floatへのデータの並び順に修正
            byte[] o_clsSwObject = new byte[] { ByteData[StartPoint + 1], ByteData[StartPoint], 
                ByteData[StartPoint + 3], ByteData[StartPoint + 2] };

            // Float値へ変換
            Single f_clfData = BitConverter.ToSingle(o_clsSwObject, 0);

            // Reading b1,b0,b3,b2 little-endian makes b2 b3 the high word and b0 b1 the low word.
            // StartPoint+3 must lie inside ByteData or the indexing throws.
            return f_clfData;
        }
        /// <summary>
        /// バイナリデータを整数に変換します
        /// </summary>
        /// <param name="ByteData">変換対象のバイナリデータ</param>
        /// <param name="StartPoint">変換対象の開始位置</param>
        /// <returns>引数で指定したバイナリデータを変換して取得できた整数</returns>
        public int ByteToDecimal(byte[] ByteData, int StartPoint)
        {
            //Intへのデータの並び順に修正
            string StrBufferData;

            // The hex string is built most significant byte first. For bytes 00 01 00 02 at
            // StartPoint it is "00020001", which gives 131073.
            StrBufferData = ByteData[StartPoint + 2].ToString("X2") + ByteData[StartPoint + 3].ToString("X2")
                + ByteData[StartPoint].ToString("X2") + ByteData[StartPoint + 1].ToString("X2");


            // int値へ変換
            int i_clsiData = Int32.Parse(StrBufferData,
                    System.Globalization.NumberStyles.HexNumber);

            // With HexNumber, an eight-digit string whose first digit is 8 or above parses as a
            // negative two's-complement value, so "FFFFFFFF" gives -1.
            return i_clsiData;

        }
        /// <summary>
        /// バイナリデータを文字列に変換します
        /// </summary>
        /// <param name="ByteData">変換対象のバイナリデータ配列</param>
        /// <param name="StartPoint">変換対象の開始位置</param>
        /// <param name="EndPoint">変換対象の終了位置</param>
        /// <returns>引数で指定バイナリデータを変換して取得できた文字列</returns>
        public string ByteToText(byte[] ByteData, int StartPoint, int EndPoint)
        {

            // EndPoint is exclusive, so StartPoint 4 and EndPoint 9 take indexes 4 to 8. Equal
            // points give an empty string, and a smaller EndPoint gives a negative array size that
            // throws.
            int i_ClfDataLength = EndPoint - StartPoint;
            int i_Count = 0;
            byte[] by_CnvObject = new byte[i_ClfDataLength];  //変換用
            byte by_Hi = 0, by_Lo = 0;
            string st_Object = "";
            string st_SendObject = "";

            // 順番入替（配列内データ）
            for (int i = StartPoint; i < EndPoint; i++)
            {
                by_CnvObject[i_Count] = ByteData[i];
                i_Count = i_Count + 1;
            }

            // 2バイトの数（システム側で2で割って使っている）
            if (by_CnvObject.Length % 2 != 0)
            {

                // An odd count is padded with one byte of value 20, so the pair loop never reads
                // past the end. Five bytes become six.
                by_CnvObject.CopyTo(by_CnvObject = new byte[by_CnvObject.Length + 1], 0);
                by_CnvObject[by_CnvObject.Length - 1] = (byte)20;
            }

            // 配列の後ろと前24/10/17（システム側でこの方法を採用しているので、おかしいのかもしれないが変更しない）
            for (int i = 0; i < by_CnvObject.Length; i += 2)
            {
                // The second byte of each pair is emitted first, so 'B','A' gives "AB". Each byte
                // becomes the char with the same numeric code, and no encoding is applied.
                by_Hi = by_CnvObject[i + 1];
                by_Lo = by_CnvObject[i];

                 st_Object = ((char)by_Hi).ToString() + ((char)by_Lo).ToString();
                st_SendObject += st_Object;
            }

            return st_SendObject;
        }
        /// <summary>
        /// Byte型2バイトを整数に変換します
        /// </summary>
        /// <param name="HiByte">変換対象のBYte配列 上位側</param>
        /// <param name="LoByte">変換対象のByte配列 下位側</param>
        /// <returns></returns>
        public int ByteToInt16(byte HiByte, byte LoByte)
        {
            //Intへのデータの並び順に修正
            string StrBufferData = HiByte.ToString("X2") + LoByte.ToString("X2");

            // int値へ変換
            int i_clsiData = Int32.Parse(StrBufferData,
                    System.Globalization.NumberStyles.HexNumber);

            // The result is HiByte*256+LoByte, so it always lies between 0 and 65535. For example,
            // 0x12 and 0x34 give 4660.
            return i_clsiData;


        }


        /// <summary>
        /// 数値をバイナリデータに変換します
        /// </summary>
        /// <param name="WordData">変換対象の整数</param>
        /// <returns>Byte配列2</returns>
        public byte[] WordToByte(uint WordData)
        {
            // Only the low 16 bits survive. GetBytes puts them in elements 0 and 1, and the swap
            // returns high then low, so 0x1234 and 0x00011234 both give 12 34.
            byte[] o_clsCnvObject;

            // byte型に変換
            o_clsCnvObject = BitConverter.GetBytes(WordData);

            // 順番入替（配列内データ）
            byte[] o_clsSwObject = new byte[] { o_clsCnvObject[1], o_clsCnvObject[0] };

            return o_clsSwObject;
        }
        /// <summary>
        /// 浮動小数点数をバイナリデータに変換します
        /// </summary>
        /// <param name="FloatData">変換対象の浮動小数点数</param>
        /// <returns>Byte配列4</returns>
        public byte[] FloatToByte(float FloatData)
        {
            // This reverses ByteToFloat: the float's little-endian bytes b0..b3 are returned as
            // b1,b0,b3,b2.
            byte[] o_clsCnvObject;

            // byte型に変換
            o_clsCnvObject = BitConverter.GetBytes(FloatData);

            // 順番入替（配列内データ）
            byte[] o_clsSwObject = new byte[] { o_clsCnvObject[1], o_clsCnvObject[0], 
                o_clsCnvObject[3], o_clsCnvObject[2] };

            return o_clsSwObject;
        }
        /// <summary>
        /// 整数をバイナリデータに変換します
        /// </summary>
        /// <param name="DecimalData">変換対象の整数</param>
        /// <returns>Byte配列4</returns>
        public byte[] DecimaToByte(int DecimalData)
        {
            // This reverses ByteToDecimal: 131073 comes out of GetBytes as 01 00 02 00 and is
            // returned as 00 01 00 02.
            byte[] o_clsCnvObject;

            // byte型に変換
            o_clsCnvObject = BitConverter.GetBytes(DecimalData);

            // 順番入替（配列内データ）
            byte[] o_clsSwObject = new byte[] { o_clsCnvObject[1], o_clsCnvObject[0], 
                o_clsCnvObject[3], o_clsCnvObject[2] };

            return o_clsSwObject;
        }
        /// <summary>
        /// 2バイトの配列を入れ替えます
        /// </summary>
        /// <param name="SwapData">入れ替えるByte配列（要素数2）</param>
        /// <returns>入れ替えて処理が終了わった配列</returns>
        public byte[] ByteSwap(byte[] SwapData)
        {

            // 順番入替（配列内データ）
            byte ByteBuffer;

            // The swap works in place on the caller's array, which is also what is returned. Only
            // elements 0 and 1 are touched, and an array shorter than two throws.
            ByteBuffer = SwapData[0];
            SwapData[0] = SwapData[1];
            SwapData[1] = ByteBuffer;

            return SwapData;
        }


    }
}
