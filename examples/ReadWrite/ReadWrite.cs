// DorveLia の使用例：保持レジスタ 1-2 に浮動小数点数を書き込み（16）、読み戻し（03）、
// 入力レジスタ 1-3 を読み取ります（04）。
// 起動：dotnet run --project examples/ReadWrite -- PORT
using System;
using System.IO.Ports;
using System.Threading;

namespace DorveLia.Examples
{
    public class ReadWrite
    {
        public static void Main(string[] args)
        {
            DorveLia Modbus = new DorveLia();
            DataConvertLibrary DataConvert = new DataConvertLibrary();
            // Done is an auto-reset event that each handler sets once per reply or error, so each
            // Wait consumes one signal and the three requests run strictly one after another.
            AutoResetEvent Done = new AutoResetEvent(false);

            Modbus.DataReceived += (FunctionCode, RegisterNo, RegisterQuantity, RegisterValue) =>
            {
                if (FunctionCode == 3)
                {
                    // For function 03, RegisterValue holds the bytes of the two registers read, so
                    // with a device that stores written registers the 12.5f written by function 16
                    // decodes back as 12.5.
                    Console.WriteLine("holding registers 1-2: " + DataConvert.ByteToFloat(RegisterValue, 0));
                }
                else if (FunctionCode == 4)
                {
                    for (int i = 0; i < RegisterQuantity; i++)
                    {
                        // Each register takes two bytes in RegisterValue, with the high byte
                        // first, so register RegisterNo + i is at offsets i * 2 and i * 2 + 1.
                        Console.WriteLine("input register " + (RegisterNo + i) + ": "
                            + DataConvert.ByteToInt16(RegisterValue[i * 2], RegisterValue[i * 2 + 1]));
                    }
                }
                Done.Set();
            };
            Modbus.ErrorReceived += (ErrorCode) =>
            {
                Console.WriteLine("error: " + (int)ErrorCode + " " + ErrorCode);
                Done.Set();
            };

            // Connect returns 0 on success, and any other value is an error code; the program then
            // stops before sending any request.
            int Result = Modbus.Connect(args[0], 9600, Parity.None, 8, StopBits.One);
            if (Result != 0)
            {
                Console.WriteLine("connect: " + Result);
                return;
            }

            // 16：保持レジスタ 1-2 へ書き込み、03：読み戻し、04：入力レジスタ 1-3 を読み取り
            byte[] WriteValue = DataConvert.FloatToByte(12.5f);
            // The register number is 1-based, so register 1 goes out as start address 0, as the
            // frame checked in DorveLiaTests shows.
            Modbus.Request(1, 16, 1, 2, WriteValue.Length, WriteValue);
            Wait(Modbus, Done);
            Modbus.Request(1, 3, 1, 2);
            Wait(Modbus, Done);
            Modbus.Request(1, 4, 1, 3);
            Wait(Modbus, Done);

            Modbus.Disconnect();
        }

        /// <summary>
        /// 応答のイベントと通信スレッドの終了を待ちます
        /// </summary>
        private static void Wait(DorveLia Modbus, AutoResetEvent Done)
        {
            // The event fires before the communication thread ends, and a Request made while
            // IsBusy is ignored, so waiting only on Done could drop the next request.
            Done.WaitOne();
            while (Modbus.IsBusy) Thread.Sleep(1);
        }
    }
}
