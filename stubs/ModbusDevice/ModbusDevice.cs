// スタンドイン：Modbus RTU スレーブ機器の代役です（実機ではありません）。
// DorveLia のテストと例のために、シリアルポート（socat の擬似端末）の片側で
// 03・04・16 の要求に応答します。
// 起動：dotnet run --project stubs/ModbusDevice -- PORT [ADDRESS [INPUT-VALUES...]]
using System;
using System.IO.Ports;

namespace DorveLia.Stubs
{
    /// <summary>
    /// Modbus RTU スレーブ機器の代役です
    /// </summary>
    public class ModbusDevice
    {
        #region メンバ変数
        private const int m_RegisterCount = 100;                            // レジスタ数（レジスタNo 1～100）
        private ushort[] m_HoldingRegisters = new ushort[m_RegisterCount];  // 保持レジスタ
        private ushort[] m_InputRegisters = new ushort[m_RegisterCount];    // 入力レジスタ
        private int m_DeviceAddress = 1;                                    // デバイスアドレス
        private SerialPort m_SerialPort = new SerialPort();
        #endregion

        public static void Main(string[] args)
        {
            ModbusDevice Device = new ModbusDevice();

            // 引数：ポート名、デバイスアドレス、入力レジスタ値（レジスタNo 1 から）
            Device.m_SerialPort.PortName = args[0];
            if (args.Length > 1) Device.m_DeviceAddress = int.Parse(args[1]);
            for (int i = 2; i < args.Length; i++)
            {
                Device.m_InputRegisters[i - 2] = ushort.Parse(args[i]);
            }

            Device.m_SerialPort.Open();
            Console.WriteLine("ModbusDevice: " + args[0] + " address " + Device.m_DeviceAddress + " ready");
            Device.Run();
        }

        #region 通信処理
        /// <summary>
        /// 要求フレームを受信し、応答を返し続けます
        /// </summary>
        private void Run()
        {
            byte[] Frame = new byte[9 + 255];

            // Frames are split by reading the length that each function code implies, with no
            // timing of the RTU silent interval the Modbus specification uses to separate frames.
            while (true)
            {
                // デバイスアドレス、ファンクションコード
                ReadBytes(Frame, 0, 2);

                int FrameLength;
                if (Frame[1] == 3 || Frame[1] == 4)
                {
                    FrameLength = 8;
                    ReadBytes(Frame, 2, FrameLength - 2);
                }
                else if (Frame[1] == 16)
                {
                    // レジスタ開始番号、レジスタ個数、バイト数まで読んでから残りを読む
                    ReadBytes(Frame, 2, 5);
                    FrameLength = 9 + Frame[6];
                    ReadBytes(Frame, 7, FrameLength - 7);
                }
                else
                {
                    // 対応しないファンクションコードは読み捨てる
                    m_SerialPort.DiscardInBuffer();
                    // An unsupported function code gets no reply here, whereas the Modbus
                    // specification has a slave answer it with exception code 01.
                    continue;
                }

                // 他のデバイスアドレス宛て、または CRC 不正の場合は応答しない
                byte[] Crc = CRC_Make(Frame, FrameLength - 2);
                if (Frame[0] != m_DeviceAddress ||
                    Frame[FrameLength - 2] != Crc[0] || Frame[FrameLength - 1] != Crc[1])
                {
                    continue;
                }

                byte[] Response = Answer(Frame);
                byte[] Send = new byte[Response.Length + 2];
                Response.CopyTo(Send, 0);
                CRC_Make(Response, Response.Length).CopyTo(Send, Response.Length);
                m_SerialPort.Write(Send, 0, Send.Length);
            }
        }

        /// <summary>
        /// 要求フレームに対する応答（CRC を除く）を作成します
        /// </summary>
        /// <param name="Frame">要求フレーム</param>
        /// <returns>応答フレーム（CRC を除く）</returns>
        private byte[] Answer(byte[] Frame)
        {
            int RegisterAddress = (Frame[2] << 8) | Frame[3];
            int RegisterQuantity = (Frame[4] << 8) | Frame[5];

            // レジスタ範囲外：例外コード 02（不正データアドレス）
            if (RegisterAddress + RegisterQuantity > m_RegisterCount)
            {
                // Only the address range is checked: a quantity of 0 passes and gets an empty
                // normal reply here, while the Modbus specification answers it with exception code
                // 03.
                return new byte[] { Frame[0], (byte)(Frame[1] | 0x80), 2 };
            }

            #region #16 Preset Multiple Registers
            if (Frame[1] == 16)
            {
                for (int i = 0; i < RegisterQuantity; i++)
                {
                    m_HoldingRegisters[RegisterAddress + i] = (ushort)((Frame[7 + i * 2] << 8) | Frame[8 + i * 2]);
                }
                // アドレスと個数をそのまま返す
                return new byte[] { Frame[0], Frame[1], Frame[2], Frame[3], Frame[4], Frame[5] };
            }
            #endregion

            #region #03 Read Holding Registers / #04 Read Input Registers
            ushort[] Registers = Frame[1] == 3 ? m_HoldingRegisters : m_InputRegisters;
            byte[] Response = new byte[3 + RegisterQuantity * 2];
            Response[0] = Frame[0];
            Response[1] = Frame[1];
            Response[2] = (byte)(RegisterQuantity * 2);
            for (int i = 0; i < RegisterQuantity; i++)
            {
                Response[3 + i * 2] = (byte)(Registers[RegisterAddress + i] >> 8);
                Response[4 + i * 2] = (byte)Registers[RegisterAddress + i];
            }
            return Response;
            #endregion
        }

        /// <summary>
        /// 指定バイト数を受信するまで待ちます
        /// </summary>
        private void ReadBytes(byte[] Buffer, int Offset, int Count)
        {
            while (Count > 0)
            {
                int ReadCount = m_SerialPort.Read(Buffer, Offset, Count);
                Offset += ReadCount;
                Count -= ReadCount;
            }
        }

        /// <summary>
        /// Modbus の CRC（下位バイトが先）を作成します
        /// </summary>
        private static byte[] CRC_Make(byte[] ByteData, int DataNumber)
        {
            int ClfCRC = 0xFFFF;
            for (int CntUp = 0; CntUp < DataNumber; CntUp++)
            {
                ClfCRC ^= ByteData[CntUp];
                for (int bitLoop = 0; bitLoop < 8; bitLoop++)
                {
                    ClfCRC = (ClfCRC & 1) == 1 ? (ClfCRC >> 1) ^ 0xA001 : ClfCRC >> 1;
                }
            }
            return new byte[] { (byte)ClfCRC, (byte)(ClfCRC >> 8) };
        }
        #endregion
    }
}
