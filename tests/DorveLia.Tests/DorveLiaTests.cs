/*
 * Drives DorveLia as a Modbus RTU master over a socat pseudo-terminal pair, talking either to the
 * stub device or to raw bytes the test writes itself, and checks connection settings, replies,
 * error codes and the kept frames. Run starts one request and waits up to five seconds for
 * DataReceived or ErrorReceived. It then waits for IsBusy to clear before unhooking its handlers,
 * so the next request is not dropped as busy. Each test opens its own SerialLink and disconnects
 * at the end.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using ErrCodeList = DorveLia.DorveLia.ErrCodeList;

namespace DorveLia.Tests
{
    /// <summary>
    /// DorveLia（Modbus RTU マスター）のテストです。代役の機器と擬似端末でつなぎます
    /// </summary>
    public class DorveLiaTests
    {
        private readonly DataConvertLibrary DataConvert = new DataConvertLibrary();

        #region 補助
        private static DorveLia Connect(SerialLink Link)
        {
            DorveLia Master = new DorveLia();
            Assert.Equal(0, Master.Connect(Link.MasterPort, 9600, Parity.None, 8, StopBits.One));
            return Master;
        }

        // 要求を開始し、DataReceived か ErrorReceived と、通信スレッドの終了を待つ
        private static (int FunctionCode, byte[] RegisterValue, ErrCodeList ErrorCode) Run(DorveLia Master, Action Start)
        {
            var Result = new TaskCompletionSource<(int, byte[], ErrCodeList)>();
            // TrySetResult keeps only the first outcome, so a later event does not throw on the
            // already completed task.
            DorveLia.DataReceivedEventHandler OnData = (FunctionCode, RegisterNo, RegisterQuantity, RegisterValue) =>
                Result.TrySetResult((FunctionCode, RegisterValue, ErrCodeList.None));
            DorveLia.ErrorReceivedEventHandler OnError = ErrorCode => Result.TrySetResult((0, null, ErrorCode));
            Master.DataReceived += OnData;
            Master.ErrorReceived += OnError;
            Start();
            Assert.True(Result.Task.Wait(5000));
            Assert.True(SpinWait.SpinUntil(() => !Master.IsBusy, 5000));
            Master.DataReceived -= OnData;
            Master.ErrorReceived -= OnError;
            return Result.Task.Result;
        }
        #endregion

        [Fact]
        public void ConnectAndDisconnect()
        {
            using SerialLink Link = new SerialLink(null);
            DorveLia Master = new DorveLia();

            Assert.Equal(0, Master.Connect(Link.MasterPort, 19200, Parity.Even, 8, StopBits.Two));
            Assert.True(Master.IsOpen);
            Assert.Equal(Link.MasterPort, Master.PortName);
            Assert.Equal(19200, Master.Baudrate);
            Assert.Equal(Parity.Even, Master.Parity);
            Assert.Equal(8, Master.DataBits);
            Assert.Equal(StopBits.Two, Master.StopBits);
            Assert.Equal(2, Master.SilentIntervalTime);  // 19200bps の 3.5 文字時間（切り上げ）
            Assert.Equal((int)ErrCodeList.BadPortIsOpen, Master.Connect(Link.MasterPort, 9600, Parity.None, 8, StopBits.One));

            Master.Disconnect();
            Assert.False(Master.IsOpen);
            // After Disconnect, a missing port name gives BadPortInvalid and nine data bits give
            // BadPropatyData, and neither failure stops the next valid Connect from succeeding.
            Assert.Equal((int)ErrCodeList.BadPortInvalid, Master.Connect(Link.MasterPort + "-missing", 9600, Parity.None, 8, StopBits.One));
            Assert.Equal((int)ErrCodeList.BadPropatyData, Master.Connect(Link.MasterPort, 9600, Parity.None, 9, StopBits.One));
            Assert.Equal(0, Master.Connect(Link.MasterPort, 9600, Parity.None, 8, StopBits.One));
            Assert.True(Master.IsOpen);
            Master.Disconnect();
        }

        [Fact]
        public void WriteThenReadBackHoldingRegisters()
        {
            using SerialLink Link = new SerialLink("1");
            DorveLia Master = Connect(Link);
            byte[] WriteValue = DataConvert.FloatToByte(-7.75f);

            var Write = Run(Master, () => Master.Request(1, 16, 5, 2, WriteValue.Length, WriteValue));
            Assert.Equal((16, ErrCodeList.None), (Write.FunctionCode, Write.ErrorCode));

            var Read = Run(Master, () => Master.Request(1, 3, 5, 2));
            Assert.Equal(3, Read.FunctionCode);
            // The bytes read back equal the bytes written because the stub stores each written
            // word and returns it in the same order, so the float decodes unchanged.
            Assert.Equal(WriteValue, Read.RegisterValue);
            Assert.Equal(-7.75f, DataConvert.ByteToFloat(Read.RegisterValue, 0));
            Master.Disconnect();
        }

        [Fact]
        public void ReadInputRegisters()
        {
            using SerialLink Link = new SerialLink("1 100 200 300");
            DorveLia Master = Connect(Link);

            // The device has address 1, and input registers 1 to 3 hold 100, 200 and 300; reading
            // two registers from register 2 must return 200 and 300, which checks the 1-based
            // register numbering.
            var Read = Run(Master, () => Master.Request(1, 4, 2, 2));
            Assert.Equal(4, Read.FunctionCode);
            Assert.Equal(200, DataConvert.ByteToInt16(Read.RegisterValue[0], Read.RegisterValue[1]));
            Assert.Equal(300, DataConvert.ByteToInt16(Read.RegisterValue[2], Read.RegisterValue[3]));
            Master.Disconnect();
        }

        [Fact]
        public void ReportsErrors()
        {
            DorveLia Idle = new DorveLia();
            // A DorveLia that was never connected still reports through ErrorReceived with
            // BadPortInvalid, which is what lets Run collect the result.
            Assert.Equal(ErrCodeList.BadPortInvalid, Run(Idle, () => Idle.Request(1, 3, 1, 2)).ErrorCode);

            using SerialLink Link = new SerialLink("1");
            DorveLia Master = Connect(Link);
            Assert.Equal(ErrCodeList.BadSendMessageMake, Run(Master, () => Master.Request(1, 5, 1, 1)).ErrorCode);

            // 他のデバイスアドレス宛てには応答がない
            Master.CommunicationTimeout = 300;
            // CommunicationTimeout is lowered so that BadReceiveTimeout arrives well inside Run's
            // five-second wait.
            Assert.Equal(ErrCodeList.BadReceiveTimeout, Run(Master, () => Master.Request(2, 3, 1, 2)).ErrorCode);
            Master.Disconnect();
        }

        [Fact]
        public void IgnoresRequestWhileBusyAndKeepsFrames()
        {
            using SerialLink Link = new SerialLink("1");
            DorveLia Master = Connect(Link);

            var Read = Run(Master, () =>
            {
                Master.Request(1, 3, 1, 2);
                Assert.True(Master.IsBusy);
                Master.Request(1, 4, 1, 2);  // 通信中は無視される
            });
            Assert.Equal(3, Read.FunctionCode);
            // Register 1 goes out as start address 0x0000 with quantity 2, and the CRC follows
            // with its low byte first.
            Assert.Equal(new byte[] { 0x01, 0x03, 0x00, 0x00, 0x00, 0x02, 0xC4, 0x0B }, Master.SendMessage);
            // The reply carries byte count 4 and zero data because this device's holding registers
            // were never written. Both kept frames belong to the first request, so the ignored
            // second request did not replace them.
            Assert.Equal(new byte[] { 0x01, 0x03, 0x04, 0x00, 0x00, 0x00, 0x00, 0xFA, 0x33 }, Master.ReceiveMessage);
            Master.Disconnect();
        }

        // 機器の例外応答は、その例外コードで通知される
        [Fact]
        public void ReportsDeviceExceptionCode()
        {
            using SerialLink Link = new SerialLink("1");
            DorveLia Master = Connect(Link);

            // レジスタ 100 から 2 個は、機器の 100 個のレジスタを超える
            Assert.Equal(ErrCodeList.IllegalDataAddress, Run(Master, () => Master.Request(1, 3, 100, 2)).ErrorCode);
            Master.Disconnect();
        }

        // 代役の機器が返さない不正な応答を、テストが機器側から返す
        [Fact]
        public void RejectsBadResponses()
        {
            using SerialLink Link = new SerialLink(null);
            using SerialPort Device = new SerialPort(Link.DevicePort);
            // With a read timeout, a request that never arrives makes Device.ReadByte throw
            // instead of blocking the test.
            Device.ReadTimeout = 5000;
            Device.Open();
            DorveLia Master = Connect(Link);

            byte[][] BadResponses =
            {
                new byte[] { 0x01, 0x03, 0x04, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 },  // CRC 不正
                new byte[] { 0x02, 0x03, 0x04, 0x00, 0x00, 0x00, 0x00, 0xC9, 0x33 },  // 他のデバイスアドレス
                new byte[] { 0x01, 0x03, 0x02, 0x00, 0x00, 0xB8, 0x44 },              // バイト数不一致
            };
            foreach (byte[] Response in BadResponses)
            {
                var Read = Run(Master, () =>
                {
                    Master.Request(1, 3, 1, 2);
                    // The 8-byte request (address, function, start, quantity, CRC) is read and
                    // dropped first, so the crafted reply follows it on the line.
                    for (int i = 0; i < 8; i++) Device.ReadByte();
                    Device.Write(Response, 0, Response.Length);
                });
                // Each of the three replies must give BadReceiveData, so a reply from the wrong
                // address counts as bad data rather than being ignored until the timeout.
                Assert.Equal(ErrCodeList.BadReceiveData, Read.ErrorCode);
            }
            Master.Disconnect();
        }
    }
}
