/*
 * Fronts three chart view models behind one bindable object. Three flags pick the active chart,
 * and Model, CreateCSV, CreatePDF, RecordsToString, ClearAll and UpdatePlot forward to the first
 * view model whose flag is set, checked in the order Stokes, IvP, Hall. ChartIndex is the usual
 * way to switch charts, because its setter sets one flag and clears the other two. The remaining
 * properties are plain bindable values that raise PropertyChanged on every set, synchronously on
 * the calling thread, even when the value does not change.
 */
using OxyPlot;
using System.ComponentModel;

namespace StokesUI.viewModels
{
    class InterfaceViewModel : INotifyPropertyChanged
    {

        #region PlotModel
        /// <summary>
        /// Returns the active chart's model, or null when no flag is set, which is the state right
        /// after construction.
        /// </summary>
        public PlotModel Model
        {
            get
            {
                if(ChartTypeStokes)
                {
                    return StokesView.Model;
                }
                else if(ChartTypeIvP)
                {
                    return IvPView.Model;
                }
                else if(ChartTypeHall)
                {
                    return HallView.Model;
                }
                else
                {
                    return null;
                }
            }
        }
        /// <summary>
        /// Always comes from the Stokes view model, whichever chart is active.
        /// </summary>
        public PlotModel EllipseModel
        {
            get
            {
                return StokesView.EllipseModel;
            }
        }

        #endregion
        #region Constructor
        /// <summary>
        /// Only stores the three view models. No chart flag is set here, so Model stays null until
        /// ChartIndex or a flag property is assigned.
        /// </summary>
        public InterfaceViewModel(StokesViewModel StokesView, IvPViewModel IvPView, HallViewModel HallView)
        {
            this.StokesView = StokesView;
            this.IvPView = IvPView;
            this.HallView = HallView;
        }
        #endregion

        #region private variables
        private StokesViewModel StokesView;
        private IvPViewModel IvPView;
        private HallViewModel HallView;
        /// <summary>
        /// The three flags are independent fields. Only the ChartIndex setter keeps exactly one of
        /// them true, while each flag setter changes only its own.
        /// </summary>
        bool chartTypeStokes, chartTypeIvP, chartTypeHall;
        private int _EllipsePointCount;
        private double _WheelValue;
        private bool _AutoStopMotor = false;
        private bool hasNewCalibration = false;
        private int _IvPRotations = 1;
        private int _MaxSamples = 1;
        private int _HallDataSampleSize = 3000;
        private bool buttonStartEnable, buttonPauseEnable, buttonStopEnable;
        #endregion

