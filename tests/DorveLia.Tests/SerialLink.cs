/*
 * Creates a connected pair of pseudo-terminals with socat in a fresh temporary folder, exposes
 * their link paths as DevicePort and MasterPort, and optionally starts the stub Modbus device on
 * the device end. The constructor blocks until both links exist and, when a device is started,
 * until it prints its ready line, so a test can open the master port at once. Dispose kills the
 * child processes and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace DorveLia.Tests
{
    /// <summary>
    /// シリアルケーブルの代わりに socat の擬似端末の組を作り、
    /// 指定があればその片側で代役の Modbus 機器（stubs/ModbusDevice）を起動します
    /// </summary>
    public sealed class SerialLink : IDisposable
    {
        private readonly string m_Folder = Directory.CreateTempSubdirectory("DorveLia").FullName;
        private readonly Process m_Socat;
        private readonly Process m_Device;

        public string DevicePort { get { return Path.Combine(m_Folder, "device"); } }
        public string MasterPort { get { return Path.Combine(m_Folder, "master"); } }

        /// <param name="DeviceArgs">代役機器の引数（ADDRESS [INPUT-VALUES...]）。null なら起動しない</param>
        public SerialLink(string DeviceArgs)
        {
            m_Socat = Process.Start("socat",
                "pty,raw,echo=0,link=" + DevicePort + " pty,raw,echo=0,link=" + MasterPort);
            Assert.True(SpinWait.SpinUntil(() => File.Exists(DevicePort) && File.Exists(MasterPort), 5000));

            if (DeviceArgs != null)
            {
                ProcessStartInfo Info = new ProcessStartInfo("dotnet",
                    Path.Combine(AppContext.BaseDirectory, "ModbusDevice.dll") + " " + DevicePort + " " + DeviceArgs);
                Info.RedirectStandardOutput = true;
                m_Device = Process.Start(Info);
                // ポートを開いたら1行出力する
                Assert.EndsWith("ready", m_Device.StandardOutput.ReadLine());
            }
        }

        public void Dispose()
        {
            foreach (Process Child in new[] { m_Device, m_Socat })
            {
                // m_Device stays null when no device arguments were given.
                if (Child == null) continue;
                Child.Kill();
                Child.WaitForExit();
            }
            Directory.Delete(m_Folder, true);
        }
    }
}
