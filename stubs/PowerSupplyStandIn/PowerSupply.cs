// Stand-in for one bench DC power supply on a serial port, so that the program can be tried and
// tested with no supply plugged in. It answers the frames that SingleDeviceData and
// DeviceAdapter_Com send (FF FF, a length byte, a command byte and its payload), keeps the
// supply's state and replies in ASCII text. It does not model a real supply's electronics: the
// measured values are the set values while the output is on.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace PowerSupplyStandIn
{
    public class PowerSupply : IDisposable
    {
        private readonly SerialPort port;
        private readonly Thread thread;
        private volatile bool serving = true;

        public string Model { get; }
        public byte SN { get; private set; }
        public bool Output { get; private set; }
        /// <summary>Set volts in hundredths.</summary>
        public int SetVolts { get; private set; }
        /// <summary>Set amps in thousandths.</summary>
        public int SetAmps { get; private set; }
        public int OvpVolts { get; private set; }
        public int OcpAmps { get; private set; }
        public bool OvpOn { get; private set; }
        public bool OcpOn { get; private set; }
        public int Pwm1 { get; private set; }
        public int Pwm2 { get; private set; }

        public PowerSupply(string portName, string model, byte sn = 0)
        {
            Model = model;
            SN = sn;
            port = new SerialPort(portName, 2400, Parity.None, 8, StopBits.One) { ReadTimeout = 200 };
            port.Open();
            thread = new Thread(Serve) { IsBackground = true };
            thread.Start();
        }

        private void Serve()
        {
            var frame = new List<byte>();
            while (serving)
            {
                int b;
                try
                {
                    b = port.ReadByte();
                }
                catch (TimeoutException)
                {
                    continue;
                }
                frame.Add((byte)b);
                // A frame starts with FF FF; bytes before that are dropped.
                if (frame.Count <= 2)
                {
                    if (b != 0xFF) { frame.Clear(); }
                    continue;
                }
                // The length byte counts itself and the command byte, not the FF FF prefix.
                if (frame.Count < Math.Max(4, frame[2] + 2)) { continue; }
                string reply = Answer(frame[3], frame.GetRange(4, frame.Count - 4));
                frame.Clear();
                if (reply != null)
                {
                    byte[] bytes = Encoding.ASCII.GetBytes(reply);
                    port.Write(bytes, 0, bytes.Length);
                }
            }
        }

        /// <summary>
        /// Applies one command and returns its text reply, or null for a command with no reply.
        /// </summary>
        private string Answer(byte command, List<byte> payload)
        {
            // Set points come as 16-bit little-endian values, switches as one byte, 1 for on.
            int word = payload.Count >= 2 ? payload[0] | payload[1] << 8 : 0;
            bool on = payload.Count >= 1 && payload[0] == 1;
            switch (command)
            {
                case 0x20: return Model;
                case 0x06: Output = on; return null;
                case 0x14: return Output ? "1" : "0";
                case 0x07: SetVolts = word; return null;
                case 0x08: SetAmps = word; return null;
                case 0x12: return SetVolts.ToString();
                case 0x13: return SetAmps.ToString();
                case 0x09: return (Output ? SetVolts : 0).ToString();
                case 0x0A: return (Output ? SetAmps : 0).ToString();
                case 0x17: OvpVolts = word; return null;
                case 0x18: OcpAmps = word; return null;
                case 0x1D: return OvpVolts.ToString();
                case 0x1E: return OcpAmps.ToString();
                case 0x19: OvpOn = on; return null;
                case 0x1A: OcpOn = on; return null;
                case 0x1B: return OvpOn ? "1" : "0";
                case 0x1C: return OcpOn ? "1" : "0";
                case 0x15: return SN.ToString();
                case 0x11: SN = payload[0]; return null;
                case 0x16: Console.WriteLine($"{Model} shows SN {SN}"); return null;
                case 0x21: Pwm1 = word; return null;
                case 0x22: Pwm2 = word; return null;
                default: return null;
            }
        }

        public void Dispose()
        {
            serving = false;
            thread.Join();
            port.Close();
        }

        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: PowerSupplyStandIn PORT MODEL [SN]");
                return;
            }
            using (new PowerSupply(args[0], args[1], args.Length > 2 ? byte.Parse(args[2]) : (byte)0))
            {
                Console.WriteLine($"{args[1]} on {args[0]}; Enter stops it.");
                Console.ReadLine();
            }
        }
    }
}
