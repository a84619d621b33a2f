/*
 * Adapts a PolSNAPDataConnection for WPF binding. It listens to the connection's PropertyChanged
 * events and re-raises them, often together with derived properties such as status strings and
 * indicator brushes, so that bound controls refresh. Most read-only properties pass straight
 * through to the connection. The calibration values and the four comparator thresholds keep a
 * local copy that the event handler overwrites whenever the connection reports a new value. The
 * comparator copies can be edited here and are compared with the connection's values to colour
 * their backgrounds, while detector gain and the high/low report flag are written through the
 * connection's SetGet methods rather than stored here.
 */
using StokesUI.DataConnection;
using OxyPlot;
using OxyPlot.Series;
using System;
using System.ComponentModel;
using System.IO.Ports;
using System.Timers;
using System.Windows;
using System.Windows.Media;
using StokesUI.Utilities;

namespace StokesUI.viewModels
{
    public class SerialCOMViewModel : INotifyPropertyChanged
    {
        private static System.Windows.Media.Brush DefaultIntensityGoodBrush  = Brushes.Transparent;
        /// <summary>
        /// Yellow at alpha 128, about half opaque, so the control beneath still shows through the
        /// warning colour.
        /// </summary>
        private static System.Windows.Media.Brush DefaultIntensityWarningBrush  = new SolidColorBrush(Color.FromArgb(128,255,255,0));
        private static System.Windows.Media.Brush DefaultIntensityHighBrush = new SolidColorBrush(Colors.Red);
        /// <summary>
        /// Percent thresholds compared with IntensityHighPercentage in CheckIntensityHighLevel: the
        /// warning band is above 75 up to and including 90, and red is strictly above 90.
        /// </summary>
        private static double IntensityWarningLevel = 75;
        private static double IntensityHighLevel = 90;
        /// <summary>
        /// Every pass-through property reads this connection on each get, so those values are live
        /// and never cached here.
        /// </summary>
        private PolSNAPDataConnection serialCOM;
        private double _ThetaOffset;
        private double _ThetaRetarder;
        private double _PolarizationLeakage;
        private double _DCOffset;
        private float _Comparator_H0_pos;
        private float _Comparator_H0_neg;
        private float _Comparator_H1_pos;
        private float _Comparator_H1_neg;
        /// <summary>
        /// Override and Wavelength are held only in this view model; nothing here sends them to the
        /// connection or changes them from its events.
        /// </summary>
        private bool _Override = false;
        private double _Wavelength = 630;
        /// <summary>
        /// Starts with the transparent good-state brush until the first IntensityHigh event runs
        /// CheckIntensityHighLevel.
        /// </summary>
        private Brush _IntensityHighBrush  = DefaultIntensityGoodBrush;
        public SerialCOMViewModel(PolSNAPDataConnection serialCOM)
        {
            // A null connection throws on the subscription below, so an instance cannot exist
            // without one.
            this.serialCOM = serialCOM;
            serialCOM.PropertyChanged += SerialCOM_PropertyChanged;
        }