        #region Class Methods
        /// <summary>
        /// Forwards to the active chart only. If no flag is set, nothing is written and no error is
        /// raised.
        /// </summary>
        public void CreateCSV(string Filename)
        {
            if (ChartTypeStokes)
            {
                StokesView.CreateCSV(Filename);
            }
            else if(ChartTypeIvP)
            {
                IvPView.CreateCSV(Filename);
            }
            else if(ChartTypeHall)
            {
                HallView.CreateCSV(Filename);
            }
        }
        public void CreatePDF(string Filename)
        {
            if(ChartTypeStokes)
            {
                StokesView.CreatePDF(Filename);
            }
            else if(ChartTypeIvP)
            {
                IvPView.CreatePDF(Filename);
            }
            else if (ChartTypeHall)
            {
                HallView.CreatePDF(Filename);
            }
        }
        /// <summary>
        /// Returns null when no chart is active, so callers must handle a null result.
        /// </summary>
        public string RecordsToString()
        {
            if(ChartTypeStokes)
            {
                return StokesView.RecordsToString();
            }
            else if(ChartTypeIvP)
            {
                return IvPView.RecordsToString();
            }
            else if(ChartTypeHall)
            {
                return HallView.RecordsToString();
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// Clears data only in the active chart; the other two view models keep their points.
        /// </summary>
        public void ClearAll()
        {
            if(ChartTypeStokes)
            {
                StokesView.ClearAll();
            }
            else if(ChartTypeIvP)
            {
                IvPView.ClearAll();
            }
            else if(ChartTypeHall)
            {
                HallView.ClearAll();
            }
        }
        /// <summary>
        /// Forwards the redraw request to the active chart, which may throttle it, as HallViewModel
        /// does.
        /// </summary>
        public void UpdatePlot()
        {
            if(ChartTypeStokes)
            {
                StokesView.UpdatePlot();
            }
            else if(ChartTypeIvP)
            {
                IvPView.UpdatePlot();
            }
            else if (ChartTypeHall)
            {
                HallView.UpdatePlot();
            }
        }
        #endregion

        #region Events
        public event PropertyChangedEventHandler PropertyChanged;


        #region public variables
        /// <summary>
        /// The getter checks Hall first, then IvP, and reports 0 for Stokes and also when no flag
        /// is set. As a result, a fresh instance reads 0 even though Model is null.
        /// </summary>
        public int ChartIndex
        {
            get
            {
                if (ChartTypeHall)
                {
                    return 2;
                }
                else if (ChartTypeIvP)
                {
                    return 1;
                }
                else
                {
                    return 0;
                }
            }
            set
            {
                // Any value other than 1 or 2 selects Stokes; for example, both -1 and 5 make
                // Stokes active.
                switch (value)
                {
                    default:
                        {
                            // Each flag assignment raises its own name plus Model, so a single
                            // ChartIndex set sends eight notifications in total, Model among them
                            // four times.
                            ChartTypeStokes = true;
                            ChartTypeIvP = false;
                            ChartTypeHall = false;
                            break;
                        }
                    case 1:
                        {
                            ChartTypeStokes = false;
                            ChartTypeIvP = true;
                            ChartTypeHall = false;
                            break;
                        }
                    case 2:
                        {
                            ChartTypeStokes = false;
                            ChartTypeIvP = false;
                            ChartTypeHall = true;
                            break;
                        }
                }
                // ChartIndex is raised after all three flags are updated, so bindings that read it
                // see the final selection.
                OnPropertyChanged("ChartIndex");
                OnPropertyChanged("Model");
            }
        }
        public bool ChartTypeStokes
        {
            get
            {
                return chartTypeStokes;
            }
            set
            {
                chartTypeStokes = value;
                OnPropertyChanged("ChartTypeStokes");
                OnPropertyChanged("Model");
            }
        }
        public bool ChartTypeIvP
        {
            get
            {
                return chartTypeIvP;
            }
            set
            {
                chartTypeIvP = value;
                OnPropertyChanged("ChartTypeIvP");
                OnPropertyChanged("Model");
            }
        }
        public bool ChartTypeHall
        {
            get
            {
                return chartTypeHall;
            }
            set
            {
                chartTypeHall = value;
                OnPropertyChanged("ChartTypeHall");
                OnPropertyChanged("Model");
            }
        }
        public int EllipsePointCount
        {
            get
            {
                return _EllipsePointCount;
            }
            set
            {
                _EllipsePointCount = value;
                OnPropertyChanged("EllipsePointCount");
            }
        }
        public double WheelValue
        {
            get
            {
                return _WheelValue;
            }
            set
            {
                _WheelValue = value;
                OnPropertyChanged("WheelValue");
            }
        }
        public bool AutoStopMotor
        {
            get
            {
                return _AutoStopMotor;
            }
            set
            {
                _AutoStopMotor = value;
                OnPropertyChanged("AutoStopMotor");
            }
        }
        /// <summary>
        /// Derived from ButtonStartEnable with no field of its own, which is why the
        /// ButtonStartEnable setter also announces this name.
        /// </summary>
        public bool ButtonRecalibrateEnable
        {
            get { return ButtonStartEnable; }
        }
        public bool HasNewCalibration
        {
            get
            {
                return hasNewCalibration;
            }
            set
            {
                hasNewCalibration = value;
                OnPropertyChanged("HasNewCalibration");
            }
        }
        public bool ButtonStartEnable
        {
            get
            {
                return buttonStartEnable;
            }
            set
            {
                buttonStartEnable = value;
                OnPropertyChanged("ButtonStartEnable");
                // Without this line, bindings on ButtonRecalibrateEnable would keep a stale value
                // when the start button's state changes.
                OnPropertyChanged("ButtonRecalibrateEnable");
            }
        }
        public bool ButtonPauseEnable
        {
            get
            {
                return buttonPauseEnable;
            }
            set
            {
                buttonPauseEnable = value;
                OnPropertyChanged("ButtonPauseEnable");
            }
        }
        public bool ButtonStopEnable
        {
            get
            {
                return buttonStopEnable;
            }
            set
            {
                buttonStopEnable = value;
                OnPropertyChanged("ButtonStopEnable");
            }
        }
        public int IvPRotations
        {
            get
            {
                return _IvPRotations;
            }
            set
            {
                _IvPRotations = value;
                OnPropertyChanged("IvPRotations");
            }
        }
        public int MaxSamples
        {
            get
            {
                return _MaxSamples;
            }
            set
            {
                _MaxSamples = value;
                OnPropertyChanged("MaxSamples");
            }
        }
        public int HallDataSampleSize
        {
            get
            {
                return _HallDataSampleSize;
            }
            set
            {
                _HallDataSampleSize = value;
                OnPropertyChanged("HallDataSampleSize");
            }
        }
        #endregion

        #region Event Member Functions
        /// <summary>
        /// Copies the handler into a local first, so a subscriber removed between the null check
        /// and the call cannot cause a null invocation. Unlike HallViewModel, this version raises
        /// each event immediately with no queue or throttle.
        /// </summary>
        private void OnPropertyChanged(string propName)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propName));
        }
        #endregion

        #endregion
    }
}
