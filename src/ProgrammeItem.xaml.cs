/*
 * A WPF control for one programme step that holds nullable Valtag, Current and DelaySecond values
 * and raises change notifications so its own XAML bindings refresh. The Valtag and Current setters
 * each clamp their input to device limits from SingleDeviceData, and each uses the other's stored
 * value to cap by MaxPower. Because of that, the order of assignment decides which value gets
 * reduced. ToData snapshots the three values, and ClearValue resets them to null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace HDP135V6.Ver11
{
    /// <summary>
    /// ProgrammeItem.xaml 的交互逻辑
    /// </summary>
    public partial class ProgrammeItem : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Fires only when a handler is attached; the setters call it even if the stored value did
        /// not change.
        /// </summary>
        private void OnPropertyChanged(string info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        public ProgrammeItem()
        {
           
            InitializeComponent();
            // Bindings in the XAML resolve against this control's own properties.
            this.DataContext = this;
        }

        /// <summary>
        /// Raises no change notification, so bound views won't see later changes to it.
        /// </summary>
        public int Index { get;  set; }
     

        private bool isRunning = false;
        public bool IsRunning
        {
            get => isRunning;
            set
            {
                isRunning = value;
                OnPropertyChanged("IsRunning");
            }
        }

        private double? _valtag = null;
        public double? Valtag
        {
            get => _valtag;
            // Clamps to [0, min(MaxValtag, MaxPower / Current)]. With Current null the division
            // yields null, so only MaxValtag applies, and a null value stays null. If MaxPower
            // were 100 and Current 4, the cap would be 25. Changing Current later doesn't re-clamp
            // this.
            set {

                

                //最大电压是 MaxPower / current
                double MaxValtagByCurrent = SingleDeviceData.MaxPower / _current ?? double.MaxValue;
                if (MaxValtagByCurrent < SingleDeviceData.MaxValtag)
                {
                    // A null value makes the lifted comparison false and GetValueOrDefault gives
                    // 0, so null is stored unchanged, while a negative number becomes 0.
                    _valtag = (value < 0 ? 0 : (value.GetValueOrDefault() > MaxValtagByCurrent) ? MaxValtagByCurrent : value);
                }
                else
                {
                    _valtag = (value < 0 ? 0 : (value.GetValueOrDefault() > SingleDeviceData.MaxValtag) ? SingleDeviceData.MaxValtag : value);
                }
                OnPropertyChanged("Valtag");
            }
        }

        private double? _delaySecond = null;
        public double? DelaySecond { get => _delaySecond; set { _delaySecond = value; OnPropertyChanged("DelaySecond"); } }

        private double? _current = null;
        public double? Current { 
            get => _current;
            // Works like the Valtag setter, clamping to [0, min(MaxCurrent, MaxPower / Valtag)].
            // If MaxPower were 100 and Valtag 20, Current would be capped at 5. Setting Valtag
            // later doesn't re-clamp Current.
            set {

                //最大电流是 MaxPower / Valtag
                double MaxCurrentByValtag = SingleDeviceData.MaxPower / _valtag ?? double.MaxValue;
                if (MaxCurrentByValtag < SingleDeviceData.MaxCurrent)
                {
                    _current = (value < 0 ? 0 : (value.GetValueOrDefault() > MaxCurrentByValtag) ? MaxCurrentByValtag : value);
                }
                else
                {
                    _current = (value < 0 ? 0 : (value.GetValueOrDefault() > SingleDeviceData.MaxCurrent) ? SingleDeviceData.MaxCurrent : value);
                }
                OnPropertyChanged("Current"); 
            } 
        }

        //判断数据是否有效
        public bool IsValidData { get => this.Current.HasValue && this.Valtag.HasValue &&  this.DelaySecond.HasValue; }

        /// <summary>
        /// The returned object holds copies of the nullable values and won't follow later edits to
        /// this control.
        /// </summary>
        public  DefineProgrammeItemData ToData()
        {
            return new DefineProgrammeItemData()
            {
                Current = this.Current,
                Valtag = this.Valtag,
                DelaySecond = this.DelaySecond
            };
        }

        /// <summary>
        /// Goes through the setters, so each property raises its notification, and null inputs pass
        /// the clamps as null.
        /// </summary>
        public void ClearValue()
        {
            this.Current = null;
            this.Valtag = null;
            this.DelaySecond = null;
        }
    }
}