        /// <summary>
        /// Translates each connection property name into the names bindings use here. Names not
        /// listed fall to the else branch and are raised unchanged; the remaining pass-through
        /// properties, such as IntensityLow and DetectorGain, refresh that way only if the
        /// connection raises them under the same names.
        /// </summary>
        private void SerialCOM_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IntensityHigh")
            {
                // IntensityHighPercentage is derived from IntensityHigh, so both are raised before
                // the brush is re-evaluated.
                OnPropertyChanged("IntensityHigh");
                OnPropertyChanged("IntensityHighPercentage");
                CheckIntensityHighLevel();
            }
            else if (e.PropertyName == "SamplingStatus")
            {
                OnPropertyChanged("SamplingStatusString");
            }
            else if (e.PropertyName == "IsSampling")
            {
                OnPropertyChanged("IsSampling");
                OnPropertyChanged("IsNotSampling");
            }
            else if (e.PropertyName == "Comparator_H0_pos")
            {
                // Copying the device value makes the local and device values equal, so the
                // setter's background notification turns the field white; the extra raise below
                // repeats that notification.
                Comparator_H0_pos = serialCOM.Comparator_H0_pos;
                OnPropertyChanged("ComparatorH0posBackground");
            }
            else if (e.PropertyName == "Comparator_H0_neg")
            {
                Comparator_H0_neg = serialCOM.Comparator_H0_neg;
                OnPropertyChanged("ComparatorH0negBackground");
            }
            else if (e.PropertyName == "Comparator_H1_pos")
            {
                Comparator_H1_pos = serialCOM.Comparator_H1_pos;
                OnPropertyChanged("ComparatorH1posBackground");
            }
            else if (e.PropertyName == "Comparator_H1_neg")
            {
                Comparator_H1_neg = serialCOM.Comparator_H1_neg;
                OnPropertyChanged("ComparatorH1negBackground");
            }
            else if (e.PropertyName == "MotorStatus")
            {
                OnPropertyChanged("MotorStatusString");
            }
            else if (e.PropertyName == "IsMotorOn")
            {
                // The indicator colour is derived from the flag, so it is raised with it.
                OnPropertyChanged("IsMotorOn");
                OnPropertyChanged("MotorOnColor");
            }
            else if (e.PropertyName == "IsOpen")
            {
                OnPropertyChanged("IsOpen");
                OnPropertyChanged("IsOpenColor");
            }
            else if (e.PropertyName == "ThetaRetarder")
            {
                // Device updates overwrite any value typed into these calibration fields; each
                // setter raises its own change.
                ThetaRetarder = serialCOM.ThetaRetarder;
            }
            else if (e.PropertyName == "ThetaOffset")
            {
                ThetaOffset = serialCOM.ThetaOffset;
            }
            else if (e.PropertyName == "PolarizationLeakage")
            {
                PolarizationLeakage = serialCOM.PolarizationLeakage;
            }
            else if (e.PropertyName == "DCOffset")
            {
                DCOffset = serialCOM.DCOffset;
            }
            else
            {
                OnPropertyChanged(e.PropertyName);
            }
        }

        public bool IsMotorOn
        {
            get { return serialCOM.IsMotorOn; }
        }
        public String MotorStatusString
        {
            get { return serialCOM.MotorStatus.ToString(); }
        }

        public Brush MotorOnColor
        {
            get
            {
                if (IsMotorOn)
                {
                    return Brushes.Green;
                }
                return Brushes.Red;
            }
        }

        public bool IsNotSampling
        {
            get { return !serialCOM.IsSampling; }
        }

        public bool IsSampling
        {
            get { return serialCOM.IsSampling; }
        }

        public String SamplingStatusString
        {
            get { return serialCOM.SamplingStatus.ToString(); }
        }
        public bool IsOpen
        {
            get { return serialCOM.IsOpen; }
        }
        public Brush IsOpenColor
        {
            get
            {
                if (IsOpen)
                {
                    return Brushes.Green;
                }
                return Brushes.Red;
            }
        }
        public double ThetaOffset
        {
            get { return _ThetaOffset; }
            set { _ThetaOffset = value;  OnPropertyChanged("ThetaOffset"); }
        }
        public double ThetaRetarder
        {
            get { return _ThetaRetarder; }
            set { _ThetaRetarder = value; OnPropertyChanged("ThetaRetarder"); }
        }
        public double PolarizationLeakage
        {
            get { return _PolarizationLeakage; }
            set { _PolarizationLeakage = value; OnPropertyChanged("PolarizationLeakage"); }
        }
        public double DCOffset
        {
            get { return _DCOffset; }
            set { _DCOffset = value; OnPropertyChanged("DCOffset"); }
        }

        public bool Override
        {
            get { return _Override; }
            set { _Override = value; OnPropertyChanged("Override"); }
        }
        public double Wavelength
        {
            get { return _Wavelength; }
            set { _Wavelength = value; OnPropertyChanged("Wavelength"); }
        }

        public int IvPTotalSamples
        {
            get { return serialCOM.IvPTotalSamples; }
        }

        public bool HighLowReport
        {
            get { return serialCOM.HighLowReport; }
            // The setter only asks the connection to set and read back the flag and raises nothing
            // itself, so the binding updates when the connection reports HighLowReport and the
            // handler forwards that name.
            set { serialCOM.SetGetHiLowReport(value); }
        }

        public double IntensityHigh
        {
            get { return serialCOM.IntensityHigh; }
        }

        public double IntensityHighPercentage
        {
            // IntensityHigh is treated as a fraction: 0.8 gives 80.
            get { return 100*IntensityHigh; }
        }

