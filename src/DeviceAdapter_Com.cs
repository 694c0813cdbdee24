/*
 * Drives a device over a serial port at 2400 baud, 8 data bits, no parity and one stop bit.
 * TestDevice opens the port and sends the query bytes 02 20. If the ASCII reply names a model it
 * accepts, it writes that model's limits into the shared SingleDeviceData and the window heading.
 * Every exchange goes through SendAndRead: SendCmd puts two 0xFF bytes in front of the command and
 * writes it, then ReadData polls for the reply. A semaphore lets only one exchange run at a time.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
namespace HDP135V6.Ver11
{
    public class DeviceAdapter_Com
    {
        public SerialPort serialPort { get; private set; }

        private object mLock = new object();
        /// <summary>
        /// A SemaphoreSlim is used here because its wait can be awaited, and it stays held across
        /// the awaits inside SendAndRead, which a lock statement cannot do.
        /// </summary>
        private SemaphoreSlim sendAndReadLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// In simulation mode, com is ignored and the port keeps its default settings and timeouts.
        /// </summary>
        public DeviceAdapter_Com(string com, bool isSim = false)
        {
            if (isSim)
            {
                serialPort = new SerialPort();
                return;
            }

            serialPort = new SerialPort(com, 2400, Parity.None, 8, StopBits.One);
            serialPort.ReadTimeout = 2000;
            serialPort.WriteTimeout = 2000;
        }

        /// <summary>
        /// Returns true when the port is already open or opens now; any exception from Open gives
        /// false. SendCmd calls this before every write, so a port closed by CloseCom is reopened
        /// on the next send.
        /// </summary>
        public bool OpenCom()
        {
            try
            {
                if (!serialPort.IsOpen)
                {
                    serialPort.Open();
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Errors raised while closing are ignored, so this can be called after a failure without
        /// checking the port's state first.
        /// </summary>
        public void CloseCom()
        {
            try
            {
                if (serialPort != null)
                {
                    serialPort.Close();
                }

            }
            catch
            {

            }
        }

        public async Task<bool> TestDevice()
        {
            try
            {
                if (!OpenCom())
                {
                    return false;
                }

                // On the wire this query goes out as FF FF 02 20.
                var res = await SendAndRead(new byte[] { 0x02, 0x20 });
                // A null reply means the send failed, or no bytes came back before ReadData gave
                // up.
                if (res.Item2 == null)
                {
                    CloseCom();
                    return false;
                }

                // The whole reply must equal a model name exactly, so any extra byte, such as a
                // line ending, makes the check fail.
                string str = Encoding.ASCII.GetString(res.Item2);
                bool boolRet = false;
                // With no model remembered, any model that a branch below knows is accepted; once a
                // model is set, only that same model is accepted on later checks.
                if (SingleDeviceData.DeviceType == "")
                {
                    boolRet = res.Item1 && new[] { "HDP1160V4S", "HDP180V8S", "HDP1W13V80A70A", "HDP135V6S" }.Contains(str);
                }
                else
                {
                    boolRet = res.Item1 && str == SingleDeviceData.DeviceType;
                }
                // The port is closed on a mismatch; the next attempt reopens it through OpenCom.
                if (!boolRet)
                {
                    CloseCom();
                }
                else
                {
                    if (str == "HDP1160V4S")
                    {
                        SingleDeviceData.MaxValtag = 162;
                        SingleDeviceData.MaxCurrent = 4.1;
                        SingleDeviceData.MaxPower = 180;
                        SingleDeviceData.MaxOVP = 176;
                        SingleDeviceData.MaxOCP = 4.4;
                        SingleDeviceData.DeviceType = "HDP1160V4S";
                    }
                    else if (str == "HDP180V8S")
                    {
                        SingleDeviceData.MaxValtag = 81;
                        SingleDeviceData.MaxCurrent = 8.2;
                        SingleDeviceData.MaxPower = 180;
                        SingleDeviceData.MaxOVP = 88;
                        SingleDeviceData.MaxOCP = 8.8;
                        SingleDeviceData.DeviceType = "HDP180V8S";
                    }
                    else if (str == "HDP1W13V80A70A")
                    {
                        SingleDeviceData.MaxValtag = 100;
                        SingleDeviceData.MaxCurrent = 60;
                        SingleDeviceData.MaxPower = 1200;
                        SingleDeviceData.MaxOVP = 101;
                        SingleDeviceData.MaxOCP = 61;
                        SingleDeviceData.DeviceType = "HDP1W13V80A70A";
                    }
                    else if (str == "HDP135V6S")
                    {
                        SingleDeviceData.MaxValtag = 35.2;
                        SingleDeviceData.MaxCurrent = 6.2;
                        SingleDeviceData.MaxPower = 220;
                        SingleDeviceData.MaxOVP = 37;
                        SingleDeviceData.MaxOCP = 7;
                        SingleDeviceData.DeviceType = "HDP135V6S";
                    }
                    // The heading changes only when the check passes.
                    AppWindow.SetHeadText(SingleDeviceData.DeviceType);
                }
                return boolRet;
            }
            catch (Exception e)
            {
                // Any exception closes the port and is logged, and the check reports failure.
                CloseCom();
                Console.WriteLine("Exception:" + e);
                return false;
            }
        }

        /// <summary>
        /// Item1 is true only when a non-empty reply arrived; otherwise Item2 is null. An exception
        /// thrown by SendCmd reaches the caller, but the finally block still releases the
        /// semaphore.
        /// </summary>
        public async Task<Tuple<bool, byte[]>> SendAndRead(byte[] sendCmd)
        {
            // One exchange at a time, so no caller reads another's reply.
            await sendAndReadLock.WaitAsync();
            try
            {
                if (!await SendCmd(sendCmd))
                {
                    return new Tuple<bool, byte[]>(false, null);
                }
                byte[] readData = await ReadData();
                if (readData == null || !readData.Any())
                {
                    return new Tuple<bool, byte[]>(false, null);
                }
                return new Tuple<bool, byte[]>(true, readData);
            }
            finally
            {
                sendAndReadLock.Release();
            }
        }

        /// <summary>
        /// Although declared async, this runs synchronously. The 100 ms Thread.Sleep blocks the
        /// calling thread while mLock is held.
        /// </summary>
        public async Task<bool> SendCmd(byte[] sendCmd)
        {
            // The lock keeps writes from different callers from interleaving; SendAndRead holds
            // its own lock over both the write and the reply read.
            lock (mLock)
            {
                if (!OpenCom())
                {
                    return false;
                }
                // For example, the command {0x02, 0x20} becomes the frame FF FF 02 20.
                List<byte> sendCmdList = new List<byte>(sendCmd.Length + 2);
                sendCmdList.Add(0xFF);
                sendCmdList.Add(0xFF);
                sendCmdList.AddRange(sendCmd);

                byte[] frame = sendCmdList.ToArray();
                serialPort.Write(frame, 0, frame.Length);
                // This pause, plus the 100 ms delay at the start of ReadData, means the reply is
                // first checked at least 200 ms after the write.
                Thread.Sleep(100);
                return true;
            }
        }

        /// <summary>
        /// Polls the port until a reply has come and then stopped arriving. Before any byte
        /// arrives, each empty poll waits 100 ms and uses up one of 10 retries. With no reply, the
        /// result is an empty array after about 1.1 s.
        /// </summary>
        private async Task<byte[]> ReadData()
        {
            try
            {
                await Task.Delay(100);
                List<byte> byteList = new List<byte>();
                int retryTimes = 10;
                while (retryTimes > 0)
                {
                    // Once data has started, retries are no longer counted. Each poll takes
                    // whatever is buffered and waits 20 ms, and the first empty poll ends the
                    // read. A device that keeps sending therefore keeps this loop running.
                    int btl = serialPort.BytesToRead;
                    if (btl == 0)
                    {
                        if (byteList.Any())
                        {
                            break;
                        }
                        else
                        {
                            await Task.Delay(100);
                            retryTimes--;
                            continue;
                        }

                    }
                    byte[] buff = new byte[btl];
                    serialPort.Read(buff, 0, btl);
                    byteList.AddRange(buff);
                    await Task.Delay(20);
                }

                return byteList.ToArray();
            }
            catch
            {
                // An exception gives null, which SendAndRead treats the same as an empty reply.
                return null;
            }
        }

        /// <summary>
        /// Formats bytes as upper-case hex separated by spaces, for example {0x02, 0x20} becomes
        /// "02 20". Null or empty input gives "".
        /// </summary>
        public static string ArrayToString(byte[] bytes)
        {
            if (bytes == null || !bytes.Any())
            {
                return "";
            }

            StringBuilder result = new StringBuilder();
            for (var i = 0; i < bytes.Length; ++i)
            {
                result.Append($"{bytes[i]:X2} ");
            }

            return result.ToString().Trim();
        }
    }
}
