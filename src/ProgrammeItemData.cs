/*
 * Holds one editable programme step (Valtag, Current, DelaySecond) for data binding, raising
 * PropertyChanged whenever a property is set. The Valtag and Current setters each clamp the new
 * value to zero and a device maximum. When the other value is already set, they also cap it at
 * MaxPower divided by that value, so their product stays within MaxPower. The cap is checked only
 * when a value is set, so the later of the two is the one that gets limited. IsValidData, ToData
 * and ClearValue work on all three values together.
 */
using System.ComponentModel;

namespace HDP135V6.Ver11
{
    public class ProgrammeItemData:INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        void OnPropertyChanged(string info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        public ProgrammeItemData()
        {

        }

        private bool isRunning = false;

        public int Index { get; set; }

        public bool IsRunning
        {
            get
            {
                return isRunning;
            }

            set
            {
                isRunning = value;
                OnPropertyChanged(nameof(IsRunning));
            }
        }

        private double? _valtag;
        public double? Valtag
        {
            get
            {
                return _valtag;
            }

            set 
            {
                if (_current == null)
                {
                    // With no Current, only the range from zero to MaxValtag applies; a null value
                    // fails both lifted comparisons and is stored as null.
                    _valtag = value < 0 ? 0 : value > SingleDeviceData.MaxValtag ? SingleDeviceData.MaxValtag : value;
                }
                else
                {
                    // Power cap; for example, if MaxPower were 600 and Current 20, valtagMax would
                    // be 30, so setting 50 stores 30.
                    var valtagMax = (double)(SingleDeviceData.MaxPower / _current);
                    // The lower of the two limits wins, so the device maximum still applies when
                    // the power cap is looser.
                    if (valtagMax < SingleDeviceData.MaxValtag)
                    {
                       _valtag = value < 0 ? 0 : value > valtagMax ? valtagMax : value;
                    }
                    else
                    {
                        _valtag = value < 0 ? 0 : value > SingleDeviceData.MaxValtag ? SingleDeviceData.MaxValtag : value;
                    }
                }
                OnPropertyChanged(nameof(Valtag));
            }
        }

        private double? _delaySecond;
        public double? DelaySecond
        {
            get
            {
                return _delaySecond;
            }

            set 
            { 
                // DelaySecond is stored unclamped and may be negative or null.
                _delaySecond = value;
                OnPropertyChanged(nameof(DelaySecond));
            }
        }

        private double? _current;
        public double? Current
        {
            get
            {
                return _current;
            }

            set 
            {
                if (_valtag == null)
                {
                    _current = value < 0 ? 0 : value > SingleDeviceData.MaxCurrent ? SingleDeviceData.MaxCurrent : value;
                }
                else
                {
                    // Mirrors the Valtag setter: an existing Valtag caps Current at MaxPower
                    // divided by Valtag.
                    var currentMax = (double)(SingleDeviceData.MaxPower / _valtag);
                    if (currentMax < SingleDeviceData.MaxCurrent)
                    {
                        _current = value < 0 ? 0 : value > currentMax ? currentMax : value;
                    }
                    else
                    {
                        _current = value < 0 ? 0 : value > SingleDeviceData.MaxCurrent ? SingleDeviceData.MaxCurrent : value;
                    }
                }
                OnPropertyChanged(nameof(Current));
            }
        }

        //只读属性，是否是有效数据
        public bool IsValidData
        {
            get
            {
                // A row counts as complete only when all three values are non-null.
                if (this.Current != null && this.Valtag != null && this.DelaySecond != null)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        public DefineProgrammeItemData ToData()
        {
            return new DefineProgrammeItemData()
            {
                Current = this.Current,
                Valtag = this.Valtag,
                DelaySecond = this.DelaySecond
            };
        }

        public void ClearValue()
        {
            // Goes through the setters so bound views are notified; null passes the clamps
            // unchanged.
            Current = null;
            Valtag = null;
            DelaySecond = null;
        }
    }

   
}
