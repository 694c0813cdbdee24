/*
 * Exercises SingleDeviceData and DeviceAdapter_Com over a SerialPair. Each setting that is sent is
 * read back from the PowerSupply, and live polling follows the supply and stops once the device
 * goes offline. A pair with no supply shows how silence is reported. Values travel as hundredths
 * of a volt and thousandths of an amp, so the read-backs also check that scaling.
 */
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace HDP135V6.Ver11.Tests
{
    public class SupplyCommandTests
    {
        [Fact]
        public async Task SetVoltageAndCurrentReachTheSupply()
        {
            using var pair = new SerialPair("HDP135V6S");
            var device = pair.Device;
            // 12.34 V travels as 1234 hundredths and 1.5 A as 1500 thousandths. Each read turns
            // the supply's text reply back into the same value.
            await device.SendVoltag(12.34);
            await device.SendCurrent(1.5);
            // Two reads at once each get their own reply.
            var setPoints = await Task.WhenAll(device.ReadSetValtag(), device.ReadSetCurrent());
            Assert.Equal(new double?[] { 12.34, 1.5 }, setPoints);
            // 0.29 V and 1.005 A times 100 and 1000 fall just below whole numbers in binary.
            await device.SendVoltag(0.29);
            await device.SendCurrent(1.005);
            Assert.Equal(0.29, await device.ReadSetValtag());
            Assert.Equal(1.005, await device.ReadSetCurrent());
        }

        [Fact]
        public async Task OutputSwitchesOnAndOff()
        {
            using var pair = new SerialPair("HDP135V6S");
            var device = pair.Device;
            await device.SendVoltag(5.5);
            await device.SendOutput(1);
            Assert.True(await device.ReadOutputState());
            // With the output on, the supply reports the set 5.5 V as the measured value; once the
            // output is off it reports 0.
            Assert.Equal(5.5, await device.ReadVoltag());
            await device.SendOutput(0);
            Assert.False(await device.ReadOutputState());
            Assert.Equal(0, await device.ReadVoltag());
        }

        [Fact]
        public async Task ProtectionSettingsReachTheSupply()
        {
            using var pair = new SerialPair("HDP135V6S");
            var device = pair.Device;
            // The limits and their switches are set separately: first OVP on with OCP off, then
            // the opposite, and each is read back as sent.
            await device.SendOVP(4.35);
            await device.SendOCP(2.01);
            await device.SendOVPState(1);
            await device.SendOCPState(0);
            Assert.Equal(4.35, await device.ReadSetOVP());
            Assert.Equal(2.01, await device.ReadSetOCP());
            Assert.True(await device.ReadDeviceOVPState());
            Assert.False(await device.ReadDeviceOCPState());
            await device.SendOVPState(0);
            await device.SendOCPState(1);
            Assert.False(await device.ReadDeviceOVPState());
            Assert.True(await device.ReadDeviceOCPState());
        }

        [Fact]
        public async Task PwmValuesReachTheSupply()
        {
            using var pair = new SerialPair("HDP135V6S");
            var device = pair.Device;
            await device.SendPWM(1000);
            // 513 is 0x0201, with low byte 1 and high byte 2, so swapped little-endian bytes would
            // show up as 258.
            await device.SendPWM2(513);
            // The supply answers in order, so once this reply is in, both PWM frames are served.
            await device.ReadSN();
            Assert.Equal(1000, pair.Supply.Pwm1);
            Assert.Equal(513, pair.Supply.Pwm2);
        }
    }

    public class SupplyPollTests
    {
        [Fact]
        public async Task LiveReadingsFollowTheSupplyUntilOffline()
        {
            using var pair = new SerialPair("HDP135V6S");
            var device = pair.Device;
            await device.SendVoltag(10);
            await device.SendCurrent(2);
            await device.SendOutput(1);
            // The poll loop fills in the readings only once it connects. At 10 V and 2 A with the
            // output on, power should reach 20 W.
            device.BeginCollectDeviceData();
            Assert.True(await SerialPair.WaitFor(() => device.ConnectState && device.ValtagValue == 10 && device.IsOutPut == true));
            Assert.True(await SerialPair.WaitFor(() => device.CurrentValue == 2 && device.PowerValue == 20 && device.DeviceSetValtagValue == 10));
            await device.SendOutput(0);
            Assert.True(await SerialPair.WaitFor(() => device.IsOutPut == false && device.ValtagValue == 0 && device.PowerValue == 0));

            // After the device goes offline, the loop gets three seconds to stop. The next 1.5
            // seconds must then add no sample.
            device.IsDeviceOnLine = false;
            await Task.Delay(3000);
            int samples = device.ValtagDataList_all.Count;
            await Task.Delay(1500);
            Assert.Equal(samples, device.ValtagDataList_all.Count);
        }

        [Fact]
        public async Task SilentPortNeverConnects()
        {
            using var pair = new SerialPair();
            var device = pair.Device;
            // With nothing answering, 2.5 seconds of polling must neither connect nor record any
            // sample.
            device.BeginCollectDeviceData();
            await Task.Delay(2500);
            Assert.False(device.ConnectState);
            Assert.Empty(device.ValtagDataList_all);
        }
    }

    public class SupplySnTests
    {
        [Fact]
        public async Task SnIsReadAndWritten()
        {
            // The supply starts with SN 7. After WriteSN(9), both the supply's reply and the
            // device's own SN show 9.
            using var pair = new SerialPair("HDP135V6S", 7);
            var device = pair.Device;
            Assert.Equal((byte)7, await device.ReadSN());
            Assert.True(await device.WriteSN(9));
            Assert.Equal((byte)9, await device.ReadSN());
            Assert.Equal((byte)9, device.SN);
        }

        [Fact]
        public async Task SilentPortGivesNoSn()
        {
            using var pair = new SerialPair();
            var device = pair.Device;
            // With no reply, ReadSN yields null instead of a number.
            Assert.Null(await device.ReadSN());
        }

        [Fact]
        public void CreateSnGivesTheLowestFreeSn()
        {
            // With SNs 1, 2 and 4 in the shared DeviceDataList, CreateSn picks 3, the lowest gap.
            // The finally removes them again, so other tests see the list as it was.
            var taken = new[] { (byte)1, (byte)2, (byte)4 };
            foreach (var sn in taken)
            {
                SingleDeviceData.DeviceDataList.Add(sn, new SingleDeviceData("COM_SN"));
            }
            try
            {
                Assert.Equal(3, SingleDeviceData.CreateSn());
            }
            finally
            {
                foreach (var sn in taken)
                {
                    SingleDeviceData.DeviceDataList.Remove(sn);
                }
            }
        }
    }

    public class AdapterTests
    {
        [Fact]
        public void MissingPortDoesNotOpen()
        {
            // A path with no device behind it makes OpenCom return false.
            var adapter = new DeviceAdapter_Com(Path.Combine(Path.GetTempPath(), "no-such-port"));
            Assert.False(adapter.OpenCom());
        }

        [Fact]
        public async Task SilentPortGivesNoReply()
        {
            using var pair = new SerialPair();
            var adapter = new DeviceAdapter_Com(pair.ProgramEnd);
            // The two bytes are a length of 2 and the model query 0x20. With nothing on the other
            // end, the reply is false with no data.
            var reply = await adapter.SendAndRead(new byte[] { 0x02, 0x20 });
            Assert.False(reply.Item1);
            Assert.Null(reply.Item2);
            adapter.CloseCom();
        }
    }
}
