/*
 * Connects the program's serial code to a PowerSupply through a pair of socat pseudo-terminals, so
 * tests drive real port traffic. The constructor waits for both link files before opening the
 * program's end. It starts a supply on the other end only when a model is given. Dispose closes
 * both ends before it kills socat and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using PowerSupplyStandIn;

namespace HDP135V6.Ver11.Tests
{
    /// <summary>
    /// A socat pseudo-terminal pair in its own temporary folder, so that no two tests share link
    /// names; the program's Device uses one end, and the stand-in supply, when started, serves
    /// the other.
    /// </summary>
    public sealed class SerialPair : IDisposable
    {
        private readonly Process socat;
        private readonly string dir;
        public string ProgramEnd { get; }
        public string SupplyEnd { get; }
        public PowerSupply Supply { get; }
        public SingleDeviceData Device { get; }

        public SerialPair(string model = null, byte sn = 0)
        {
            dir = Directory.CreateTempSubdirectory("hdp-pty-").FullName;
            ProgramEnd = Path.Combine(dir, "program");
            SupplyEnd = Path.Combine(dir, "supply");
            socat = Process.Start("socat", $"pty,raw,echo=0,link={ProgramEnd} pty,raw,echo=0,link={SupplyEnd}");
            // socat creates the links shortly after it starts. This loop polls up to 100 times at
            // 50 ms, about five seconds, and carries on even if the links never appear.
            for (int i = 0; i < 100 && !(File.Exists(ProgramEnd) && File.Exists(SupplyEnd)); i++)
            {
                Thread.Sleep(50);
            }
            Device = new SingleDeviceData(ProgramEnd);
            // Without a model nothing answers on the supply end, which is how tests get a silent
            // port.
            if (model != null)
            {
                Supply = new PowerSupply(SupplyEnd, model, sn);
            }
        }

        public static async Task<bool> WaitFor(Func<bool> condition, int seconds = 15)
        {
            // Polls every 100 ms for up to seconds × 10 tries, then checks once more and returns
            // that last result.
            for (int i = 0; i < seconds * 10 && !condition(); i++)
            {
                await Task.Delay(100);
            }
            return condition();
        }

        public void Dispose()
        {
            // Taking the device offline ends its poll loop, as SupplyPollTests checks, before its
            // port is closed.
            Device.IsDeviceOnLine = false;
            Device.Close();
            Supply?.Dispose();
            socat.Kill();
            socat.WaitForExit();
            Directory.Delete(dir, true);
        }
    }
}