        public System.Windows.Media.Brush IntensityHighBrush
        {
            get { return _IntensityHighBrush; }
            set
            {
                // Raising only on a reference change keeps successive samples within the same band
                // from re-notifying the UI.
                if (_IntensityHighBrush != value)
                {
                    _IntensityHighBrush = value;
                    OnPropertyChanged("IntensityHighBrush");
                }
            }
        }
        /// <summary>
        /// Example: IntensityHigh 0.8 gives 80, which is above 75 but not above 90, so the warning
        /// brush is used; 0.95 gives red; exactly 0.75 stays transparent.
        /// </summary>
        private void CheckIntensityHighLevel()
        {
            if (IntensityHighPercentage > IntensityWarningLevel)
            {
                if (IntensityHighPercentage > IntensityHighLevel)
                {
                    IntensityHighBrush = DefaultIntensityHighBrush;
                }
                else
                {
                    IntensityHighBrush = DefaultIntensityWarningBrush;
                }
            }
            else
            {
                IntensityHighBrush = DefaultIntensityGoodBrush;

            }
        }
        public double IntensityLow
        {
            get { return serialCOM.IntensityLow; }
        }

        
        public double DetectorGain
        {
            get { return serialCOM.DetectorGain; }
            // The double from the binding is narrowed to float before it goes to the connection.
            set { serialCOM.SetGetDetectorGain((float)value); }
        }

        private bool AboutEqual(float A, float B)
        {
            return Math.Abs(A - B) > 0.01;
        }
        /// <summary>
        /// True when the value here and the connection's value differ by more than 0.01, for
        /// instance 1.00 entered against 1.05 on the device.
        /// </summary>
        private bool NeedToSetComparator_H0_pos
        {
            get { return AboutEqual(Comparator_H0_pos, serialCOM.Comparator_H0_pos); }
        }
        private bool NeedToSetComparator_H0_neg
        {
            get { return AboutEqual(Comparator_H0_neg, serialCOM.Comparator_H0_neg); }
        }
        private bool NeedToSetComparator_H1_pos
        {
            get { return AboutEqual(Comparator_H1_pos, serialCOM.Comparator_H1_pos); }
        }
        private bool NeedToSetComparator_H1_neg
        {
            get { return AboutEqual(Comparator_H1_neg, serialCOM.Comparator_H1_neg); }
        }

        /// <summary>
        /// Yellow while the local threshold differs from the device by more than 0.01, white once
        /// they agree within that margin.
        /// </summary>
        public Brush ComparatorH0posBackground
        {
            get { return NeedToSetComparator_H0_pos ? Brushes.Yellow : Brushes.White; }
        }

        public Brush ComparatorH0negBackground
        {
            get { return NeedToSetComparator_H0_neg ? Brushes.Yellow : Brushes.White; }
        }
        public Brush ComparatorH1posBackground
        {
            get { return NeedToSetComparator_H1_pos ? Brushes.Yellow : Brushes.White; }
        }

        public Brush ComparatorH1negBackground
        {
            get { return NeedToSetComparator_H1_neg ? Brushes.Yellow : Brushes.White; }
        }
        /// <summary>
        /// Setting the local copy also raises its background so the highlight follows each edit.
        /// </summary>
        public float Comparator_H0_pos
        {
            get { return _Comparator_H0_pos; }
            set { _Comparator_H0_pos = value; OnPropertyChanged("Comparator_H0_pos"); OnPropertyChanged("ComparatorH0posBackground");}
        }
        public float Comparator_H0_neg
        {
            get { return _Comparator_H0_neg; }
            set { _Comparator_H0_neg = value; OnPropertyChanged("Comparator_H0_neg"); OnPropertyChanged("ComparatorH0negBackground"); }
        }
        public float Comparator_H1_pos
        {
            get { return _Comparator_H1_pos; }
            set { _Comparator_H1_pos = value; OnPropertyChanged("Comparator_H1_pos"); OnPropertyChanged("ComparatorH1posBackground"); }
        }
        public float Comparator_H1_neg
        {
            get { return _Comparator_H1_neg; }
            set { _Comparator_H1_neg = value; OnPropertyChanged("Comparator_H1_neg"); OnPropertyChanged("ComparatorH1negBackground"); }
        }

        /// <summary>
        /// Read from the connection on each get; refreshed only when the connection raises this
        /// name and the handler's else branch forwards it.
        /// </summary>
        public String CurrentErrorMessage
        {
            get { return serialCOM.CurrentErrorMessage; }
        }
        public bool ErrorState
        {
            get { return serialCOM.ErrorState; }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string property)
        {
            // Copying the delegate first means a subscriber removed between the null check and the
            // call cannot leave a null to invoke.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(property));
            }
        }
    }
}
