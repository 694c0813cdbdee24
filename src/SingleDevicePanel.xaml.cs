/*
 * Code-behind for one device's panel. Its buttons and check boxes take set values from the bound
 * SingleDeviceData and pass them to that object's async send methods, or edit its list of
 * programme steps. Programme runs go onto pool threads and are steered only by the IsRunning and
 * IsPause flags on the same object. Double-clicks and the delete menu item go to the host through
 * events. SetDataContext should come first, since until then every handler acts on the instance
 * built in the field initializer.
 */
using LiveCharts.Wpf;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;

namespace HDP135V6.Ver11
{
    /// <summary>
    /// SingleDevicePanel.xaml 的交互逻辑
    /// </summary>
    public partial class SingleDevicePanel : UserControl
    {
        /// <summary>
        /// Each handler reads this property, and SetDataContext replaces it; the initializer's
        /// instance is used only until that call.
        /// </summary>
        public SingleDeviceData deviceData { get; private set; } = new SingleDeviceData("com100", true);
        private Random random = new Random();
        public SingleDevicePanel()
        {
            InitializeComponent();
        }

        public void SetDataContext(SingleDeviceData data)
        {
            // The field and the DataContext are set together, so the XAML bindings and the click
            // handlers work on the same object.
            this.deviceData = data;
            this.DataContext= this.deviceData;
        }
        private async void btn_valtag_Click(object sender, RoutedEventArgs e)
        {
            await deviceData.SendVoltag(deviceData.SetValtagValue);
        }

        private async void btn_valtag_lt_Click(object sender, RoutedEventArgs e)
        {
            // The step is applied to the value the device reports, not to the edit box. For
            // example, a device at 12.0 with a step of 0.5 is sent 11.5 whatever the box held, and
            // the box is overwritten with 11.5.
            deviceData.SetValtagValue = deviceData.DeviceSetValtagValue - deviceData.ValtagStep;
            await deviceData.SendVoltag(deviceData.SetValtagValue);
        }

        private async void btn_valtag_gt_Click(object sender, RoutedEventArgs e)
        {
            // Same rule as the decrement: the device's reported value plus one step is written to
            // the box and then sent.
            deviceData.SetValtagValue = deviceData.DeviceSetValtagValue + deviceData.ValtagStep;
            await deviceData.SendVoltag(deviceData.SetValtagValue);
        }

        private async void btn_current_Click(object sender, RoutedEventArgs e)
        {
            await deviceData.SendCurrent(deviceData.SetCurrentValue);
        }

        private async void btn_current_lt_Click(object sender, RoutedEventArgs e)
        {
            // Current follows the voltage rule: the device's reported current minus CurrentStep
            // becomes the new set value.
            deviceData.SetCurrentValue = deviceData.DeviceSetCurrentValue - deviceData.CurrentStep;
            await deviceData.SendCurrent(deviceData.SetCurrentValue);
        }

        private async void btn_current_gt_Click(object sender, RoutedEventArgs e)
        {
            // The device's reported current plus CurrentStep is stored and sent.
            deviceData.SetCurrentValue = deviceData.DeviceSetCurrentValue + deviceData.CurrentStep;
            await deviceData.SendCurrent(deviceData.SetCurrentValue);
        }

        private void btn_program_add_Click(object sender, RoutedEventArgs e)
        {
            // Indexes are 1-based and come from the row count. After the last row is removed, the
            // next add reuses its number: with 3 rows, the new row gets 4.
            deviceData.DefineProgrammeItems.Add(new ProgrammeItemData { Index = deviceData.DefineProgrammeItems.Count() + 1 });

        }

        private void btn_program_subtract_Click(object sender, RoutedEventArgs e)
        {
            // Only the last row is removed, so the remaining indexes stay contiguous; an empty
            // list is left as it is.
            if(deviceData.DefineProgrammeItems.Any())
            { deviceData.DefineProgrammeItems.Remove(deviceData.DefineProgrammeItems.LastOrDefault()); }
        }

        private void btn_program_clear_Click(object sender, RoutedEventArgs e)
        {
            // Rows are kept and only their values are cleared, so the step numbering does not
            // change.
            deviceData.DefineProgrammeItems.ToList().ForEach(o => o.ClearValue());
        }

        private void btn_program_begin_order_Click(object sender, RoutedEventArgs e)
        {
            // A stop re-enables the start buttons at once, but the stopped run may still be ending;
            // until it has, a click starts nothing.
            if (!deviceData.ProgrammeRun.IsCompleted) { return; }
            deviceData.IsRunning= true;
            // The programme runs on a pool thread, so the click returns at once; IsRunning is set
            // before the task starts so pause and stop act on this run, and it disables the start
            // buttons until the run ends or is stopped.
            deviceData.ProgrammeRun = Task.Run(async () =>{                await deviceData.ExecProgramDataAsync(false);            });
        }

