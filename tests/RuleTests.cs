/*
 * Checks the value rules of SingleDeviceData and ProgrammeItemData: set points are clamped to
 * their own ranges and, through MaxPower, against each other, protection and step values have
 * fixed limits, programme steps need all three values, and chart history keeps a rolling window.
 * Tests that change the static MaxPower restore it in a finally block, so later tests see the
 * default again.
 */
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace HDP135V6.Ver11.Tests
{
    /// <summary>
    /// The limits on SingleDeviceData are static and shared, so every test that reads or changes
    /// them runs in this one collection, one at a time.
    /// </summary>
    [CollectionDefinition("Limits", DisableParallelization = true)]
    public class LimitsCollection { }

    [Collection("Limits")]
    public class SetPointTests
    {
        [Fact]
        public void SetPointsStayWithinPowerAndRanges()
        {
            // With MaxPower at 100, each set point is capped at MaxPower divided by the other one.
            // For example, 5 A cuts 30 V down to 20 V, and 20 V then cuts 6 A back to 5 A.
            var data = new SingleDeviceData("COM_RULES");
            var maxPower = SingleDeviceData.MaxPower;
            try
            {
                SingleDeviceData.MaxPower = 100;
                data.SetCurrentValue = 5;
                Assert.Equal(5, data.SetCurrentValue);
                data.SetValtagValue = 30;
                Assert.Equal(20, data.SetValtagValue);
                data.SetCurrentValue = 6;
                Assert.Equal(5, data.SetCurrentValue);
                data.SetValtagValue = -1;
                Assert.Equal(0, data.SetValtagValue);
                // At 0 V the power cap sets no bound, so 10 A is held only by MaxCurrent. The next
                // 50 V is then cut by power against that MaxCurrent, and the test expects 16.13.
                data.SetCurrentValue = 10;
                Assert.Equal(SingleDeviceData.MaxCurrent, data.SetCurrentValue);
                data.SetValtagValue = 50;
                Assert.Equal(16.13, data.SetValtagValue);
            }
            finally
            {
                SingleDeviceData.MaxPower = maxPower;
            }
            // MaxPower is already back at its default here, and 1 A with 50 V still reaches
            // MaxValtag, so the default limit does not bind at that current.
            data.SetCurrentValue = 1;
            data.SetValtagValue = 50;
            Assert.Equal(SingleDeviceData.MaxValtag, data.SetValtagValue);
            // A blanked set point leaves the other one capped by its own range alone.
            data.SetCurrentValue = null;
            data.SetValtagValue = 5;
            Assert.Equal(5, data.SetValtagValue);
            data.SetValtagValue = null;
            data.SetCurrentValue = 2;
            Assert.Equal(2, data.SetCurrentValue);
        }

        [Fact]
        public void ProtectionAndStepValuesAreClamped()
        {
            // Protection values are held to MaxOVP and MaxOCP, the voltage step to 10 and the
            // current step to 1. Every negative value becomes 0.
            var data = new SingleDeviceData("COM_RULES");
            data.SetOVPValue = 1000;
            data.SetOCPValue = 1000;
            data.ValtagStep = 20;
            data.CurrentStep = 2;
            Assert.Equal(SingleDeviceData.MaxOVP, data.SetOVPValue);
            Assert.Equal(SingleDeviceData.MaxOCP, data.SetOCPValue);
            Assert.Equal(10, data.ValtagStep);
            Assert.Equal(1, data.CurrentStep);
            data.SetOVPValue = -1;
            data.SetOCPValue = -1;
            data.ValtagStep = -1;
            data.CurrentStep = -1;
            Assert.Equal(new double?[] { 0, 0, 0, 0 }, new[] { data.SetOVPValue, data.SetOCPValue, data.ValtagStep, data.CurrentStep });
        }

        [Fact]
        public void ProgrammeStepClampsVoltsAndAmpsAgainstEachOther()
        {
            var maxPower = SingleDeviceData.MaxPower;
            try
            {
                SingleDeviceData.MaxPower = 100;
                // The same power rule holds within one programme step. 4 A lets 30 V reach only 25
                // V (100 / 4), and 25 V then cuts 6 A down to 4 A.
                var step = new ProgrammeItemData { Current = 4 };
                step.Valtag = 30;
                Assert.Equal(25, step.Valtag);
                step.Current = 6;
                Assert.Equal(4, step.Current);
                step.Valtag = -3;
                Assert.Equal(0, step.Valtag);
            }
            finally
            {
                SingleDeviceData.MaxPower = maxPower;
            }
            // With the default MaxPower and no current set, 1000 V stops at MaxValtag. 1000 A then
            // stops at MaxCurrent, so the default limit does not bind even with both at their
            // maxima.
            var unlimited = new ProgrammeItemData { Valtag = 1000 };
            unlimited.Current = 1000;
            Assert.Equal(SingleDeviceData.MaxValtag, unlimited.Valtag);
            Assert.Equal(SingleDeviceData.MaxCurrent, unlimited.Current);
        }
    }

    public class ProgrammeTests
    {
        [Fact]
        public void StepIsValidOnlyWithAllThreeValuesAndClearEmptiesIt()
        {
            // A step counts as valid only once volts, amps and delay are all set, and ClearValue
            // sets all three back to null.
            var step = new ProgrammeItemData { Valtag = 5, Current = 1 };
            Assert.False(step.IsValidData);
            step.DelaySecond = 2;
            Assert.True(step.IsValidData);
            step.ClearValue();
            Assert.False(step.IsValidData);
            Assert.Null(step.Valtag);
            Assert.Null(step.Current);
            Assert.Null(step.DelaySecond);
        }

        [Fact]
        public void NewDeviceHoldsSevenNumberedSteps()
        {
            // Each new device starts with seven programme steps, numbered 1 to 7 in order.
            var data = new SingleDeviceData("COM_RULES");
            Assert.Equal(Enumerable.Range(1, 7), data.DefineProgrammeItems.Select(o => o.Index));
        }
    }

    public class ChartDataTests
    {
        /// <summary>
        /// Sets one reading whose power equals volts times amps (v × v / 10), then lets
        /// ComputeChartDataAsync append it to the chart lists.
        /// </summary>
        private static async Task AddSample(SingleDeviceData data, double value)
        {
            data.ValtagValue = value;
            data.CurrentValue = value / 10;
            data.PowerValue = value * value / 10;
            await data.ComputeChartDataAsync();
        }

        [Fact]
        public async Task ChartKeepsTheLastHundredSamples()
        {
            var data = new SingleDeviceData("COM_CHART");
            for (int i = 1; i <= 3; i++)
            {
                await AddSample(data, i);
            }
            Assert.Equal(new double[] { 1, 2, 3 }, data.ValtagDataList);
            // Samples 4 to 105 bring the total to 105, so the first five drop out. The lists then
            // hold samples 6 to 105, the last 100, in arrival order.
            for (int i = 4; i <= 105; i++)
            {
                await AddSample(data, i);
            }
            Assert.Equal(Enumerable.Range(6, 100).Select(i => (double)i), data.ValtagDataList);
            Assert.Equal(Enumerable.Range(6, 100).Select(i => i / 10.0), data.CurrentDataList);
            Assert.Equal(Enumerable.Range(6, 100).Select(i => i * i / 10.0), data.PowerDataList);
        }

        [Fact]
        public async Task ClearedHistoryTakesLaterSamplesAgain()
        {
            var data = new SingleDeviceData("COM_CHART");
            await AddSample(data, 1);
            await AddSample(data, 2);
            // ClearHistoryData empties the full histories and the chart lists alike.
            data.ClearHistoryData();
            Assert.Empty(data.ValtagDataList_all);
            Assert.Empty(data.PowerDataList_all);
            Assert.Empty(data.ValtagDataList);
            Assert.Empty(data.CurrentDataList);
            Assert.Empty(data.PowerDataList);
            // A compute straight after the clear appends nothing, even though the last readings
            // are still set. The next sample then starts the list again at 7.
            await data.ComputeChartDataAsync();
            Assert.Empty(data.ValtagDataList);
            await AddSample(data, 7);
            Assert.Equal(new double[] { 7 }, data.ValtagDataList);
        }

        [Fact]
        public void SimulatedUnitStartsWithAHundredPoints()
        {
            // Passing true makes a simulated unit, whose three chart lists already hold 100 points
            // once it is constructed.
            var data = new SingleDeviceData("Sim1", true);
            Assert.Equal(100, data.ValtagDataList.Count);
            Assert.Equal(100, data.CurrentDataList.Count);
            Assert.Equal(100, data.PowerDataList.Count);
        }
    }
}
