/*
 * Models one power supply reached through a DeviceAdapter_Com port and exposes its state for WPF
 * binding. User setpoints are clamped to shared static limits before they are sent. Values read
 * back from the device land in properties that raise PropertyChanged. BeginCollectDeviceData runs
 * a background poll that fills the unbounded *_all history lists through the reading setters.
 * BeginComputeChartDataAsync runs a second loop that copies the newest 100 samples into the chart
 * series, and ExecProgramDataAsync steps the output through the programme items until IsRunning
 * goes false. A static DeviceDataList keyed by SN holds the devices together, and CreateSn hands
 * out free keys.
 */
using LiveCharts;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace HDP135V6.Ver11
{
    public class SingleDeviceData : INotifyPropertyChanged
    {
        /// <summary>
        /// Registry of devices keyed by their SN byte. CreateSn scans it for a free key. Nothing in
        /// this class adds or removes entries.
        /// </summary>
        public static Dictionary<byte, SingleDeviceData> DeviceDataList = new Dictionary<byte, SingleDeviceData>();
        private DeviceAdapter_Com adapter_Com;
        /// <summary>
        /// Limits shared by every device. MaxPower caps set voltage times set current in the two
        /// setpoint setters, and the others clamp their own setpoints.
        /// </summary>
        public static double MaxPower { get; set; } = 220;
        public static double MaxValtag { get; set; } = 35.2; // 34 + 1.2；
        public static double MaxCurrent { get; set; } = 6.2;//5.2 + 1
        public static string DeviceType { get; set; } = "";
        public static double MaxOVP { get; set; } = 37;
        public static double MaxOCP { get; set; } = 7;
        /// <summary>
        /// Decimal places used for rounding. Voltage, power and OVP values use digits_v, while
        /// current and OCP values use digits_c.
        /// </summary>
        public int digits_v = 2;
        public int digits_c = 3;
        private string com;
        /// <summary>
        /// Both background loops check this flag before each pass, so clearing it ends them after
        /// the pass in progress.
        /// </summary>
        public bool IsDeviceOnLine = true;
        /// <summary>
        /// 是否可以删除该设备，除去设备连接状态并启动状态
        /// </summary>
        public bool DeviceCanDelete { get; set; } = true;

        private byte _sn = 0;
        public byte SN
        {
            get { return _sn; }
            set { _sn = value; OnPropertyChanged("SN"); }
        }
        bool connectState;
        /// <summary>
        /// The setter returns early when the value is unchanged, so the poll loop can set it on
        /// every pass without flooding events. DeviceCanDelete always follows as its inverse.
        /// </summary>
        public bool ConnectState
        {
            get { return connectState; }
            set
            {
                if (connectState == value) { return; }
                connectState = value;
                OnPropertyChanged("ConnectState");
                DeviceCanDelete = !connectState;
                OnPropertyChanged("DeviceCanDelete");
            }
        }
        private bool? setOutPut;
        private bool? isOutPut = false;
        /// <summary>
        /// Each successful or failed ReadOutputState assigns this, and the setter copies the value
        /// into SetOutPut, so a pending SetOutPut is replaced by the device state on the next poll.
        /// </summary>
        public bool? IsOutPut
        {
            get { return isOutPut; }
            set
            {
                isOutPut = value;
                OnPropertyChanged("IsOutPut");
                SetOutPut = value;
            }
        }
        public bool? SetOutPut
        {
            get
            {
                return setOutPut;
            }
            set
            {
                setOutPut = value;
                OnPropertyChanged("SetOutPut");
            }
        }
        private bool isRunning;    //是否正在手动输出
        /// <summary>
        /// ButtonEnable is the inverse, and the value is pushed to every programme item. Stopping
        /// sets IsPause to null and starting sets it to false, so IsPauseString is empty whenever
        /// no programme runs.
        /// </summary>
        public bool IsRunning
        {
            get
            {
                return isRunning;
            }
            set
            {
                isRunning = value;
                OnPropertyChanged("IsRunning");
                ButtonEnable = !isRunning;
                OnPropertyChanged("ButtonEnable");
                DefineProgrammeItems.ToList().ForEach(o => o.IsRunning = value);
                if (value == false)
                {
                    IsPause = null;
                }
                else
                {
                    IsPause = false;
                }
            }
        }
        private bool? isPause;
        public bool? IsPause
        {
            get { return isPause; }
            // Each assignment reads both label strings from the first merged dictionary of the
            // running Application. True shows the continue text and false the pause text; null
            // gives an empty label.
            set
            {
                isPause = value;
                OnPropertyChanged("IsPause");
                var resources = Application.Current.Resources.MergedDictionaries[0];
                var continueText = resources["PROGRAM_CONTI"].ToString();
                var pauseText = resources["PROGRAM_PAUSE"].ToString();
                IsPauseString = isPause.HasValue ? (isPause == true ? continueText : pauseText) : "";
                OnPropertyChanged("IsPauseString");
            }
        }
        public string IsPauseString { get; set; }
        public bool ButtonEnable { get; private set; } = true;
        /// <summary>
        /// The programme run last started. It is still in progress until this task ends, even
        /// after a stop has set IsRunning false.
        /// </summary>
        public Task ProgrammeRun { get; set; } = Task.CompletedTask;
        private bool isSelectDevice;
        public bool IsSelectDevice
        {
            get { return isSelectDevice; }
            set { isSelectDevice = value; OnPropertyChanged("IsSelectDevice"); }
        }

        /// <summary>
        /// Full histories, one sample per non-null set of ValtagValue, CurrentValue or PowerValue.
        /// They grow without limit until ClearHistoryData.
        /// </summary>
        public List<double> ValtagDataList_all { get; private set; } = new List<double>();
        public List<double> CurrentDataList_all { get; private set; } = new List<double>();
        public List<double> PowerDataList_all { get; private set; } = new List<double>();

        /// <summary>
        /// Within this class these series are only cleared, in ClearHistoryData.
        /// </summary>
        public ChartValues<double> ValtagDataList_compress { get; private set; } = new ChartValues<double>();
        public ChartValues<double> CurrentDataList_compress { get; private set; } = new ChartValues<double>();
        public ChartValues<double> PowerDataList_compress { get; private set; } = new ChartValues<double>();

        /// <summary>
        /// Series bound to the chart. ComputeChartDataAsync feeds them, while the simulation
        /// constructor replaces them with generated data.
        /// </summary>
        public ChartValues<double> ValtagDataList { get; private set; } = new ChartValues<double>();
        public ChartValues<double> CurrentDataList { get; private set; } = new ChartValues<double>();
        public ChartValues<double> PowerDataList { get; private set; } = new ChartValues<double>();

        private double? valtagValue = 0;
        public double? ValtagValue
        {
            get { return valtagValue; }
            set
            {
                // A null reading returns here, so it neither changes the displayed value nor adds
                // a history sample. Every non-null set appends a sample, even when the value is
                // unchanged.
                if (value == null) { return; }
                valtagValue = value;
                if (valtagValue != null)
                {
                    valtagValue = Math.Round((double)valtagValue, digits_v);
                    ValtagDataList_all.Add((double)valtagValue);
                }
                OnPropertyChanged("ValtagValue");
            }
        }
        private double? setValtagValue = 0;
        public double? SetValtagValue
        {
            get { return setValtagValue; }
            set
            {
                // The voltage cap also keeps set voltage times set current within MaxPower, using
                // the set current as it stands now. A set current of 0 gives Infinity here, so the
                // plain MaxValtag clamp applies. With 5 A, 220 / 5 = 44 is above 35.2, so
                // MaxValtag applies too. A null set current sets no cap, like 0.
                double spDouble = MaxPower / setCurrentValue ?? double.PositiveInfinity;
                if (spDouble < MaxValtag)
                {
                    setValtagValue = value < 0 ? 0 : value > spDouble ? spDouble : value;
                }
                else
                {
                    setValtagValue = value < 0 ? 0 : value > MaxValtag ? MaxValtag : value;
                }
                // A null value makes every lifted comparison above false, so it is stored as null
                // and rounding is skipped.
                if (setValtagValue != null)
                {
                    setValtagValue = Math.Round((double)setValtagValue, digits_v);
                }
                OnPropertyChanged("SetValtagValue");
            }
        }
        private double? deviceSetValtagValue = 0;
        /// <summary>
        /// Device-reported setpoint. Null is always stored and announced. A non-null value within
        /// 0.0001 of the stored one returns with no event, so polling 12.00 again leaves bindings
        /// quiet.
        /// </summary>
        public double? DeviceSetValtagValue
        {
            get { return deviceSetValtagValue; }
            set
            {
                if (value == null)
                {
                    deviceSetValtagValue = value;
                }
                else
                {
                    if (deviceSetValtagValue != null && Math.Abs((double)deviceSetValtagValue - (double)value) < 0.0001) { return; }
                    deviceSetValtagValue = Math.Round((double)value, digits_v);
                }

                OnPropertyChanged("DeviceSetValtagValue");
            }
        }
        private double? currentValue = 0;
        public double? CurrentValue
        {
            get { return currentValue; }
            set
            {
                // Same rule as ValtagValue, but rounded to digits_c places: 1.23456 is stored as
                // 1.235 and appended to the current history.
                if (value == null) { return; }
                currentValue = value;
                if (currentValue != null)
                {
                    currentValue = Math.Round((double)currentValue, digits_c);
                    CurrentDataList_all.Add((double)currentValue);
                }
                OnPropertyChanged("CurrentValue");
            }
        }
        private double? setCurrentValue = 0;
        public double? SetCurrentValue
        {
            get { return setCurrentValue; }
            set
            {
                // This mirrors the voltage cap: current is held to MaxPower divided by the present
                // set voltage. At 0 V the quotient is Infinity and MaxCurrent applies. At 35.2 V,
                // 220 / 35.2 = 6.25 is above 6.2, so MaxCurrent applies. A null set voltage sets no
                // cap, like 0 V.
                double spDouble = MaxPower / setValtagValue ?? double.PositiveInfinity;
                if (spDouble < MaxCurrent)
                {
                    setCurrentValue = value < 0 ? 0 : value > spDouble ? spDouble : value;
                }
                else
                {
                    setCurrentValue = value < 0 ? 0 : value > MaxCurrent ? MaxCurrent : value;
                }
                if (setCurrentValue != null)
                {
                    setCurrentValue = Math.Round((double)setCurrentValue, digits_c);
                }
                OnPropertyChanged("SetCurrentValue");
            }
        }
        private double? deviceSetCurrentValue = 0;
        /// <summary>
        /// Same change filter as DeviceSetValtagValue, rounded to digits_c: a stored 1.000 followed
        /// by 1.00004 raises no event.
        /// </summary>
        public double? DeviceSetCurrentValue
        {
            get { return deviceSetCurrentValue; }
            set
            {
                if (value == null)
                {
                    deviceSetCurrentValue = value;
                }
                else
                {
                    if (deviceSetCurrentValue != null && Math.Abs((double)deviceSetCurrentValue - (double)value) < 0.0001) { return; }
                    deviceSetCurrentValue = Math.Round((double)value, digits_c);
                }
                OnPropertyChanged("DeviceSetCurrentValue");
            }
        }
        private double? powerValue = 0;
        /// <summary>
        /// Unlike voltage and current, a null here is stored and announced, though it adds no
        /// history sample. Power rounds to digits_v places, so 12.34 × 1.234 = 15.22756 becomes
        /// 15.23.
        /// </summary>
        public double? PowerValue
        {
            get { return powerValue; }
            set
            {
                powerValue = value;
                if (powerValue != null)
                {
                    powerValue = Math.Round((double)powerValue, digits_v);
                    PowerDataList_all.Add((double)powerValue);
                }
                OnPropertyChanged("PowerValue");
            }
        }
        private bool? _DeviceOVPState;
        /// <summary>
        /// Null means the last read of the state failed. True means the reply's first byte was
        /// ASCII '1'.
        /// </summary>
        public bool? DeviceOVPState
        {
            get { return _DeviceOVPState; }
            set { _DeviceOVPState = value; OnPropertyChanged("DeviceOVPState"); }
        }
        private bool _SetOVPState;
        public bool SetOVPState
        {
            get { return _SetOVPState; }
            set { _SetOVPState = value; OnPropertyChanged("SetOVPState"); }
        }
        private double? _DeviceReadOVPValue;
        public double? DeviceReadOVPValue
        {
            get { return _DeviceReadOVPValue; }
            set { _DeviceReadOVPValue = value; OnPropertyChanged("DeviceReadOVPValue"); }
        }
        private double? _SetOVPValue = 0;
        public double? SetOVPValue
        {
            get { return _SetOVPValue; }
            set
            {
                // Clamped only to 0 through MaxOVP, with no power coupling. 40 becomes 37, and a
                // null value stays null.
                _SetOVPValue = value < 0 ? 0 : value > MaxOVP ? MaxOVP : value;
                if (_SetOVPValue != null)
                {
                    _SetOVPValue = Math.Round((double)_SetOVPValue, digits_v);
                }
                OnPropertyChanged("SetOVPValue");
            }
        }
        private bool? _DeviceOCPState;
        public bool? DeviceOCPState
        {
            get { return _DeviceOCPState; }
            set { _DeviceOCPState = value; OnPropertyChanged("DeviceOCPState"); }
        }
        private bool _SetOCPState;
        public bool SetOCPState
        {
            get { return _SetOCPState; }
            set { _SetOCPState = value; OnPropertyChanged("SetOCPState"); }
        }
        private double? _DeviceReadOCPValue;
        public double? DeviceReadOCPValue
        {
            get { return _DeviceReadOCPValue; }
            set { _DeviceReadOCPValue = value; OnPropertyChanged("DeviceReadOCPValue"); }
        }
        private double? _SetOCPValue = 0;
        public double? SetOCPValue
        {
            get { return _SetOCPValue; }
            set
            {
                // Clamped to 0 through MaxOCP, then rounded to digits_c places, so 7.5 becomes 7.
                _SetOCPValue = value < 0 ? 0 : value > MaxOCP ? MaxOCP : value;
                if (_SetOCPValue != null)
                {
                    _SetOCPValue = Math.Round((double)_SetOCPValue, digits_c);
                }
                OnPropertyChanged("SetOCPValue");
            }
        }
        private double? valtagStep = 1.0;
        public double? ValtagStep
        {
            get { return valtagStep; }
            set
            {
                // Step size for voltage adjustment, held between 0 and 10 and rounded to digits_v
                // places.
                valtagStep = value < 0 ? 0 : value > 10 ? 10 : value;
                if (valtagStep != null)
                {
                    valtagStep = Math.Round((double)valtagStep, digits_v);
                }
                OnPropertyChanged("ValtagStep"); 
            }
        }
        private double? currentStep = 0.1;
        public double? CurrentStep
        {
            get { return currentStep; }
            set
            {
                // Step size for current adjustment, held between 0 and 1 and rounded to digits_c
                // places, so 0.12345 becomes 0.123.
                currentStep = value < 0 ? 0 : value > 1 ? 1 : value;
                if (currentStep != null)
                {
                    currentStep = Math.Round((double)currentStep, digits_c);
                }
                OnPropertyChanged("CurrentStep");
            }
        }

        private ObservableCollection<ProgrammeItemData> defineProgrammeItems;
        /// <summary>
        /// Created on first access with seven items. Each Index is the count before the add plus
        /// one, giving 1 to 7. There is no setter, so this collection instance lasts for the
        /// object's lifetime.
        /// </summary>
        public ObservableCollection<ProgrammeItemData> DefineProgrammeItems
        {
            get
            {
                if (defineProgrammeItems == null)
                {
                    defineProgrammeItems = new ObservableCollection<ProgrammeItemData>();
                    for (int i = 0; i < 7; i++)
                    {
                        defineProgrammeItems.Add(new ProgrammeItemData()
                        {
                            Index = defineProgrammeItems.Count() + 1
                        });
                    }
                }
                return defineProgrammeItems;
            }
        }
        private ProgrammeItemData selectDefineProgrammeItem;
        /// <summary>
        /// ExecProgramDataAsync sets this to the step in progress and clears it when the run ends.
        /// </summary>
        public ProgrammeItemData SelectDefineProgrammeItem
        {
            get
            {
                return selectDefineProgrammeItem;
            }
            set
            {
                selectDefineProgrammeItem = value;
                OnPropertyChanged("SelectDefineProgrammeItem");
            }
        }
        public string Com
        {
            get { return com; }
            set
            {
                com = value;
                OnPropertyChanged("Com");
            }
        }
        /// <summary>
        /// 添加一份设备
        /// </summary>
        /// <param name="com"></param>
        public SingleDeviceData(string com, bool isSim = false)
        {
            // The constructor opens the adapter for the given port name. It neither sets SN nor
            // registers the device in DeviceDataList.
            Com = com;
            adapter_Com = new DeviceAdapter_Com(com, isSim);
            if (isSim)
            {
                // Simulation mode shows generated curves at once, since no device feeds the
                // history lists.
                CreateDataForChart();
            }

        }
        public async Task<bool?> TestDeviceConnect()
        {
            return await adapter_Com.TestDevice();
        }
        /// <summary>
        /// 生成设备SN
        /// </summary>
        /// <returns></returns>
        public static byte CreateSn()
        {
            // Returns the lowest key from 1 to 254 not yet in the registry. With keys 1, 2 and 4
            // taken it returns 3. It returns 0 when all are taken, and 255 is never returned.
            for (byte i = 1; i < 255; i++)
            {
                if (!DeviceDataList.ContainsKey(i))
                {
                    return i;
                }
            }
            return 0;
        }
        /// <summary>
        /// The other members use adapter_Com without a null check, so no command, read or poll
        /// should run after Close.
        /// </summary>
        public void Close()
        {
            adapter_Com?.CloseCom();
            adapter_Com = null;
        }
        /// <summary>
        /// 执行未来计划任务
        /// </summary>
        /// <returns></returns>
        public async Task ExecProgramDataAsync(bool isLoop)
        {
            // These early returns come before any command is sent and before the try block, so the
            // device is left untouched.
            if (DefineProgrammeItems.Count() < 1)
            {
                IsRunning = false;
                return;
            }
            var validItems = DefineProgrammeItems.Where(o => o.IsValidData).ToList();
            if (validItems.Count() < 1)
            {
                IsRunning = false;
                return;
            }
            // The setpoints go to zero before the output turns on, so the output starts at 0 V and
            // 0 A rather than at old setpoints.
            await SendVoltag(0);
            await SendCurrent(0);
            await SendOutput(1);
            // Every return inside the try, and any exception (swallowed by the empty catch),
            // passes through finally, which shuts the output off.
            try
            {
                do
                {
                    for (int i = 0; i < validItems.Count(); i++)
                    {
                        // The caller must set IsRunning true before calling, or the first check
                        // ends the run. Stopping means setting IsRunning false, which is seen
                        // before each step, every 200 ms while paused, and every 100 ms while
                        // waiting.
                        if (!IsRunning) { return; }
                        while (IsPause == true)
                        {
                            await Task.Delay(200);
                            if (!IsRunning) { return; }
                        }
                        var item = validItems[i];
                        SelectDefineProgrammeItem = item;
                        // After this range clamp the SetValtagValue setter also applies the power
                        // cap, using the current set by the previous step. For example, 30 V with
                        // 5 A still set gives 220 / 5 = 44, so 30 V stands.
                        if (item.Valtag < 0)
                        {
                            SetValtagValue = 0;
                        }
                        else if (item.Valtag > MaxValtag)
                        {
                            SetValtagValue = MaxValtag;
                        }
                        else
                        {
                            SetValtagValue = item.Valtag;
                        }
                        // The rounded value that the setter kept is sent, not the raw item value.
                        await SendVoltag(SetValtagValue);

                        if (item.Current < 0)
                        {
                            SetCurrentValue = 0;
                        }
                        else if (item.Current > MaxCurrent)
                        {
                            SetCurrentValue = MaxCurrent;
                        }
                        else
                        {
                            SetCurrentValue = item.Current.Value;
                        }
                        await SendCurrent(SetCurrentValue);
                        // The wait is DelaySecond × 10 slices of 100 ms, so 3 seconds gives 30
                        // slices. Stop checks happen between slices.
                        for (int j = 0; j < item.DelaySecond * 10; j++)
                        {
                            if (!IsRunning) { return; }
                            await Task.Delay(100);
                        }
                    }
                } while (isLoop && IsRunning);
            }
            catch { }
            finally
            {
                // IsRunning is cleared first so items and labels update. Zero voltage, zero
                // current and output off follow in that order.
                IsRunning = false;
                await SendVoltag(0);
                await SendCurrent(0);
                await SendOutput(0);
                SelectDefineProgrammeItem = null;
            }
        }
        public async Task SendPWM(int value)
        {
            // The leading byte in each command here equals the buffer length. The value goes low
            // byte first and keeps only its low 16 bits, so 1000 (0x03E8) is sent as 0xE8, 0x03.
            byte[] buff = new byte[] { 4, 33, (byte)(value & 0xff), (byte)(value >> 8 & 0xff) };
            await adapter_Com.SendCmd(buff);
        }
        public async Task SendPWM2(int value)
        {
            // Same layout as SendPWM with a different command byte.
            byte[] buff = new byte[] { 4, 34, (byte)(value & 0xff), (byte)(value >> 8 & 0xff) };
            await adapter_Com.SendCmd(buff);
        }
        public async Task SendVoltag(double? value)
        {
            if (value == null) { return; }
            // Volts go out as hundredths in a little-endian 16-bit value: 12.34 V becomes 1234 =
            // 0x04D2, sent as 0xD2 then 0x04. The value is rounded to the nearest hundredth, and
            // only values up to 327.67 V fit in a short.
            var lowV = (short)Math.Round((double)value * 100);

            byte[] buff = new byte[] { 4, 07, (byte)(lowV & 0xff), (byte)(lowV >> 8 & 0xff) };
            await adapter_Com.SendCmd(buff);
        }
        public async Task SendCurrent(double? value)
        {
            if (value == null) { return; }
            // Amps go out as thousandths in the same little-endian form: 1.234 A becomes 1234,
            // sent as 0xD2, 0x04. Only values up to 32.767 A fit in a short.
            var lowC = (short)Math.Round((double)value * 1000);
            byte[] buff = new byte[] { 4, 08, (byte)(lowC & 0xff), (byte)(lowC >> 8 & 0xff) };
            await adapter_Com.SendCmd(buff);
        }
        /// <summary>
        /// Serializes SendOutput and ReadOutputState. Since await is not allowed inside a lock,
        /// both block on the adapter task with Result.
        /// </summary>
        private object rwLock = new object();
        public async Task SendOutput(byte value)
        {
            lock (rwLock)
            {
                byte[] buff = new byte[] { 3, 06, (value) };
                _ = adapter_Com.SendCmd(buff).Result;
                // The lock is held for 200 ms after the command, so an output-state read that
                // follows waits at least that long. The method has no await and finishes on the
                // caller's thread before it returns its task.
                Thread.Sleep(200);
            }
        }
        public async Task<double?> ReadVoltag()
        {
            byte[] buff = new byte[] { 2, 0x09 };
            // The reply text is voltage in hundredths, so "1234" gives 12.34 V. A failed read
            // returns null with no history sample, and the poll loop treats that null as a lost
            // connection.
            var rt = await SendCmdAndReadValue(buff);
            if (rt == null)
            {
                return null;
            }
            ValtagValue = rt / 100;
            return ValtagValue;
        }
        public async Task<double?> ReadCurrent()
        {
            byte[] buff = new byte[] { 2, 0x0A };
            var rt = await SendCmdAndReadValue(buff);
            // After a failed read the previous reading (0 before any success) is stored again, so
            // the current history gets a sample with the voltage and power ones. This never
            // returns null, and the poll loop computes power from that older current.
            CurrentValue = (rt == null) ? CurrentValue : rt / 1000;
            return CurrentValue;
        }
        public async Task<bool?> ReadOutputState()
        {
            // Under rwLock a read cannot interleave with an output command and its 200 ms settle
            // time.
            lock (rwLock)
            {
                byte[] buff = new byte[] { 2, 0x14 };
                var rt = adapter_Com.SendAndRead(buff).Result;
                if (!rt.Item1)
                {
                    // A failed read sets IsOutPut and, through its setter, SetOutPut to null.
                    IsOutPut = null;
                    return IsOutPut;
                }
                // Output counts as on only when the first reply byte is ASCII '1'; any other byte
                // means off.
                IsOutPut = rt.Item2[0] == 0x31;
                return IsOutPut;
            }
        }
        public async Task<double?> ReadSetValtag()
        {
            byte[] buff = new byte[] { 2, 0x12 };
            var rt = await SendCmdAndReadValue(buff);
            // The reply is in hundredths, so "1250" gives 12.5 V. A failed read stores null, which
            // DeviceSetValtagValue always announces.
            DeviceSetValtagValue = (rt == null) ? rt : rt / 100f;
            return DeviceSetValtagValue;
        }
        public async Task<double?> ReadSetCurrent()
        {
            byte[] buff = new byte[] { 2, 0x13 };
            var rt = await SendCmdAndReadValue(buff);
            // Thousandths here, so "1500" gives 1.5 A.
            DeviceSetCurrentValue = (rt == null) ? rt : rt / 1000f;
            return DeviceSetCurrentValue;
        }
        public async Task<bool?> ReadDeviceOVPState()
        {
            byte[] buff = new byte[] { 2, 0x1B };
            var rt = await adapter_Com.SendAndRead(buff);
            // Same reply rule as the output state: ASCII '1' in the first byte means enabled, and
            // failure gives null.
            if (rt.Item1)
            {
                DeviceOVPState = rt.Item2[0] == 0x31;
            }
            else
            {
                DeviceOVPState = null;
            }
            return DeviceOVPState;
        }
        public async Task SendOVPState(byte value)
        {
            // The value byte goes out unchanged. This sends only and reads no reply.
            byte[] buff = new byte[] { 3, 25, value };
            await adapter_Com.SendCmd(buff);
        }
        public async Task<bool?> ReadDeviceOCPState()
        {
            byte[] buff = new byte[] { 2, 0x1C };
            var rt = await adapter_Com.SendAndRead(buff);
            if (rt.Item1)
            {
                DeviceOCPState = rt.Item2[0] == 0x31;
            }
            else
            {
                DeviceOCPState = null;
            }
            return DeviceOCPState;
        }
        public async Task SendOCPState(byte value)
        {
            byte[] buff = new byte[] { 3, 26, value };
            await adapter_Com.SendCmd(buff);
        }
        public async Task<double?> ReadSetOVP()
        {
            byte[] buff = new byte[] { 2, 0x1D };
            var rt = await SendCmdAndReadValue(buff);
            // OVP comes back in hundredths and OCP below in thousandths, matching the scales
            // SendOVP and SendOCP use.
            DeviceReadOVPValue = (rt == null) ? rt : rt / 100f;
            return DeviceReadOVPValue;
        }
        public async Task<double?> ReadSetOCP()
        {
            byte[] buff = new byte[] { 2, 0x1E };
            var rt = await SendCmdAndReadValue(buff);
            DeviceReadOCPValue = (rt == null) ? rt : rt / 1000f;
            return DeviceReadOCPValue;
        }
        public async Task SendOVP(double? value)
        {
            if (value == null) { return; }
            // Same encoding as SendVoltag: 37 V becomes 3700, sent low byte first.
            var lowC = (short)Math.Round((double)value * 100);
            byte[] buff = new byte[] { 4, 0x17, (byte)(lowC & 0xff), (byte)(lowC >> 8 & 0xff) };
            await adapter_Com.SendCmd(buff);
        }
        public async Task SendOCP(double? value)
        {
            if (value == null) { return; }
            // Same encoding as SendCurrent: 7 A becomes 7000, sent low byte first.
            var lowC = (short)Math.Round((double)value * 1000);
            byte[] buff = new byte[] { 4, 0x18, (byte)(lowC & 0xff), (byte)(lowC >> 8 & 0xff) };
            await adapter_Com.SendCmd(buff);
        }
        /// <summary>
        /// 特殊指令，获取返回的值
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        private async Task<double?> SendCmdAndReadValue(byte[] cmd)
        {
            // The reply bytes are decoded with Encoding.Default and parsed with the current
            // culture. The result is null if the read failed or the text is not a number.
            var rt = await adapter_Com.SendAndRead(cmd);
            if (!rt.Item1) { return null; }
            if (double.TryParse(Encoding.Default.GetString(rt.Item2), out double val))
            {
                return val;
            }
            return null;
        }
        public async Task<bool> WriteSN(byte sn)
        {
            byte[] buff = new byte[] { 3, 17, sn };
            // SN changes only when the adapter reports the write succeeded. The key in
            // DeviceDataList is left unchanged.
            var rt = await adapter_Com.SendCmd(buff);
            if (rt)
            {
                SN = sn;
            }
            return rt;
        }
        public async Task<byte?> ReadSN()
        {
            byte[] buff = new byte[] { 2, 21 };
            var rt = await adapter_Com.SendAndRead(buff);
            if (rt.Item1 && rt.Item2.Any())
            {
                // byte.Parse throws on text that is not a whole number from 0 to 255. A failed or
                // empty reply returns null and leaves SN unchanged.
                var result = byte.Parse(Encoding.Default.GetString(rt.Item2));
                SN = result;
                return result;
            }
            return null;
        }
        public async Task ShowSN()
        {
            byte[] buff = new byte[] { 2, 22 };
            // Sends without reading any reply.
            await adapter_Com.SendCmd(buff);
        }

        /// <summary>
        /// Number of points in the chart window, and the number of samples the simulation
        /// generates.
        /// </summary>
        private int MaxShowDataCount = 100;
        private void CreateDataForChart()
        {
            // Generates 100 triangle-wave samples. Voltage starts at 25.2, current at 1.1, and
            // power is their product cut to a whole number (27.72 gives 27). Each direction flips
            // once the value has passed its bound, so values overshoot by one step.
            double startVal = 25d;
            double startCur = 1d;
            double startPower = 10;
            double maxCur = 2;
            double minCur = 0.5;
            double maxVal = 30;
            double minVal = 20;
            double addvalue = 0.2;
            double addCurrentValue = 0.1;
            ChartValues<double> valtags = new ChartValues<double>();
            ChartValues<double> currents = new ChartValues<double>();
            ChartValues<double> powers = new ChartValues<double>();
            for (int i = 0; i < MaxShowDataCount; i++)
            {
                startVal += addvalue;
                startCur += addCurrentValue;
                startPower = Math.Abs((int)(startVal * startCur));
                valtags.Add(startVal);
                currents.Add(startCur);
                powers.Add(startPower);
                if (startVal > maxVal || startVal < minVal)
                {
                    addvalue *= -1;
                }
                if (startCur > maxCur || startCur < minCur)
                {
                    addCurrentValue *= -1;
                }
            }
            // New series objects replace the old ones without a change event. That only works
            // because this runs from the constructor, before any binding reads them.
            ValtagDataList = valtags;
            CurrentDataList = currents;
            PowerDataList = powers;
        }
        /// <summary>
        /// Number of power samples already taken into the chart series.
        /// </summary>
        private int lastDataCount;
        /// <summary>
        /// 计算表图中的数据
        /// </summary>
        /// <returns></returns>
        public async Task ComputeChartDataAsync()
        {
            try
            {
                // Power is the last history appended in each successful poll pass, so its count
                // marks a complete sample.
                var count = PowerDataList_all.Count;
                if (lastDataCount >= count)
                {
                    // With no new sample this 200 ms wait paces the chart loop.
                    await Task.Delay(200);
                    return;
                }
                lastDataCount = count;
                //最近100个数据
                if (count <= MaxShowDataCount)
                {
                    ValtagDataList.Add(ValtagDataList_all.Last());
                    CurrentDataList.Add(CurrentDataList_all.Last());
                    PowerDataList.Add(PowerDataList_all.Last());
                }
                else
                {
                    // Beyond the window the series are rebuilt from the last 100 samples. With 150
                    // samples, Skip(50) keeps samples 51 through 150.
                    var lastValtags = ValtagDataList_all.Skip(count - MaxShowDataCount);
                    var lastCurrents = CurrentDataList_all.Skip(count - MaxShowDataCount);
                    var lastPowers = PowerDataList_all.Skip(count - MaxShowDataCount);
                    ValtagDataList.Clear();
                    CurrentDataList.Clear();
                    PowerDataList.Clear();
                    ValtagDataList.AddRange(lastValtags);
                    CurrentDataList.AddRange(lastCurrents);
                    PowerDataList.AddRange(lastPowers);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// 清除数据
        /// </summary>
        public void ClearHistoryData()
        {
            ValtagDataList_all.Clear();
            CurrentDataList_all.Clear();
            PowerDataList_all.Clear();
            ValtagDataList.Clear();
            CurrentDataList.Clear();
            PowerDataList.Clear();
            ValtagDataList_compress.Clear();
            CurrentDataList_compress.Clear();
            PowerDataList_compress.Clear();
            // Resetting the counter lets the first sample after a clear reach the chart.
            lastDataCount = 0;
        }
        /// <summary>
        /// 开始收集设备的数据
        /// </summary>
        public void BeginCollectDeviceData()
        {
            Task.Run(async () =>
            {
                // Each pass reads voltage first. A failure marks the device disconnected, waits 2
                // seconds and skips the rest of the pass. Successful passes run back to back,
                // paced only by the reads.
                while (IsDeviceOnLine)
                {
                    try
                    {
                        var valtag = await ReadVoltag();
                        if (valtag == null)
                        {
                            ConnectState = false;
                            await Task.Delay(2000);
                            continue;
                        }
                        ConnectState = true;
                        // A failed current read yields the previous current, so power is still
                        // computed and all three histories grow together.
                        var current = ReadCurrent().Result;
                        // The history power sample is voltage times current, for example 12.34 ×
                        // 1.234 = 15.23 after rounding.
                        PowerValue = valtag * current;
                        _ = ReadOutputState().Result;
                        _ = ReadSetValtag().Result;
                        _ = ReadSetCurrent().Result;
                        _ = ReadDeviceOVPState().Result;
                        _ = ReadDeviceOCPState().Result;
                        _ = ReadSetOVP().Result;
                        _ = ReadSetOCP().Result;
                    }
                    catch (Exception ex)
                    {
                        // An exception in any read also marks the device disconnected and retries
                        // after 2 seconds.
                        ConnectState = false;
                        await Task.Delay(2000);
                        Console.WriteLine(ex);
                        continue;
                    }
                }
            });
        }
        public void BeginComputeChartDataAsync()
        {
            Task.Run(async () =>
            {
                while (IsDeviceOnLine)
                {
                    try
                    {
                        // When there is new data, ComputeChartDataAsync returns without waiting,
                        // so the next check starts at once.
                        await ComputeChartDataAsync();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex);
                        // The loop stops for good on the first exception that escapes
                        // ComputeChartDataAsync.
                        break;
                    }
                }
            });
        }
        /// <summary>
        /// 属性更改监听时间
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the PropertyChanged event if needed.
        /// </summary>
        /// <param name="name">The name of property that changes value.</param>
        protected void OnPropertyChanged(string name)
        {
            // Raised on whatever thread runs the setter, which for polled values is the background
            // poll thread.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
