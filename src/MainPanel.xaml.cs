/*
 * A WPF control that finds power-supply style devices on serial ports, gives each one a panel, and
 * lays the panels out in a grid that also resizes the host window. A background task scans ports
 * every three seconds, probes each new port, fixes up the device SN, and hands the device to
 * AddDevice. If nothing is connected, it fills the view with six simulated devices. In this
 * control the two port-keyed dictionaries and the static SN-keyed DeviceDataList are changed only
 * inside Dispatcher.Invoke, and every add or delete ends with RePaintMainPanel. Clicking a panel
 * drives SelectDeviceCom, then SelectDeviceData, then the side detail panel.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace HDP135V6.Ver11
{
    /// <summary>
    /// MainPanel.xaml 的交互逻辑
    /// </summary>
    public partial class MainPanel : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// InitializeComponent must run before any repaint, because RePaintMainPanel uses
        /// grid_mainPanel and the two column definitions created from the XAML.
        /// </summary>
        public MainPanel()
        {
            InitializeComponent();
        }


        #region 委托


        //每一台设备都会有一个与之绑定的SingleDevicePanel
        Dictionary<string,SingleDeviceData> deviceDataDic = new Dictionary<string,SingleDeviceData>();
        /// <summary>
        /// Both dictionaries use the same port-name keys. RePaintMainPanel lays out panels from
        /// devicePanelDic, while SelectDeviceCom looks devices up in deviceDataDic.
        /// </summary>
        Dictionary<string,SingleDevicePanel> devicePanelDic = new Dictionary<string, SingleDevicePanel>();

        #endregion


        #region 自动连接设备的异步任务

        //添加设备数据
        private void AddDevice(SingleDeviceData singleDeviceData)
        {
            // Once eight devices are registered, a newly found device is dropped here and its data
            // collection never starts. A port name or SN already present makes Dictionary.Add
            // throw.
            Dispatcher.Invoke(new Action(() =>
            {
                if (SingleDeviceData.DeviceDataList.Count>=8)
                {
                    return;
                }

                SingleDevicePanel singleDevicePanel= new SingleDevicePanel();
                singleDevicePanel.SetDataContext(singleDeviceData);

                singleDevicePanel.SelectDeviceChanged += DevicePanel_SelectDeviceChanged;
                singleDevicePanel.onDeleteDevice += SingleDevicePanel_onDeleteDevice;
                devicePanelDic.Add(singleDeviceData.Com, singleDevicePanel);

                deviceDataDic.Add(singleDeviceData.Com, singleDeviceData);
                SingleDeviceData.DeviceDataList.Add(singleDeviceData.SN, singleDeviceData);
                // The layout is rebuilt before data collection starts, so the new panel is in the
                // grid when its first readings arrive.
                RePaintMainPanel();

                singleDeviceData.BeginCollectDeviceData();//开始收集数据
                singleDeviceData.BeginComputeChartDataAsync(); //开始计算画图数据

            }));
        }

        /// <summary>
        /// Handles the delete request raised by a device panel and ignores a null argument.
        /// </summary>
        private void SingleDevicePanel_onDeleteDevice(SingleDeviceData obj)
        {
            if (obj!=null)
            {
                DeleteDevice(obj);
            }
        }

        

        private  void AddSimDevice()
        {
            Dispatcher.Invoke(new Action(() =>
            {
                // Voltage is random.Next(100, 3200)/100f, which gives 1.00 to 31.99; a draw of
                // 1250 becomes 12.5. Current gives 0.01 to 5.99. Each set value is copied from its
                // reading.
                Random random =new Random();
                //添加6个虚拟的设备
                for (int i = 0; i < 6; i++)
                {
                    string com = $"Sim{i + 1}";
                    // The SN is i+91, so Sim1 to Sim6 get SNs 91 to 96.
                    byte sn = (byte)(i + 1 + 90);
                    SingleDevicePanel SingleDevicePanel = new SingleDevicePanel();

                    SingleDeviceData singleDeviceData = new SingleDeviceData(com, true);
                    singleDeviceData.ValtagValue = random.Next(100, 3200) / 100f;
                    singleDeviceData.DeviceSetValtagValue = singleDeviceData.ValtagValue;
                    singleDeviceData.CurrentValue = random.Next(1, 600) / 100f;
                    singleDeviceData.DeviceSetCurrentValue = singleDeviceData.CurrentValue;
                    singleDeviceData.SN = sn;

                    SingleDevicePanel.SetDataContext(singleDeviceData);
                    SingleDevicePanel.SelectDeviceChanged += DevicePanel_SelectDeviceChanged;
                    SingleDevicePanel.onDeleteDevice += SingleDevicePanel_onDeleteDevice;
                    devicePanelDic.Add(com, SingleDevicePanel);

                    deviceDataDic.Add(com, singleDeviceData);
                    SingleDeviceData.DeviceDataList.Add(singleDeviceData.SN, singleDeviceData);

                }
                // The grid is repainted once after all six devices are added, not once per device.
                RePaintMainPanel();
            }));

        }

        //删除特定的设备
        private void DeleteDevice(SingleDeviceData deviceData)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                // The last remaining device cannot be removed, so the grid never goes empty
                // through this path.
                if (SingleDeviceData.DeviceDataList.Count == 1)
                {
                    return;
                }
                // The device is marked offline before Close, then removed from all three
                // collections so its port name and SN can be used again.
                deviceData.IsDeviceOnLine = false;
                deviceData.Close();
                deviceDataDic.Remove(deviceData.Com);
                devicePanelDic.Remove(deviceData.Com);

                SingleDeviceData.DeviceDataList.Remove(deviceData.SN);
                RePaintMainPanel();


            }));
        }

        //重新绘制主面板
        private void RePaintMainPanel()
        {
            // Children, columns and rows are all cleared because the layout is rebuilt from
            // scratch on every call.
            grid_mainPanel.Children.Clear();
            grid_mainPanel.ColumnDefinitions.Clear();
            grid_mainPanel.RowDefinitions.Clear();

            if (devicePanelDic.Count <= 4)
            {
                #region 重新设置主窗口的长与宽
                
                // Window width per count: 1 gives 450, 2 gives 900, 3 gives 1200, 4 gives 1400.
                if (devicePanelDic.Count <= 2)
                {
                    AppWindow.ReSetWidth(devicePanelDic.Count*450);
                }
                else if (devicePanelDic.Count == 3)
                {
                    AppWindow.ReSetWidth(devicePanelDic.Count * 400);
                }
                else
                {
                    AppWindow.ReSetWidth(devicePanelDic.Count * 350);
                }
                #endregion
                mainpanelColumnDefinition.Width=new GridLength(1,GridUnitType.Star);
                // A zero-star width hides the side detail column in this single-row layout.
                singlepanelColumnDefinition.Width=new GridLength(0,GridUnitType.Star);
                List<SingleDevicePanel> panelList= devicePanelDic.ToList().Select(o=>o.Value).ToList();
                for (int i = 0; i < panelList.Count; i++)
                {
                    grid_mainPanel.ColumnDefinitions.Add(new ColumnDefinition() { Width=new GridLength(1,GridUnitType.Star) });
                    SingleDevicePanel panel = panelList[i];
                    Grid.SetColumn(panel, i);
                    grid_mainPanel.Children.Add(panel);
                }
                // Selection is cleared here because the detail column is hidden.
                SelectDeviceData =null;
            }
            if (devicePanelDic.Count > 4)
            {
                AppWindow.SetMaxSize();
                // Width is ((n-1)/2+2)*360, so n=5 gives 1440 and n=8 gives 1800.
                AppWindow.ReSetWidth(((devicePanelDic.Count -1)/2+2)*360);
                mainpanelColumnDefinition.Width = new GridLength(1, GridUnitType.Star);
                // With more than four devices, the side column is a fixed 400 pixels so the detail
                // panel is visible.
                singlepanelColumnDefinition.Width = new GridLength(400);
                grid_mainPanel.RowDefinitions.Add(new RowDefinition() { Height=new GridLength(1,GridUnitType.Star)});
                grid_mainPanel.RowDefinitions.Add(new RowDefinition() { Height=new GridLength(1,GridUnitType.Star)});
                List<SingleDevicePanel> panelList = devicePanelDic.ToList().Select(o => o.Value).ToList();
                // The first row takes the larger half: n=5 splits 3/2, n=7 splits 4/3, n=8 splits
                // 4/4.
                int firstRowColumnCount = (panelList.Count - 1) / 2 + 1;
                int secondRowColumnCount = panelList.Count - firstRowColumnCount;
                for (int i = 0; i < firstRowColumnCount; i++)
                {
                    grid_mainPanel.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
                    SingleDevicePanel panel = panelList[i];
                    Grid.SetColumn(panel, i);
                    Grid.SetRow(panel,0);
                    grid_mainPanel.Children.Add(panel);
                }
                // The second row never has more panels than the first, so it reuses the first
                // row's columns and adds none.
                for (int i = 0; i < secondRowColumnCount; i++)
                {
                    SingleDevicePanel panel= panelList[firstRowColumnCount+i];
                    Grid.SetColumn(panel, i);
                    Grid.SetRow(panel, 1);
                    grid_mainPanel.Children.Add(panel);
                }
            }
        }

        /// <summary>
        /// Clicking the already selected panel does nothing. Otherwise the SelectDeviceCom setter
        /// updates SelectDeviceData first, so the detail panel gets the new device.
        /// </summary>
        private void DevicePanel_SelectDeviceChanged(string com)
        {
            if (SelectDeviceCom!=com)
            {
                SelectDeviceCom = com;
                singleDevicePanel.SetDataContext(this.SelectDeviceData);
            }
            
        }
        private string selectDeviceCom = string.Empty;
        public string SelectDeviceCom
        {
            get => selectDeviceCom;
            set
            {
                selectDeviceCom = value;
                OnPropertyChanged("SelectDeviceCom");
                // A port name not in deviceDataDic still raises the change but leaves
                // SelectDeviceData unchanged.
                if (deviceDataDic.ContainsKey(selectDeviceCom))
                {
                    SelectDeviceData = deviceDataDic[selectDeviceCom];
                }
            }
        }

        /// <summary>
        /// This is null until a panel is clicked and is reset to null by any single-row repaint.
        /// </summary>
        private SingleDeviceData selectDeviceData=null;
        public SingleDeviceData SelectDeviceData
        {
            get => selectDeviceData;
            set
            {
                selectDeviceData = value;
                OnPropertyChanged("SelectDeviceData");
            }
        }


        public void AutoConnectDevice()
        {
            // The loop runs while AppWindow.IsAppContinue is true. Any exception shows its message
            // and breaks the loop, which stops scanning for the rest of the run.
            Task.Run(async () =>
            {
                while (AppWindow.IsAppContinue)
                {
                    try
                    {
                        //获取当前所有的串口设备
                        List<string> ComList = SerialPort.GetPortNames().ToList();
                        //排除已经连接的设备
                        foreach (var com in ComList)
                        {
                            // Ports already added are skipped, and only a true result from
                            // TestDeviceConnect goes further. The dictionaries are read on the UI
                            // thread, where they are written.
                            if (!Dispatcher.Invoke(() => deviceDataDic.ContainsKey(com)))
                            {
                                SingleDeviceData singleDeviceData = new SingleDeviceData(com,false);

                                //检测是否是设备
                                bool? isDevice = await singleDeviceData.TestDeviceConnect();

                                if (isDevice == true)
                                {

                                    //如果读到的SN是为初始化的0，说明设备尚未初始化SN序列号，会为设备赋予号
                                    byte? readDeviceSN =await singleDeviceData.ReadSN();
                                    if (readDeviceSN==null)
                                    {
                                        MessageBox.Show("读取设备序列号指令出错,请更新固件版本");
                                        // Skips this port for this pass only; closing it lets the
                                        // next scan try it again.
                                        singleDeviceData.Close();
                                        continue;
                                    }
                                    // Besides SN 0, an SN already held by a registered device also
                                    // gets a new one, which keeps DeviceDataList keys unique.
                                    if(readDeviceSN==0 || Dispatcher.Invoke(() => SingleDeviceData.DeviceDataList.ContainsKey((byte)readDeviceSN)))
                                    {
                                       byte sn= Dispatcher.Invoke(() => SingleDeviceData.CreateSn());
                                        // A zero from CreateSn is treated as failure. The return
                                        // leaves the whole task, so scanning stops, not just this
                                        // port.
                                        if (sn==0)
                                        {
                                            MessageBox.Show("生成序列号异常");
                                            return;
                                        }
                                        await singleDeviceData.WriteSN(sn);
                                    }
                                    await singleDeviceData.ShowSN();
                                    // AddDevice moves onto the UI thread itself, so it is called
                                    // directly from this background task.
                                    AddDevice(singleDeviceData);
                                }
                            }
                        }

                        //如果没有检测到设备，则开启模拟设备
                        if (!Dispatcher.Invoke(() => deviceDataDic.Any()))
                        {
                            // This runs only while deviceDataDic is empty. After the six simulated
                            // devices are added the check fails, and with the limit of eight, at
                            // most two real devices can still join them.
                            AddSimDevice();
                        }

                        // There are three seconds between scans, so a newly plugged port is picked
                        // up within about one interval.
                        await Task.Delay(3000);

                    }
                    catch (Exception e)
                    {

                        MessageBox.Show(e.Message);
                        break;
                    }
                }

            });
        }
        #endregion


        #region 保存

        /// <summary>
        /// An empty list returns true without showing a dialog, and a cancelled dialog returns
        /// false. An empty filter falls back to .txt files. FileMode.Create overwrites an existing
        /// file.
        /// </summary>
        public static bool SaveToTxt(List<string> strList, string defaultFileName="",string filter="")
        {
            if (!strList.Any())
            {
                return true;
            }
            Microsoft.Win32.SaveFileDialog fileDialog = new Microsoft.Win32.SaveFileDialog();
            fileDialog.FileName = defaultFileName;
            fileDialog.Filter = filter;
            if (filter == "")
            {
                fileDialog.Filter = "txt文件(*.txt)|*.txt";
            }
            if (fileDialog.ShowDialog() == true)
            {
                FileStream fs = new FileStream(fileDialog.FileName, FileMode.Create);
                StreamWriter streamWriter = new StreamWriter(fs, Encoding.UTF8);
                // Items are separated by line breaks with none after the last, so ["a","b"] writes
                // "a", a newline, then "b". Encoding.UTF8 makes the writer emit a byte-order mark.
                for (int i = 0; i < strList.Count; i++)
                {
                    if (i < strList.Count - 1)
                    {
                        streamWriter.WriteLine(strList[i]);
                    }
                    else
                    {
                        streamWriter.Write(strList[i]);
                    }
                }
                // The writer is flushed and closed before the underlying FileStream, so buffered
                // text reaches the file.
                streamWriter.Flush();
                streamWriter.Close();
                fs.Close();
                return true;
            }
            else
            {
                return false;
            }
        }

        #endregion


        #region 通知事件
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged for bindings. Both properties pass their own names as literal
        /// strings, so renaming a property requires updating its string.
        /// </summary>
        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        #endregion
    }
}
