/*
 * Configures the sensor over a serial port. It sends fixed ten-byte request frames to the device,
 * turns the replies into percent and second values bound to the window, and encodes edited values
 * back into checksummed frames. ConnectSensor runs the handshake, then GetSoftwareVersion, then
 * GetSerialNumber. GetSerialNumber reads the SWVersion property and sets SWP_MIN, and ReadSensor
 * then uses SWP_MIN to bound the hysteresis, so this order matters. All exchanges share one port
 * object, and a static System.Timers.Timer calls GetStatus every 500 ms from a pool thread, so the
 * other device commands stop that timer, pause, and start it again when done. The range commands
 * preset or measure a low/high band and map it onto a progress bar by pixel arithmetic, writing
 * the result into the first view model of the main window.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.IO.Ports;
using NCS_M_Parametrization.ViewModel;
using System.Threading;
using System.Windows.Controls;
using NCS_M_Parametrization.Model;

using System.Timers;

namespace NCS_M_Parametrization.ViewModel
{
    /// <summary>
    /// Each setter below calls ViewModelBase.OnPropertyChanged only when the new value differs from
    /// the stored one, so assigning the same value again raises no notification.
    /// </summary>
    public class Sensor_ViewModel : ViewModelBase
    {
        public bool done, check;
        /// <summary>
        /// Set back to true by MySelectedItem whenever it accepts a COM port name.
        /// </summary>
        public bool canExecute = true;

        /// <summary>
        /// Working numbers for the conversions: SetValueRangeM2 holds the last MeasureMTwoSensor
        /// result that CompareRangeValues compares with SetValueRangeM1, while Swp, Hyst and Tdel
        /// hold intermediate doubles before they are rounded into the decimal text properties.
        /// </summary>
        private double SetValueRangeM1, SetValueRangeM2, Swp, swp_dk_to_scale, Hyst, Tdel;

        /// <summary>
        /// Every request in this class goes through this one port object; GetStatus and
        /// MeasureMTwoSensor lock on it, while ConnectSensor, ReadSensor and SetSensor stop the
        /// poll timer and pause instead.
        /// </summary>
        NCS_M_serial_port verbindungsport_sensor = NCS_M_serial_port.instance();

        Timer_Read readtimer = Timer_Read.instance();

        /// <summary>
        /// Static, so all instances share it: each constructor replaces it with a new timer wired
        /// to that instance's OnTimedEvent, and Stop or Start from any instance acts on the latest
        /// one.
        /// </summary>
        private static System.Timers.Timer aTimer;
        /// <summary>
        /// Binds each command to its handler and creates the poll timer without starting it; the
        /// timer first runs once ConnectSensor finds firmware V3.1 and gives it a 500 ms interval.
        /// </summary>
        public Sensor_ViewModel()
        {
            TextboxText = "Plug sensor & select port";
            connectCommand = new RelayCommand(ConnectSensor);
            setCommand = new RelayCommand(SetSensor);
            readCommand = new RelayCommand(ReadSensor);
            restartCommand = new RelayCommand(RestartSensor);
            closeCommand = new RelayCommand(CloseSensor);
            default_rangeCommand = new RelayCommand(GetDefaultRangeValues);
            getStatusCommand = new RelayCommand(GetStatus);
            measureM2Command = new RelayCommand(MeasureMTwoSensor);
            aTimer = new System.Timers.Timer();
            aTimer.Elapsed += new ElapsedEventHandler(OnTimedEvent);
        }
        /// <summary>
        /// Fixed caption with no setter, so it never raises a change notification.
        /// </summary>
        public string ButtonConnectContent
        {
            get { return "Connect with sensor"; }
        }

        private string _mySelectedItem;

        /// <summary>
        /// Accepts only names containing COM, e.g. COM3; any other value is dropped silently and
        /// the old selection stays. The setter raises no change notification, and when a selection
        /// already exists a null value throws NullReferenceException from Contains.
        /// </summary>
        public string MySelectedItem
        {
            get
            {
                return _mySelectedItem;
            }
            set
            {
                if (_mySelectedItem != value && value.Contains("COM"))
                {
                    _mySelectedItem = value;
                    canExecute = true;
                }
            }
        }

        private string _mytextboxtext;

        /// <summary>
        /// Status line near the connect controls; ConnectSensor and the GetStatus timeout path set
        /// it together with TextboxColour.
        /// </summary>
        public string TextboxText
        {
            get { return _mytextboxtext; }
            set
            {
                if (_mytextboxtext != value)
                {
                    _mytextboxtext = value;
                    OnPropertyChanged("TextboxText");
                }
            }
        }
        private string _txtbxlvtext;

        /// <summary>
        /// Text shown for the low end of the range, written by GetDefaultRangeValues and
        /// CompareRangeValues together with SetLowValueRange.
        /// </summary>
        public string Txtbx_lv_Text
        {
            get
            {
                return _txtbxlvtext;
            }
            set
            {
                if (_txtbxlvtext != value)
                {
                    _txtbxlvtext = value;
                    OnPropertyChanged("Txtbx_lv_Text");
                }
            }
        }

        private string _txtbxhvtext;
        public string Txtbx_hv_Text
        {
            get
            {
                return _txtbxhvtext;
            }
            set
            {
                if (_txtbxhvtext != value)
                {
                    _txtbxhvtext = value;
                    OnPropertyChanged("Txtbx_hv_Text");
                }
            }
        }

        private string _txtM1value;
        /// <summary>
        /// Text of the first range measurement; MeasureMTwoSensor only calls CompareRangeValues
        /// once both M1Value and M2Value are non-empty.
        /// </summary>
        public string M1Value
        {
            get
            {
                return _txtM1value;
            }
            set
            {
                if (_txtM1value != value)
                {
                    _txtM1value = value;
                    OnPropertyChanged("M1Value");
                }
            }
        }

        private string _txtM2value;
        /// <summary>
        /// Text form of SetValueRangeM2 written by MeasureMTwoSensor, e.g. 50 for a raw V3.0
        /// reading of 108 (−0.4629 × 108 + 100 = 50.0068, rounded to 50.0).
        /// </summary>
        public string M2Value
        {
            get
            {
                return _txtM2value;
            }
            set
            {
                if (_txtM2value != value)
                {
                    _txtM2value = value;
                    OnPropertyChanged("M2Value");
                }
            }
        }

        private string _txtvalueSWP;
        public string ValueSWP
        {
            get { return _txtvalueSWP; }
            set
            {
                if (_txtvalueSWP != value)
                {
                    _txtvalueSWP = value;
                    OnPropertyChanged("ValueSWP");
                }
            }
        }

        private string _txtvalueHyst;
        public string ValueHYST
        {
            get { return _txtvalueHyst; }
            set
            {
                if (_txtvalueHyst != value)
                {
                    _txtvalueHyst = value;
                    OnPropertyChanged("ValueHYST");
                }
            }
        }

        private string _txtvalueTdel;
        public string ValueTDEL
        {
            get { return _txtvalueTdel; }
            set
            {
                if (_txtvalueTdel != value)
                {
                    _txtvalueTdel = value;
                    OnPropertyChanged("ValueTDEL");
                }
            }
        }

        private string _swp_low_label;
        /// <summary>
        /// Label for the lower end of the switch point slider, set by GetSerialNumber to 20% or 1%
        /// alongside SWP_MIN.
        /// </summary>
        public string Swp_low_label
        {
            get { return _swp_low_label; }
            set
            {
                if (_swp_low_label != value)
                {
                    _swp_low_label = value;
                    OnPropertyChanged("Swp_low_label");
                }
            }
        }

        private string _hyst_high_label;
        /// <summary>
        /// Caption of the hysteresis maximum; ReadSensor writes the computed HYST_MAX with a %
        /// sign, or 1% when it falls back to 0.8.
        /// </summary>
        public string Hyst_high_label
        {
            get { return _hyst_high_label; }
            set
            {
                if (_hyst_high_label != value)
                {
                    _hyst_high_label = value;
                    OnPropertyChanged("Hyst_high_label");
                }
            }
        }

        private string _tdel_low_label;
        public string Tdel_low_label
        {
            get { return _tdel_low_label; }
            set
            {
                if (_tdel_low_label != value)
                {
                    _tdel_low_label = value;
                    OnPropertyChanged("Tdel_low_label");
                }
            }
        }

        /// <summary>
        /// Red, GreenYellow or White, chosen by GetStatus from reply byte 7.
        /// </summary>
        private Brush _mediumstatuscolour;

        public Brush MediumStatusColour
        {
            get
            {
                return this._mediumstatuscolour;
            }
            set
            {
                if (this._mediumstatuscolour != value)
                {
                    this._mediumstatuscolour = value;
                    OnPropertyChanged("MediumStatusColour");
                }
            }
        }
        /// <summary>
        /// Red, GreenYellow or White, chosen by GetStatus from reply byte 6.
        /// </summary>
        private Brush _outputstatuscolour;

        public Brush OutputStatusColour
        {
            get
            {
                return this._outputstatuscolour;
            }
            set
            {
                if (this._outputstatuscolour != value)
                {
                    this._outputstatuscolour = value;
                    OnPropertyChanged("OutputStatusColour");
                }
            }
        }

        private Brush _mytextboxcolour;

        public Brush TextboxColour
        {
            get
            {
                return this._mytextboxcolour;
            }
            set
            {
                if (this._mytextboxcolour != value)
                {
                    this._mytextboxcolour = value;
                    OnPropertyChanged("TextboxColour");
                }
            }
        }

        /// <summary>
        /// GreenYellow marks the allowed band while the lower and higher brushes show red outside
        /// it; the range commands set all three together.
        /// </summary>
        private Brush _sliderrangebckgr;

        public Brush SliderRangeBckgr
        {
            get
            {
                return _sliderrangebckgr;
            }
            set
            {
                if (_sliderrangebckgr != value)
                {
                    _sliderrangebckgr = value;
                    OnPropertyChanged("SliderRangeBckgr");
                }
            }
        }

        private Brush _sliderhigherrangebckgr;

        public Brush SliderHigherRangeBckgr
        {
            get
            {
                return _sliderhigherrangebckgr;
            }
            set
            {
                if (_sliderhigherrangebckgr != value)
                {
                    _sliderhigherrangebckgr = value;
                    OnPropertyChanged("SliderHigherRangeBckgr");
                }
            }
        }

        private Brush _sliderlowerrangebckgr;

        public Brush SliderLowerRangeBckgr
        {
            get
            {
                return _sliderlowerrangebckgr;
            }
            set
            {
                if (_sliderlowerrangebckgr != value)
                {
                    _sliderlowerrangebckgr = value;
                    OnPropertyChanged("SliderLowerRangeBckgr");
                }
            }
        }

        /// <summary>
        /// Turned on by a matched handshake and off again after a matched ReadSensor reply; because
        /// ConnectSensor calls ReadSensor right away for V3.1, a successful connect normally leaves
        /// it false.
        /// </summary>
        private bool _readbtnenable;

        public bool ReadBtnEnabled
        {
            get { return _readbtnenable; }
            set
            {
                if (_readbtnenable != value)
                {
                    _readbtnenable = value;
                    OnPropertyChanged("ReadBtnEnabled");
                }
            }
        }

        /// <summary>
        /// Cleared at the end of every SetSensor call and turned back on by a successful connect or
        /// a range command.
        /// </summary>
        private bool _setbtnenable;

        public bool SetBtnEnabled
        {
            get { return _setbtnenable; }
            set
            {
                if (_setbtnenable != value)
                {
                    _setbtnenable = value;
                    OnPropertyChanged("SetBtnEnabled");
                }
            }
        }

        private bool _sliderenable;

        public bool SliderEnabled
        {
            get { return _sliderenable; }
            set
            {
                if (_sliderenable != value)
                {
                    _sliderenable = value;
                    OnPropertyChanged("SliderEnabled");
                }
            }
        }

        private bool _rdbtnfullenable;

        public bool RdbtnFullEnabled
        {
            get { return _rdbtnfullenable; }
            set
            {
                if (_rdbtnfullenable != value)
                {
                    _rdbtnfullenable = value;
                    OnPropertyChanged("RdbtnFullEnabled");
                }
            }
        }

        private bool _rdbtnemptyenable;

        public bool RdbtnEmptyEnabled
        {
            get { return _rdbtnemptyenable; }
            set
            {
                if (_rdbtnemptyenable != value)
                {
                    _rdbtnemptyenable = value;
                    OnPropertyChanged("RdbtnEmptyEnabled");
                }
            }
        }

        /// <summary>
        /// Enabled by MeasureMTwoSensor and disabled by ReadSensor.
        /// </summary>
        private bool _usedefaultenable;

        public bool UseDefaultRangeEnabled
        {
            get { return _usedefaultenable; }
            set
            {
                if (_usedefaultenable != value)
                {
                    _usedefaultenable = value;
                    OnPropertyChanged("UseDefaultRangeEnabled");
                }
            }
        }

        private bool _statusBtnenable;

        public bool StatusBtnEnabled
        {
            get { return _statusBtnenable; }
            set
            {
                if (_statusBtnenable != value)
                {
                    _statusBtnenable = value;
                    OnPropertyChanged("StatusBtnEnabled");
                }
            }
        }

        private bool _measureM2enable;

        public bool MeasureM2Enabled
        {
            get { return _measureM2enable; }
            set
            {
                if (_measureM2enable != value)
                {
                    _measureM2enable = value;
                    OnPropertyChanged("MeasureM2Enabled");
                }
            }
        }

        private bool _swp_Is_SelectionRangeEnabled;
        public bool IsSelectionRangeEnabled
        {
            get { return _swp_Is_SelectionRangeEnabled; }
            set
            {
                if (_swp_Is_SelectionRangeEnabled != value)
                {
                    _swp_Is_SelectionRangeEnabled = value;
                    OnPropertyChanged("IsSelectionRangeEnabled");
                }
            }
        }

        /// <summary>
        /// Switch point in percent that SetSensor encodes; ReadSensor fills it from the device and
        /// the range commands clamp it into SetLowValueRange..SetHighValueRange.
        /// </summary>
        private decimal _swptext;

        public decimal txtswp
        {
            get { return _swptext; }
            set
            {
                if (_swptext != value)
                {
                    _swptext = value;
                    OnPropertyChanged("txtswp");
                }
            }
        }

        /// <summary>
        /// Hysteresis in percent; for V3.1 SetSensor sends round(2.5 × value), e.g. 2 → 5.
        /// </summary>
        private decimal _hysttext;

        public decimal txthyst
        {
            get { return _hysttext; }
            set
            {
                if (_hysttext != value)
                {
                    _hysttext = value;
                    OnPropertyChanged("txthyst");
                }
            }
        }

        /// <summary>
        /// Delay in seconds; V3.0 and V3.1 encode it as value / 0.073 and decode it as raw × 0.073,
        /// so 10 s and raw 137 correspond.
        /// </summary>
        private decimal _tdeltext;

        public decimal txttdel
        {
            get { return _tdeltext; }
            set
            {
                if (_tdeltext != value)
                {
                    _tdeltext = value;
                    OnPropertyChanged("txttdel");
                }
            }
        }

        private decimal _lowValueRange;

        public decimal SetLowValueRange
        {
            get { return _lowValueRange; }
            set
            {
                if (_lowValueRange != value)
                {
                    _lowValueRange = value;
                    OnPropertyChanged("SetLowValueRange");
                }
            }
        }

        private decimal _highValueRange;

        public decimal SetHighValueRange
        {
            get { return _highValueRange; }
            set
            {
                if (_highValueRange != value)
                {
                    _highValueRange = value;
                    OnPropertyChanged("SetHighValueRange");
                }
            }
        }

        /// <summary>
        /// For V3.1 ReadSensor computes it as 100 − raw × 100 / 250, so raw 0 gives 100 and raw 250
        /// gives 0; decimal arithmetic keeps raw 125 at exactly 50.
        /// </summary>
        private decimal _sliderSWPValue;

        public decimal SliderSWPValue
        {
            get
            {
                return _sliderSWPValue;
            }
            set
            {
                if (_sliderSWPValue != value)
                {
                    _sliderSWPValue = value;
                    OnPropertyChanged("SliderSWPValue");
                }
            }
        }

        private decimal _sliderHYSTValue;

        public decimal SliderHYSTValue
        {
            get
            {
                return _sliderHYSTValue;
            }
            set
            {
                if (_sliderHYSTValue != value)
                {
                    _sliderHYSTValue = value;
                    OnPropertyChanged("SliderHYSTValue");
                }
            }
        }

        private decimal _sliderTDELValue;

        public decimal SliderTDELValue
        {
            get
            {
                return _sliderTDELValue;
            }
            set
            {
                if (_sliderTDELValue != value)
                {
                    _sliderTDELValue = value;
                    OnPropertyChanged("SliderTDELValue");
                }
            }
        }

        /// <summary>
        /// Delay slider bounds and step, set only by ConnectSensor for V3.1: 0.1 to 10 s in 0.1 s
        /// steps.
        /// </summary>
        private decimal _tdel_min;

        public decimal TDEL_MIN
        {
            get
            {
                return _tdel_min;
            }
            set
            {
                if (_tdel_min != value)
                {
                    _tdel_min = value;
                    OnPropertyChanged("TDEL_MIN");
                }
            }
        }

        private decimal _tdel_max;

        public decimal TDEL_MAX
        {
            get
            {
                return _tdel_max;
            }
            set
            {
                if (_tdel_max != value)
                {
                    _tdel_max = value;
                    OnPropertyChanged("TDEL_MAX");
                }
            }
        }

        private decimal _tdel_tick;

        public decimal TDEL_TICK
        {
            get
            {
                return _tdel_tick;
            }
            set
            {
                if (_tdel_tick != value)
                {
                    _tdel_tick = value;
                    OnPropertyChanged("TDEL_TICK");
                }
            }
        }

        /// <summary>
        /// The lower hysteresis bound 0.8 and the step 0.4 come from ConnectSensor, while every
        /// ReadSensor recomputes HYST_MAX from the switch point.
        /// </summary>
        private decimal _hyst_min;

        public decimal HYST_MIN
        {
            get
            {
                return _hyst_min;
            }
            set
            {
                if (_hyst_min != value)
                {
                    _hyst_min = value;
                    OnPropertyChanged("HYST_MIN");
                }
            }
        }

        private decimal _hyst_max;

        public decimal HYST_MAX
        {
            get
            {
                return _hyst_max;
            }
            set
            {
                if (_hyst_max != value)
                {
                    _hyst_max = value;
                    OnPropertyChanged("HYST_MAX");
                }
            }
        }

        private decimal _hyst_tick;

        public decimal HYST_TICK
        {
            get
            {
                return _hyst_tick;
            }
            set
            {
                if (_hyst_tick != value)
                {
                    _hyst_tick = value;
                    OnPropertyChanged("HYST_TICK");
                }
            }
        }

        /// <summary>
        /// Lower switch point bound; GetSerialNumber sets it to 20 or 0.8 from the serial number,
        /// and ReadSensor subtracts it when computing HYST_MAX.
        /// </summary>
        private decimal _swp_min;

        public decimal SWP_MIN
        {
            get
            {
                return _swp_min;
            }
            set
            {
                if (_swp_min != value)
                {
                    _swp_min = value;
                    OnPropertyChanged("SWP_MIN");
                }
            }
        }

        /// <summary>
        /// For V3.1 this is 99.2, which SetSensor encodes as raw 2 (250 − 2.5 × 99.2).
        /// </summary>
        private decimal _swp_max;

        public decimal SWP_MAX
        {
            get
            {
                return _swp_max;
            }
            set
            {
                if (_swp_max != value)
                {
                    _swp_max = value;
                    OnPropertyChanged("SWP_MAX");
                }
            }
        }

        /// <summary>
        /// For V3.1 this is 0.4, exactly one raw unit because SetSensor multiplies by 2.5.
        /// </summary>
        private decimal _swp_tick;

        public decimal SWP_TICK
        {
            get
            {
                return _swp_tick;
            }
            set
            {
                if (_swp_tick != value)
                {
                    _swp_tick = value;
                    OnPropertyChanged("SWP_TICK");
                }
            }
        }

        /// <summary>
        /// Band drawn around the switch point: ReadSensor sets the start to switch point minus
        /// hysteresis and the end to switch point plus hysteresis, e.g. 50 and 2 give 48 to 52.
        /// </summary>
        private decimal _swp_selcetion_start;

        public decimal SWP_SelectionStart
        {
            get
            {
                return _swp_selcetion_start;
            }
            set
            {
                if (_swp_selcetion_start != value)
                {
                    _swp_selcetion_start = value;
                    OnPropertyChanged("SWP_SelectionStart");
                }
            }
        }

        private decimal _swp_selection_end;

        public decimal SWP_SelectionEnd
        {
            get
            {
                return _swp_selection_end;
            }
            set
            {
                if (_swp_selection_end != value)
                {
                    _swp_selection_end = value;
                    OnPropertyChanged("SWP_SelectionEnd");
                }
            }
        }
        /// <summary>
        /// Range description from GetSerialNumber; ConnectSensor empties it before the serial
        /// number is read.
        /// </summary>
        private string _dkRange;

        public string DKRange
        {
            get { return _dkRange; }
            set
            {
                if (_dkRange != value)
                {
                    _dkRange = value;
                    OnPropertyChanged("DKRange");
                }
            }
        }
        /// <summary>
        /// Shows #### after a connect timeout, ##### when GetSerialNumber throws, and ---- when the
        /// number is not recognised.
        /// </summary>
        private string _serialValue;

        public string SerialValue
        {
            get { return _serialValue; }
            set
            {
                if (_serialValue != value)
                {
                    _serialValue = value;
                    OnPropertyChanged("SerialValue");
                }
            }
        }
        private string _swVersion;

        public string SWVersion
        {
            get { return _swVersion; }
            set
            {
                if (_swVersion != value)
                {
                    _swVersion = value;
                    OnPropertyChanged("SWVersion");
                }
            }
        }

        /// <summary>
        /// Percent text written by GetStatus, e.g. 80% for raw 51.
        /// </summary>
        private string _processValue;

        public string ProcessValue
        {
            get { return _processValue; }
            set
            {
                if (_processValue != value)
                {
                    _processValue = value;
                    OnPropertyChanged("ProcessValue");
                }
            }
        }

        private string _mediumStatus;

        public string MediumStatus
        {
            get { return _mediumStatus; }
            set
            {
                if (_mediumStatus != value)
                {
                    _mediumStatus = value;
                    OnPropertyChanged("MediumStatus");
                }
            }
        }

        private string _outputStatus;
        public string OutputStatus
        {
            get { return _outputStatus; }
            set
            {
                if (_outputStatus != value)
                {
                    _outputStatus = value;
                    OnPropertyChanged("OutputStatus");
                }
            }
        }

        /// <summary>
        /// The bar is placed at 2.85 px per percent starting at x = 418, so 0–100 % spans 418 to
        /// 703 and a full bar is 285 wide, the values ReadSensor restores.
        /// </summary>
        private Thickness _prgbar_margin;

        public Thickness ProgressbarMargin
        {
            get { return _prgbar_margin; }
            set
            {
                if (_prgbar_margin != value)
                {
                    _prgbar_margin = value;
                    OnPropertyChanged("ProgressbarMargin");
                }
            }
        }

        private double _prgbar_width;

        public double ProgressbarWidth
        {
            get { return _prgbar_width; }
            set
            {
                if (_prgbar_width != value)
                {
                    _prgbar_width = value;
                    OnPropertyChanged("ProgressbarWidth");
                }
            }
        }

        /// <summary>
        /// Hidden by ReadSensor and shown by the range commands together with the two auxiliary
        /// labels.
        /// </summary>
        private Visibility _slider_visibility;
        public Visibility SliderVisible
        {
            get { return _slider_visibility; }
            set
            {
                if (_slider_visibility != value)
                {
                    _slider_visibility = value;
                    OnPropertyChanged("SliderVisible");
                }
            }
        }

        private Visibility _aux_0_label;
        public Visibility Aux_0_label_Visibility
        {
            get { return _aux_0_label; }
            set
            {
                if (_aux_0_label != value)
                {
                    _aux_0_label = value;
                    OnPropertyChanged("Aux_0_label_Visibility");
                }
            }
        }

        private Visibility _aux_100_label;
        public Visibility Aux_100_label_Visibility
        {
            get { return _aux_100_label; }
            set
            {
                if (_aux_100_label != value)
                {
                    _aux_100_label = value;
                    OnPropertyChanged("Aux_100_label_Visibility");
                }
            }
        }

        /// <summary>
        /// The command fields are assigned once in the constructor and exposed through getter-only
        /// properties for binding.
        /// </summary>
        private ICommand connectCommand;

        public ICommand ConnectCommand
        {
            get { return connectCommand; }
        }

        private ICommand setCommand;

        public ICommand SetCommand
        {
            get { return setCommand; }
        }

        private ICommand readCommand;

        public ICommand ReadCommand
        {
            get { return readCommand; }
        }

        private ICommand restartCommand;

        public ICommand RestartCommand
        {
            get { return restartCommand; }
        }
        private ICommand closeCommand;

        public ICommand CloseCommand
        {
            get { return closeCommand; }
        }

        private ICommand default_rangeCommand;

        public ICommand DefaultRangeCommand
        {
            get { return default_rangeCommand; }
        }

        private ICommand getStatusCommand;
        public ICommand GetStatusCommand
        {
            get { return getStatusCommand; }
        }

        private ICommand measureM2Command;
        public ICommand MeasureM2Command 
        {
            get { return measureM2Command; } 
        }

        /// <summary>
        /// Runs the handshake: it stops polling, reopens the port on the selected name and sends
        /// the request. On a matched reply it reads the firmware version and serial number, then
        /// configures the V3.1 sliders; any other firmware leaves Read, Set and Status disabled.
        /// </summary>
        public void ConnectSensor(object sens_obj)
        {
            try
            {
                // Stop the poll first; the 500 ms pause gives a GetStatus exchange already running
                // on a pool thread, which takes at least 300 ms, time to finish before this method
                // writes without the lock.
                aTimer.Stop();
                Thread.Sleep(500);
                byte[] hellorecieve = new byte[10];

                // The port is closed before its name changes, so a reconnect to another COM port
                // starts from a closed port.
                verbindungsport_sensor.close();
                    verbindungsport_sensor.portname(MySelectedItem);

                //send hello byte to sensor
                byte[] hello_tosens = { 0xFF, 0xA5, 0x00, 0x60, 0, 0, 0, 0, 0xFB, 0xFD };
                // These are the same ten bytes that GetStatus sends; the reply is read after the
                // 300 ms wait that follows.
                verbindungsport_sensor.write(hello_tosens, 0, 10);
                Thread.Sleep(300);
                //recieve hello byte from sensor
                verbindungsport_sensor.read(hellorecieve, 0, 10);

                // Accepted when byte 0 is 0xFF and byte 3 is 0x71, the same byte 3 that GetStatus
                // checks; unlike GetStatus, bytes 1 and 2 are not checked here.
                if (hellorecieve[0] == 0xFF & hellorecieve[3] == 0x71)
                {
                    TextboxText = "NCS-M detected";
                    TextboxColour = Brushes.GreenYellow;
                    ReadBtnEnabled = true;
                    SetBtnEnabled = true;
                    StatusBtnEnabled = true;
                    // Cleared here so GetSerialNumber sets it afresh.
                    DKRange = "";

                    // Order matters: GetSerialNumber reads the SWVersion property assigned on this
                    // line to decide whether to derive DKRange and SWP_MIN from the serial number.
                    SWVersion = GetSoftwareVersion(sens_obj);
                    SerialValue = GetSerialNumber(sens_obj);

                    // Only this version gets slider limits and polling; with these values one
                    // slider tick equals one raw unit for switch point and hysteresis (0.4 × 2.5 =
                    // 1).
                    if (SWVersion == "V3.1")
                    {
                        SWP_MAX = Convert.ToDecimal(99.2);
                        SWP_TICK = Convert.ToDecimal(0.4);
                        HYST_MIN = Convert.ToDecimal(0.8);
                        HYST_TICK = Convert.ToDecimal(0.4);
                        TDEL_MIN = Convert.ToDecimal(0.1);
                        TDEL_MAX = Convert.ToDecimal(10);
                        TDEL_TICK = Convert.ToDecimal(0.1);
                        Tdel_low_label = "0,1s";

                        // Poll every 500 ms, repeating; ReadSensor and SetSensor stop the timer
                        // and start it again when done.
                        aTimer.Interval = 500;
                        aTimer.AutoReset = true;
                        aTimer.Enabled = true;
                        // Reads the current parameters at once, using the SWP_MIN just set by
                        // GetSerialNumber to bound HYST_MAX.
                        ReadSensor(sens_obj);
                    }
                    else
                    {
                        // A matched handshake with other firmware disables the device buttons and
                        // stops here, without starting the timer.
                        DKRange = "";
                        ReadBtnEnabled = false;
                        SetBtnEnabled = false;
                        StatusBtnEnabled = false;
                        System.Windows.MessageBox.Show("Device FW-Version needs to be V3.1", "Wrong Device Firmware Version!", MessageBoxButton.OK, MessageBoxImage.Stop);
                    }
                }
                else
                {
                    // After a reply that does not match, the port is closed again and the status
                    // turns red.
                    DKRange = "";
                    TextboxText = "No NCS-M found";
                    TextboxColour = Brushes.Red;
                    verbindungsport_sensor.close();
                }
            }
            catch (System.TimeoutException)
            {
                // A TimeoutException from the exchange resets every device field to a placeholder
                // and disables the device buttons.
                TextboxText = "No NCS-M found";
                TextboxColour = Brushes.Red;
                ReadBtnEnabled = false;
                SetBtnEnabled = false;
                StatusBtnEnabled = false;
                SerialValue = "####";
                SWVersion = "####";
                ProcessValue = "####";
                MediumStatus = "--";
            }
            catch
            {
                // Any other failure only marks the status red and shows a Windows Forms message;
                // an InvalidOperationException raised while showing that box is ignored.
                TextboxColour = Brushes.Red;
                try
                {
                    System.Windows.Forms.MessageBox.Show("Sensor not yet detected. Please try again.", "No Sensor found!", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                }
                catch (InvalidOperationException)
                {
                    //Do nothing ... 
                }
               
            }
        }

        /// <summary>
        /// Requests the parameter block and converts it into switch point, hysteresis and delay.
        /// Only the V3.1 block fills the sliders and bounds; the V2.0 and V3.0 branches depend on
        /// marker bytes 4, 6 and 14 of the reply.
        /// </summary>
        public void ReadSensor(object sens_obj)
        {
            try
            {
                aTimer.Stop();
                Thread.Sleep(500);

                // Reading parameters turns off the default range option and hides the range slider
                // and its labels.
                UseDefaultRangeEnabled = false;
                // The progress bar is reset on the first view model of the main window, which must
                // be a Sensor_ViewModel or the cast throws; 418 and 285 are the full 0–100 % bar
                // in the 2.85 px per percent mapping used elsewhere.
                MainWindowViewModel manager = (MainWindowViewModel)System.Windows.Application.Current.MainWindow.DataContext;
                Sensor_ViewModel SFPM = (Sensor_ViewModel)manager.ViewModels[0];
                SFPM.ProgressbarMargin = new Thickness(418, 386, 0, 0);
                SFPM.ProgressbarWidth = 285;
                SliderVisible = Visibility.Hidden;
                Aux_0_label_Visibility = Visibility.Hidden;
                Aux_100_label_Visibility = Visibility.Hidden;

                // This request is read as 40 bytes, whereas the handshake, status and version
                // requests read 10.
                byte[] parametersrec = new byte[40];
                byte[] parameterread = { 0xFF, 0xA5, 0x00, 0x50, 0x00, 0x00, 0x00, 0x00, 0x0B, 0xFE };

                verbindungsport_sensor.discardinbuffer();
                verbindungsport_sensor.write(parameterread, 0, 10);
                Thread.Sleep(300);
                verbindungsport_sensor.read(parametersrec, 0, 40);

                // Accepted when byte 0 is 0xFF and byte 3 is 0xD0; otherwise nothing is updated,
                // but the timer is still started again below.
                if (parametersrec[0] == 0xFF & parametersrec[3] == 0xD0)
                {
                    if (SWVersion == "V3.1")
                    {
                        // Inverse of SetSensor's 250 − 2.5 × value: raw 125 gives 100 − 125 × 100
                        // / 250 = 50.
                        SliderSWPValue = 100 - Convert.ToDecimal(parametersrec[5]) * 100 / 250;
                        txtswp = SliderSWPValue;

                        decimal hyst_max_temp;
                        // Largest hysteresis that keeps the band between SWP_MIN and 100: a switch
                        // point of 50 with SWP_MIN 20 gives min(30, 50) = 30.
                        hyst_max_temp = Math.Round(Math.Min((SliderSWPValue - SWP_MIN), (100 - SliderSWPValue)),1);
                        // At 1 or below the fallback 0.8 is used, e.g. a switch point of 20.4 with
                        // SWP_MIN 20 gives min(0.4, 79.6) = 0.4 here.
                        if (hyst_max_temp > 1)
                        {
                            HYST_MAX = hyst_max_temp;
                            Hyst_high_label = Convert.ToString(hyst_max_temp) + "%";
                        }
                        else
                        {
                            HYST_MAX = Convert.ToDecimal(0.8);
                            Hyst_high_label = "1%";
                        }
                            
                        // Raw 5 gives 5 × 100 / 250 = 2 %.
                        SliderHYSTValue = Convert.ToDecimal(parametersrec[7]) * 100 / 250;
                        txthyst = SliderHYSTValue;

                        SWP_SelectionStart = SliderSWPValue - SliderHYSTValue;
                        SWP_SelectionEnd = SliderSWPValue + SliderHYSTValue;

                        txthyst = SliderHYSTValue;
                        decimal tdel;
                        // The delay byte sits at offset 15; raw 137 gives 0.073 × 137 = 10.001,
                        // shown as 10.0 s.
                        tdel = Convert.ToDecimal(parametersrec[15]);
                        Tdel = 0.073 * Convert.ToDouble(tdel);
                        SliderTDELValue = Math.Round(Convert.ToDecimal(Tdel), 1);

                        Tdel = Math.Round(Tdel, 1);
                        txttdel = Math.Round(Convert.ToDecimal(Tdel), 1);
                    }
                    // From here on the checks only act for V2.0 or V3.0, so for V3.1 they change
                    // nothing.
                    if (parametersrec[4] == 0x00)
                    {
                        decimal swp_read;
                        swp_read = Convert.ToDecimal(parametersrec[5]);
                        if (SWVersion == "V2.0")
                        {
                            // V2.0 scale is 1.266 × (raw − 1), e.g. raw 66 gives 82.29, rounded to
                            // 82.3.
                            swp_dk_to_scale = 1.266 * Convert.ToDouble(swp_read) - 1.266;
                            Swp = Math.Round(swp_dk_to_scale, 1);
                            txtswp = Convert.ToDecimal(Swp);
                        }

                        if (SWVersion == "V3.0")
                        {
                            // The V3.0 scale is clamped at raw 216, where −0.4629 × 216 + 100 ≈
                            // 0.01 rounds to 0.0, so larger bytes cannot give a negative percent.
                            if (swp_read > 216)
                                swp_read = 216;
                            Swp = Math.Round((-0.4629 * Convert.ToDouble(swp_read) + 100), 1);
                            txtswp = Convert.ToDecimal(Swp);
                        }
                    }

                    if (parametersrec[6] == 0x01)
                    {
                        if (SWVersion == "V2.0")
                        {
                            decimal hyst_read;
                            hyst_read = Convert.ToDecimal(parametersrec[7]);
                            Hyst = 1 * Convert.ToDouble(hyst_read);
                            SliderHYSTValue = Convert.ToDecimal(Hyst);
                            Hyst = Math.Round(Hyst, 1);
                            txthyst = Convert.ToDecimal(Hyst);
                        }

                        if (SWVersion == "V3.0")
                        {
                            decimal hyst_read;
                            hyst_read = Convert.ToDecimal(parametersrec[7]);
                            // V3.0 hysteresis is 0.474 × raw + 0.526, e.g. raw 2 gives 1.474,
                            // rounded to two places as 1.47.
                            Hyst = 0.474 * Convert.ToDouble(hyst_read) + 0.526;
                            SliderHYSTValue = Convert.ToDecimal(Hyst);
                            Hyst = Math.Round(Hyst, 2);
                            txthyst = Convert.ToDecimal(Hyst);
                        }
                    }
                    if (parametersrec[14] == 0x02)
                    {
                        if (SWVersion == "V2.0")
                        {
                            decimal tdel_read;
                            // V2.0 stores tenths of a second: raw 25 gives 2.5 s.
                            tdel_read = Convert.ToDecimal(parametersrec[15]) / 10;
                            txttdel = tdel_read;
                        }
                        if (SWVersion == "V3.0")
                        {
                            decimal tdel;
                            tdel = Convert.ToDecimal(parametersrec[15]);
                            Tdel = 0.073 * Convert.ToDouble(tdel);
                            SliderTDELValue = Convert.ToDecimal(Tdel);
                            Tdel = Math.Round(Tdel, 3);
                            txttdel = Convert.ToDecimal(Tdel);
                        }
                    }
                    
                    // Cleared only after a matched reply.
                    ReadBtnEnabled = false;
                }
                // Skipped on either exception, so after one the poll stays stopped until
                // ConnectSensor, ReadSensor or SetSensor starts it again.
                aTimer.Start();
            }
            catch (System.TimeoutException)
            {
                System.Windows.MessageBox.Show("Timeout Exception!", "Timeout", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch
            {
                // Other exceptions are rethrown unchanged to the command's caller.
                throw;
            }
        }

        /// <summary>
        /// Encodes txtswp and txthyst into one ten-byte frame and txttdel into a second, each with
        /// a checksum, using the scale for the firmware in SWVersion. A version that matches no
        /// branch sends nothing but still starts the timer again and disables Set.
        /// </summary>
        public void SetSensor(object sens_obj)
        {
            try
            {
                aTimer.Stop();
                Thread.Sleep(500);
                byte csumh, csuml, msgbyt4, msgbyt5, msgbyt6, msgbyt7;
                // Checksum: bytes 4–7 are added to 0x0274, then byte 8 is the low byte and byte 9
                // the high byte of the bitwise complement. V3.1 example with switch point 50 and
                // hysteresis 2: 628 + 0 + 125 + 1 + 5 = 759 = 0x02F7, giving 0x08 and 0xFD.
                int msgchksum = 0x0274;
                // Bytes 4 and 6 are fixed at 0x00 and 0x01 for the switch point/hysteresis frame;
                // the delay frame below uses 0x02 and 0x03.
                msgbyt4 = 0x00;
                msgbyt6 = 0x01;
                if (SWVersion == "V2.0")
                {
                    //SWP
                    double pre_byte5 = 0.79 * Convert.ToDouble(txtswp) + 1;
                    // Convert.ToByte rounds to the nearest integer (ties to even) and throws
                    // OverflowException outside 0–255, which the outer catch reports as Error. For
                    // V2.0, 0 % encodes as 1 and 100 % as 80.
                    msgbyt5 = Convert.ToByte(pre_byte5);

                    //HYST
                    double pre_byte7 = 1 * Convert.ToDouble(txthyst);
                    msgbyt7 = Convert.ToByte(pre_byte7);

                    msgchksum = msgchksum + msgbyt4 + msgbyt5 + msgbyt6 + msgbyt7;
                    csuml = (byte)(~msgchksum);
                    // Integer division by 256 takes the high byte before it is complemented.
                    csumh = (byte)(~(msgchksum / 256));
                    byte[] swp_hyst = { 0xFF, 0xA5, 0x00, 0xD0, 0, 0, 0, 0, 0, 0 };
                    swp_hyst[4] = msgbyt4;
                    swp_hyst[5] = msgbyt5;
                    swp_hyst[6] = msgbyt6;
                    swp_hyst[7] = msgbyt7;
                    swp_hyst[8] = csuml;
                    swp_hyst[9] = csumh;

                    verbindungsport_sensor.write(swp_hyst, 0, 10);
                    Thread.Sleep(500);

                    //TDEL
                    msgchksum = 0x0274;
                    // The sum is restarted from 0x0274 first, otherwise the delay frame's checksum
                    // would also include the first frame's bytes. Byte 7 is fixed at 0xFF in this
                    // frame.
                    msgbyt4 = 0x02;
                    msgbyt6 = 0x03;
                    msgbyt7 = 0xFF;

                    // V2.0 sends tenths of a second: 2.5 s becomes 25.
                    double pre_byte5_2 = 10 * Convert.ToDouble(txttdel);
                    msgbyt5 = Convert.ToByte(pre_byte5_2);

                    msgchksum = msgchksum + msgbyt4 + msgbyt5 + msgbyt6 + msgbyt7;
                    csuml = (byte)(~msgchksum);
                    csumh = (byte)(~(msgchksum / 256));
                    byte[] tdel = { 0xFF, 0xA5, 0x00, 0xD0, 0, 0, 0, 0, 0, 0 };
                    tdel[4] = msgbyt4;
                    tdel[5] = msgbyt5;
                    tdel[6] = msgbyt6;
                    tdel[7] = msgbyt7;
                    tdel[8] = csuml;
                    tdel[9] = csumh;
                    verbindungsport_sensor.write(tdel, 0, 10);

                    System.Windows.MessageBox.Show("Sensor parameters are stored!");
                }
                if (SWVersion == "V3.0")
                {
                    //SWP
                    double pre_byte5 = -2.16 * Convert.ToDouble(txtswp) + 216;
                    // Inverse of ReadSensor's V3.0 scale: 50 % gives −108 + 216 = 108.
                    msgbyt5 = Convert.ToByte(pre_byte5);

                    //HYST
                    double pre_byte7 = 2.111 * Convert.ToDouble(txthyst) - 1.111;
                    // V3.0 hysteresis encoding is 2.111 × value − 1.111, so 1 % gives about 1.0,
                    // sent as 1.
                    msgbyt7 = Convert.ToByte(pre_byte7);

                    msgchksum = msgchksum + msgbyt4 + msgbyt5 + msgbyt6 + msgbyt7;
                    csuml = (byte)(~msgchksum);
                    csumh = (byte)(~(msgchksum / 256));
                    byte[] swp_hyst = { 0xFF, 0xA5, 0x00, 0xD0, 0, 0, 0, 0, 0, 0 };
                    swp_hyst[4] = msgbyt4;
                    swp_hyst[5] = msgbyt5;
                    swp_hyst[6] = msgbyt6;
                    swp_hyst[7] = msgbyt7;
                    swp_hyst[8] = csuml;
                    swp_hyst[9] = csumh;
                    verbindungsport_sensor.write(swp_hyst, 0, 10);
                    Thread.Sleep(500);

                    //TDEL
                    msgchksum = 0x0274;
                    msgbyt4 = 0x02;
                    msgbyt6 = 0x03;
                    msgbyt7 = 0xFF;

                    double pre_byte5_2 = Convert.ToDouble(txttdel) / 0.073;
                    // Inverse of the 0.073 s step: 10 s gives 136.99, sent as 137, and 0.1 s gives
                    // 1.37, sent as 1.
                    msgbyt5 = Convert.ToByte(pre_byte5_2);

                    msgchksum = msgchksum + msgbyt4 + msgbyt5 + msgbyt6 + msgbyt7;
                    csuml = (byte)(~msgchksum);
                    csumh = (byte)(~(msgchksum / 256));
                    byte[] tdel = { 0xFF, 0xA5, 0x00, 0xD0, 0, 0, 0, 0, 0, 0 };
                    tdel[4] = msgbyt4;
                    tdel[5] = msgbyt5;
                    tdel[6] = msgbyt6;
                    tdel[7] = msgbyt7;
                    tdel[8] = csuml;
                    tdel[9] = csumh;
                    verbindungsport_sensor.write(tdel, 0, 10);

                    System.Windows.MessageBox.Show("Sensor parameters are stored!", "", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                if (SWVersion == "V3.1")
                {
                    //SWP
                    msgbyt5 = Convert.ToByte(Math.Round(250 - 2.5 * Convert.ToDouble(txtswp)));

                    //HYST 
                    msgbyt7 = Convert.ToByte(Math.Round(2.5 * Convert.ToDouble(txthyst)));


                    msgchksum = msgchksum + msgbyt4 + msgbyt5 + msgbyt6 + msgbyt7;
                    csuml = (byte)(~msgchksum);
                    csumh = (byte)(~(msgchksum / 256));
                    byte[] swp_hyst = { 0xFF, 0xA5, 0x00, 0xD0, 0, 0, 0, 0, 0, 0 };
                    swp_hyst[4] = msgbyt4;
                    swp_hyst[5] = msgbyt5;
                    swp_hyst[6] = msgbyt6;
                    swp_hyst[7] = msgbyt7;
                    swp_hyst[8] = csuml;
                    swp_hyst[9] = csumh;
                    verbindungsport_sensor.write(swp_hyst, 0, 10);
                    Thread.Sleep(500);

                    //TDEL
                    msgchksum = 0x0274;
                    msgbyt4 = 0x02;
                    msgbyt6 = 0x03;
                    msgbyt7 = 0xFF;

                    double pre_byte5_2 = Convert.ToDouble(txttdel) / 0.073;
                    // Same delay encoding as V3.0.
                    msgbyt5 = Convert.ToByte(pre_byte5_2);

                    msgchksum = msgchksum + msgbyt4 + msgbyt5 + msgbyt6 + msgbyt7;
                    csuml = (byte)(~msgchksum);
                    csumh = (byte)(~(msgchksum / 256));
                    byte[] tdel = { 0xFF, 0xA5, 0x00, 0xD0, 0, 0, 0, 0, 0, 0 };
                    tdel[4] = msgbyt4;
                    tdel[5] = msgbyt5;
                    tdel[6] = msgbyt6;
                    tdel[7] = msgbyt7;
                    tdel[8] = csuml;
                    tdel[9] = csumh;
                    verbindungsport_sensor.write(tdel, 0, 10);

                    System.Windows.MessageBox.Show("Sensor parameters are stored!");
                }
                // Reached only when no exception occurred; the catch below leaves the poll
                // stopped.
                aTimer.Start();
            }
            catch
            {
                // Any failure, including a value out of byte range, ends up here.
                System.Windows.MessageBox.Show("Error");
            }
            // Runs after success and after failure, so Set stays disabled until a range command or
            // a successful connect turns it on again.
            SetBtnEnabled = false;
        }

        /// <summary>
        /// Starts a new process from the application assembly's file location, then shuts this
        /// application down.
        /// </summary>
        public void RestartSensor(object sens_obj)
        {
            System.Diagnostics.Process.Start(System.Windows.Application.ResourceAssembly.Location);
            System.Windows.Application.Current.Shutdown();
        }

        public void CloseSensor(object sens_obj)
        {
            System.Windows.Application.Current.Shutdown();
        }
        /// <summary>
        /// Applies a preset range instead of a measured one: 0 to 68.5 % for V3.0 and 0 to 82.2 %
        /// for V2.0; any other version, including V3.1, changes nothing.
        /// </summary>
        public void GetDefaultRangeValues (object sens_obj)
        {
            try
            {
                if (SWVersion == "V3.0" )
                {
                    SliderEnabled = true;
                    SliderVisible = Visibility.Visible;
                    Aux_0_label_Visibility = Visibility.Visible;
                    Aux_100_label_Visibility = Visibility.Visible;
                    // Both ends are set on this instance and then copied to the first view model
                    // of the main window, which can be this same instance.
                    SetLowValueRange = Convert.ToDecimal(0);
                    Txtbx_lv_Text = SetLowValueRange.ToString();
                    SetHighValueRange = Convert.ToDecimal(68.5);
                    Txtbx_hv_Text = SetHighValueRange.ToString();

                    SliderLowerRangeBckgr = Brushes.Red;
                    SliderHigherRangeBckgr = Brushes.Red;
                    SliderRangeBckgr = Brushes.GreenYellow;
                    MainWindowViewModel manager = (MainWindowViewModel)Application.Current.MainWindow.DataContext;
                    Sensor_ViewModel SFPM = (Sensor_ViewModel)manager.ViewModels[0];
                    SFPM.SetHighValueRange = SetHighValueRange;
                    SFPM.SetLowValueRange = SetLowValueRange;

                    double newLowValue = Convert.ToDouble(SetLowValueRange);
                    double newHighValue = Convert.ToDouble(SetHighValueRange);
                    // At 2.85 px per percent from 418, a high end of 68.5 gives 613.2, converted
                    // to 613, so the bar is 613 − 418 = 195 px wide.
                    int newMarginLeft = Convert.ToInt16(2.85 * newLowValue + 418);
                    int newMarginRight = Convert.ToInt16(2.85 * newHighValue + 418);
                    int newwidth = newMarginRight - newMarginLeft;
                    SFPM.ProgressbarMargin = new Thickness(newMarginLeft, 386, 0, 0);
                    SFPM.ProgressbarWidth = newwidth;

                    // Clamps the switch point into the preset band, e.g. 80 becomes 68.5.
                    if (txtswp < SetLowValueRange)
                        txtswp = SetLowValueRange;

                    if (txtswp > SetHighValueRange)
                        txtswp = SetHighValueRange;

                    SetBtnEnabled = true;
                }
                else if (SWVersion == "V2.0")
                {
                    SliderEnabled = true;
                    SliderVisible = Visibility.Visible;
                    Aux_0_label_Visibility = Visibility.Visible;
                    Aux_100_label_Visibility = Visibility.Visible;
                    SetLowValueRange = Convert.ToDecimal(0);
                    Txtbx_lv_Text = SetLowValueRange.ToString();
                    SetHighValueRange = Convert.ToDecimal(82.2);
                    Txtbx_hv_Text = SetHighValueRange.ToString();

                    SliderLowerRangeBckgr = Brushes.Red;
                    SliderHigherRangeBckgr = Brushes.Red;
                    SliderRangeBckgr = Brushes.GreenYellow;
                    MainWindowViewModel manager = (MainWindowViewModel)Application.Current.MainWindow.DataContext;
                    Sensor_ViewModel SFPM = (Sensor_ViewModel)manager.ViewModels[0];
                    SFPM.SetHighValueRange = SetHighValueRange;
                    SFPM.SetLowValueRange = SetLowValueRange;

                    double newLowValue = Convert.ToDouble(SetLowValueRange);
                    double newHighValue = Convert.ToDouble(SetHighValueRange);
                    // For 82.2 %: 2.85 × 82.2 + 418 = 652.27, converted to 652, giving a width of
                    // 234.
                    int newMarginLeft = Convert.ToInt16(2.85 * newLowValue + 418);
                    int newMarginRight = Convert.ToInt16(2.85 * newHighValue + 418);
                    int newwidth = newMarginRight - newMarginLeft;
                    SFPM.ProgressbarMargin = new Thickness(newMarginLeft, 386, 0, 0);
                    SFPM.ProgressbarWidth = newwidth;

                    if (txtswp < SetLowValueRange)
                        txtswp = SetLowValueRange;

                    if (txtswp > SetHighValueRange)
                        txtswp = SetHighValueRange;

                    SetBtnEnabled = true;
                }
            }
            catch
            {
                // Exceptions are rethrown unchanged to the command's caller.
                throw;
            }
        }

        /// <summary>
        /// Polls the live status. For V3.1 it turns reply bytes 4, 6 and 7 into the process
        /// percent, output state and medium state. Both the Status button and the timer call it,
        /// the timer from a pool thread.
        /// </summary>
        public void GetStatus(object sens_obj)
        {
            try
            {
                byte[] statmsg = { 0xFF, 0xA5, 0X00, 0X60, 0, 0, 0, 0, 0xFB, 0xFD };
                byte[] statrecieve = new byte[10];
                // The Status button and the timer thread share one port, and a slow poll can
                // overlap the next tick: one exchange at a time.
                lock (verbindungsport_sensor)
                {
                    verbindungsport_sensor.write(statmsg, 0, 10);
                    Thread.Sleep(300);
                    verbindungsport_sensor.read(statrecieve, 0, 10);
                }
                // All four header bytes must match; a reply that does not match leaves the
                // displayed values unchanged.
                if (statrecieve[0] == 0xFF & statrecieve[1] == 0x5A & statrecieve[2] == 0x01 & statrecieve[3] == 0x71)
                {
                    if(SWVersion == "V3.1")
                    { 
                        double processdata = Convert.ToDouble(statrecieve[4]);
                        // Inverted scale: raw 0 gives 100 %, raw 255 gives 0 %, and raw 51 gives
                        // (1 − 0.2) × 100 = 80 %.
                        processdata = Math.Round((1 - processdata / 255) * 100, 1);
                        ProcessValue = processdata.ToString() + "%";

                        decimal mediumvalue = Convert.ToDecimal(statrecieve[7]);
                        decimal outputstatus = Convert.ToDecimal(statrecieve[6]);

                        // Byte 7: 0 shows NO in red, 1 shows YES in green, and any other value
                        // shows -- in white.
                        if (mediumvalue == 0)
                        {
                            MediumStatus = "NO";
                            MediumStatusColour = Brushes.Red;
                        }
                        else if (mediumvalue == 1)
                        {
                            MediumStatus = "YES";
                            MediumStatusColour = Brushes.GreenYellow;
                        }
                        else
                        {
                            MediumStatus = "--";
                            MediumStatusColour = Brushes.White;
                        }

                        // Byte 6 maps the other way round: 1 shows OFF and 0 shows ON.
                        if (outputstatus == 1)
                        {
                            OutputStatus = "OFF";
                            OutputStatusColour = Brushes.Red;
                        }
                        else if (outputstatus == 0)
                        {
                            OutputStatus = "ON";
                            OutputStatusColour = Brushes.GreenYellow;
                        }
                        else
                        {
                            OutputStatus = "--";
                            OutputStatusColour = Brushes.White;                            
                        }
                    }

                    if(SWVersion == "V2.0")
                    {
                        // For V2.0 the status is not decoded and placeholders are shown.
                        ProcessValue = "####";
                        MediumStatus = "--";
                    }
                }
            }
            catch(System.TimeoutException)
            {
                // A timeout ends polling: the timer is stopped and AutoReset cleared, so later
                // Start calls from ReadSensor or SetSensor fire only once until ConnectSensor sets
                // AutoReset again.
                TextboxText = "No NCS-M found";
                TextboxColour = Brushes.Red;
                ReadBtnEnabled = false;
                SetBtnEnabled = false;
                aTimer.Stop();
                aTimer.AutoReset = false;
                try
                {
                    System.Windows.Forms.MessageBox.Show("Sensor not yet detected. Please try again.", "No Sensor found!");
                }
                catch (InvalidOperationException)
                {
                    //Do nothing ... 
                }
            }
            catch
            {
                // Other exceptions are rethrown unchanged to the caller.
                throw;
            }
        }

        /// <summary>
        /// Takes the second range measurement from status reply byte 4 and, once both measurements
        /// have text, hands over to CompareRangeValues; for V3.1 no conversion is done here.
        /// </summary>
        public void MeasureMTwoSensor(object sens_obj)
        {
            try
            {
                // These visibility and enable changes happen before the exchange, so they stay in
                // place even if it fails.
                UseDefaultRangeEnabled = true;
                SliderVisible = Visibility.Visible;
                Aux_0_label_Visibility = Visibility.Visible;
                Aux_100_label_Visibility = Visibility.Visible;
                byte[] statmsg = { 0xFF, 0xA5, 0X00, 0X60, 0, 0, 0, 0, 0xFB, 0xFD };
                byte[] statrecieve = new byte[10];
                // The status poll may be running: the same lock as in GetStatus.
                lock (verbindungsport_sensor)
                {
                    verbindungsport_sensor.write(statmsg, 0, 10);
                    Thread.Sleep(200);
                    verbindungsport_sensor.read(statrecieve, 0, 10);
                }

                if (statrecieve[0] == 0xFF & statrecieve[1] == 0x5A & statrecieve[2] == 0x01 & statrecieve[3] == 0x71)
                {
                    if(SWVersion == "V3.0")
                    {
                        decimal dkvalue = Convert.ToDecimal(statrecieve[4]);
                        // Same clamp at raw 216 as in ReadSensor, so the V3.0 result cannot drop
                        // below 0.
                        if (dkvalue > 216)
                            dkvalue = 216;
                        SetValueRangeM2 = Math.Round(-0.4629 * Convert.ToDouble(dkvalue) + 100, 1);                     
                        M2Value = SetValueRangeM2.ToString();
                    }

                    if(SWVersion == "V2.0")
                    {
                        decimal dkvalue = Convert.ToDecimal(statrecieve[4]);
                        // Same V2.0 scale as in ReadSensor: 1.266 × (raw − 1).
                        double measurem2 = 1.266 * Convert.ToDouble(dkvalue) - 1.266;
                        SetValueRangeM2 = Math.Round(measurem2, 1);
                        M2Value = SetValueRangeM2.ToString();
                    }
                }

                // Both texts must be non-empty before the band is built.
                if (!string.IsNullOrEmpty(M2Value) & !string.IsNullOrEmpty(M1Value))
                    CompareRangeValues(sens_obj);
            }
            catch
            {
                // Every failure here, including a timeout, ends in this one message.
                System.Windows.MessageBox.Show("There is no sensor connected!");
            }
        }

        /// <summary>
        /// Orders the two measurements into a low and a high end and updates the progress bar on
        /// the first view model. It warns when the two lie within 1 % of each other, then clamps
        /// the switch point into the band.
        /// </summary>
        public void CompareRangeValues(object sens_obj)
        {
            try
            {
                // Equal values match neither branch, so the previous low and high ends stay in
                // place.
                if (SetValueRangeM1 < SetValueRangeM2)
                {
                    Txtbx_lv_Text = SetValueRangeM1.ToString();
                    SetLowValueRange = Convert.ToDecimal(SetValueRangeM1);
                    Txtbx_hv_Text = SetValueRangeM2.ToString();
                    SetHighValueRange = Convert.ToDecimal(SetValueRangeM2);

                    SliderLowerRangeBckgr = Brushes.Red;
                    SliderHigherRangeBckgr = Brushes.Red;
                    SliderRangeBckgr = Brushes.GreenYellow;

                    SliderEnabled = false;
                    SetBtnEnabled = true;
                }

                if (SetValueRangeM1 > SetValueRangeM2)
                {
                    Txtbx_hv_Text = SetValueRangeM1.ToString();
                    SetHighValueRange = Convert.ToDecimal(SetValueRangeM1);
                    Txtbx_lv_Text = SetValueRangeM2.ToString();
                    SetLowValueRange = Convert.ToDecimal(SetValueRangeM2);

                    SliderLowerRangeBckgr = Brushes.Red;
                    SliderHigherRangeBckgr = Brushes.Red;
                    SliderRangeBckgr = Brushes.GreenYellow;

                    SliderEnabled = false;
                    SetBtnEnabled = true;
                }

                MainWindowViewModel manager = (MainWindowViewModel)Application.Current.MainWindow.DataContext;
                Sensor_ViewModel SFPM = (Sensor_ViewModel)manager.ViewModels[0];
                SFPM.SetHighValueRange = SetHighValueRange;
                SFPM.SetLowValueRange = SetLowValueRange;

                double newLowValue = Convert.ToDouble(SetLowValueRange);
                double newHighValue = Convert.ToDouble(SetHighValueRange);
                // Example: 20 and 60 give a left margin of 2.85 × 20 + 418 = 475 and a right edge
                // of 589, so the width is 114.
                int newMarginLeft = Convert.ToInt16(2.85 * newLowValue + 418);
                int newMarginRight = Convert.ToInt16(2.85 * newHighValue + 418);
                int newwidth = newMarginRight - newMarginLeft;
                SFPM.ProgressbarMargin = new Thickness(newMarginLeft, 386, 0, 0);
                SFPM.ProgressbarWidth = newwidth;

                // & binds tighter than |, so this reads equal OR (difference ≤ 1 AND > 0), i.e.
                // any difference of at most 1, e.g. 40.0 and 40.8.
                if ((SetValueRangeM1 == SetValueRangeM2) | Math.Abs(SetValueRangeM1 - SetValueRangeM2) <= 1 & Math.Abs(SetValueRangeM1 - SetValueRangeM2) > 0)
                {
                    System.Windows.MessageBox.Show("Please use 2 different media!");
                    SetBtnEnabled = false;
                }

                // Clamps the switch point into the measured band, e.g. 10 with a band of 20–60
                // becomes 20, and enables Set for it.
                if (txtswp < SetLowValueRange)
                {
                    txtswp = SetLowValueRange;
                    SetBtnEnabled = true;
                }

                if (txtswp > SetHighValueRange)
                {
                    txtswp = SetHighValueRange;
                    SetBtnEnabled = true;
                }
            }

            catch
            {
                throw;
            }
        }
        /// <summary>
        /// Reads a 40-byte reply and assembles 16 characters from four 4-byte groups. For V3.1, a
        /// '-' or '/' in the result selects the range text and SWP_MIN.
        /// </summary>
        public string GetSerialNumber(object sens_obj)
        {
            string serialnumber = "";
            // Returned when the exchange throws, as distinct from the ---- used for a number that
            // is not recognised.
            string serialerror = "#####";
            byte[] serialmsg = { 0xFF, 0xA5, 0X00, 0X40, 0, 0, 0, 0, 0x1B, 0xFE };
            byte[] serialrecieve;
            
            try
            {
                verbindungsport_sensor.write(serialmsg, 0, 10);
                serialrecieve = new byte[40];
                Thread.Sleep(200);
                verbindungsport_sensor.read(serialrecieve, 0, 40);

                // If the header does not match, serialnumber stays empty, which contains neither
                // '-' nor '/', so the V3.1 path below turns it into ----.
                if (serialrecieve[0] == 0xFF & serialrecieve[1] == 0x5A & serialrecieve[2] == 0x3F & serialrecieve[3] == 0xA1)
                {
                    char[] serialnumberarray = new char[16];
                    for (int i = 0; i < 4; i++)
                    {
                        // Each loop copies one group; index plus offset selects reply bytes 4–7,
                        // 14–17, 24–27 and 34–37.
                        serialnumberarray[i] = Convert.ToChar(serialrecieve[(i + 4)]);
                    }
                    for (int j = 4; j < 4 + 4; j++)
                    {
                        serialnumberarray[j] = Convert.ToChar(serialrecieve[(j + 10)]);
                    }
                    for (int k = 8; k < 8 + 4; k++)
                    {
                        serialnumberarray[k] = Convert.ToChar(serialrecieve[(k + 16)]);
                    }
                    for (int l = 12; l < 12 + 4; l++)
                    {
                        serialnumberarray[l] = Convert.ToChar(serialrecieve[(l + 22)]);
                    }
                    serialnumber = new string(serialnumberarray);
                }

                // Reads the SWVersion property, so ConnectSensor must assign it before calling
                // this method.
                if (SWVersion=="V3.1")
                {
                    if (serialnumber.Contains("-"))
                    {
                        DKRange = "NCS-M-11:  Dk-Range >= 20";
                        // SWP_MIN set here is the lower bound ReadSensor uses for HYST_MAX; the
                        // unrecognised branch leaves SWP_MIN as it was.
                        SWP_MIN = Convert.ToDecimal(20);
                        Swp_low_label = "20%";
                    }
                    else if(serialnumber.Contains("/"))
                    {
                        DKRange = "NCS-M-12:  Dk-Range >= 2";
                        SWP_MIN = Convert.ToDecimal(0.8);
                        Swp_low_label = "1%";
                    }
                    else
                    {
                        DKRange = "";
                        serialnumber = "----";
                        Swp_low_label = "20%";
                    }
                }
                else
                {
                    DKRange = "";
                    serialnumber = "----";
                    Swp_low_label = "20%";
                }
                return serialnumber;
            }
            catch
            {
                return serialerror;
            }
        }
        /// <summary>
        /// Returns the four characters in reply bytes 4–7, which the other methods compare against
        /// V2.0, V3.0 and V3.1; a header that does not match, or any exception, yields an empty
        /// string.
        /// </summary>
        public string GetSoftwareVersion(object sens_obj)
        {
            // This local hides the SWVersion property inside the method, so only the caller's
            // assignment changes the property.
            string SWVersion = "";
            string SWVersionerror = "";
            byte[] serialmsg = { 0xFF, 0xA5, 0X00, 0X20, 0, 0, 0, 0, 0x3B, 0xFE };
            byte[] serialrecieve = new byte[10];
            try
            {
                verbindungsport_sensor.write(serialmsg, 0, 10);
                Thread.Sleep(300);
                verbindungsport_sensor.read(serialrecieve, 0, 10);
                if (serialrecieve[0] == 0xFF & serialrecieve[1] == 0x5A & serialrecieve[2] == 0x3F & serialrecieve[3] == 0xA0)
                {
                    char[] SWVersionArray = { Convert.ToChar(serialrecieve[4]), Convert.ToChar(serialrecieve[5]), Convert.ToChar(serialrecieve[6]), Convert.ToChar(serialrecieve[7]) };
                    SWVersion = new string(SWVersionArray);
                }
                return SWVersion;
            }
            catch
            {
                return SWVersionerror;
            }
        }
        /// <summary>
        /// Timer callback on a pool thread; checking Enabled skips a tick that was already queued
        /// when Stop set Enabled to false.
        /// </summary>
        private void OnTimedEvent(object sens_obj, ElapsedEventArgs e)
        {
                if (aTimer.Enabled)
                {
                    GetStatus(sens_obj);
                }
        }
    }
}