        private void btn_program_begin_loop_Click(object sender, RoutedEventArgs e)
        {
            // This uses the same guard and flag order as the single run; passing true selects the
            // looping mode of ExecProgramDataAsync.
            if (!deviceData.ProgrammeRun.IsCompleted) { return; }
            deviceData.IsRunning = true;
            deviceData.ProgrammeRun = Task.Run(async () => { await deviceData.ExecProgramDataAsync(true ); });
        }

        private void DataGrid_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            // The step values are nullable, so a blanked cell goes back to null.
            if (e.PropertyType == typeof(double?) && e.Column is DataGridTextColumn column)
            {
                ((Binding)column.Binding).Converter = (StringEmptyToNull)FindResource("StringEmptyToNull");
            }
        }

        private void btn_program_pause_Click(object sender, RoutedEventArgs e)
        {
            // Pause is toggled only while a run is flagged, and a second click flips it back.
            if (deviceData.IsRunning)
            {
                deviceData.IsPause = !deviceData.IsPause;
            }
        }


        private void btn_program_end_Click(object sender, RoutedEventArgs e)
        {
            // Only the flag is cleared here. Nothing cancels or awaits ProgrammeRun, so the task
            // itself must notice the flag.
            deviceData.IsRunning = false;
        }

        private void btn_split_outPutSet_Click(object sender, RoutedEventArgs e)
        {
            // The two rows share the panel: the chosen one takes all star space and the other
            // collapses to zero pixels.
            this.gridRow_outputSet.Height = new GridLength(1, GridUnitType.Star);
            this.gridRow_program.Height = new GridLength(0, GridUnitType.Pixel);
        }

        private void btn_split_program_Click(object sender, RoutedEventArgs e)
        {
            this.gridRow_outputSet.Height = new GridLength(0, GridUnitType.Pixel);
            this.gridRow_program.Height = new GridLength(1, GridUnitType.Star);
        }

        private async void checkBox_outputState_Checked(object sender, RoutedEventArgs e)
        {
            // Checking sends 1 and unchecking sends 0, with no check of what the device currently
            // reports.
            await deviceData.SendOutput(1);
        }

        private async void checkBox_outputState_Unchecked(object sender, RoutedEventArgs e)
        {
            await deviceData.SendOutput(0);
        }

        private void menuItem_downLoadData_Click(object sender, RoutedEventArgs e)
        {
            // Each series becomes one comma-separated line under a label line, giving six lines
            // passed to the shared save helper.
            var str_valtag = string.Join(",", deviceData.ValtagDataList_all);
            var str_current = string.Join(",", deviceData.CurrentDataList_all);
            var str_power = string.Join(",", deviceData.PowerDataList_all);
            MainPanel.SaveToTxt(strList: new List<string>(){ "Valtag:", str_valtag ,"Current:",  str_current , "Power:" ,  str_power });
        }

        private void menuItem_upLoadData_Click(object sender, RoutedEventArgs e)
        {

        }

        private void menuItem_clearData_Click(object sender, RoutedEventArgs e)
        {
            deviceData.ClearHistoryData();
        }

        private void menuItem_showAllData_Click(object sender, RoutedEventArgs e)
        {

        }

        private void menuItem_showLastData_Click(object sender, RoutedEventArgs e)
        {

        }
        public event Action<string> SelectDeviceChanged;
        private void UserControl_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Only the Com value is passed, so the host must identify the device by its port name.
            SelectDeviceChanged?.Invoke(this.deviceData.Com);
        }

        public event Action<SingleDeviceData> onDeleteDevice;
        private void menuItem_deleteDevice_Click(object sender, RoutedEventArgs e)
        {
            // The data object itself is handed to the subscriber, which decides how the device and
            // this panel are removed.
            onDeleteDevice?.Invoke(this.deviceData);
        }

        private async void btn_ovp_Click(object sender, RoutedEventArgs e)
        {
            // OVP and OCP values are sent straight from their edit values, with no step applied.
            await deviceData.SendOVP(deviceData.SetOVPValue);
        }

        private async void btn_ocp_Click(object sender, RoutedEventArgs e)
        {
            await deviceData.SendOCP(deviceData.SetOCPValue);
        }

        private async void checkBox_OVPState_Checked(object sender, RoutedEventArgs e)
        {
            // The protection switches follow the output check box pattern: 1 to enable, 0 to
            // disable.
            await deviceData.SendOVPState(1);
        }

        private async void checkBox_OVPState_Unchecked(object sender, RoutedEventArgs e)
        {
            await deviceData.SendOVPState(0);
        }

        private async void checkBox_OCPState_Unchecked(object sender, RoutedEventArgs e)
        {
            await deviceData.SendOCPState(0);
        }

        private async void checkBox_OCPState_Checked(object sender, RoutedEventArgs e)
        {
            await deviceData.SendOCPState(1);
        }
    }
}
