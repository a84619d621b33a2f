/*
 * Backs the configuration window by holding the port list, the wavelength calibration table and
 * the detector adjustment values that the window edits. On construction it subscribes to the
 * serial connection and to the application settings, asks the device for its adjustment values and
 * sets the button states. Replies come back as property-change events from the connection, and
 * SerialCOM_PropertyChanged copies chosen array entries into this class's properties, whose
 * setters each raise their own change notice. The calibration table is a replaceable view whose
 * row count and Keep count drive the Add, Remove and Apply flags through UpdateButtonsEnabled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using StokesUI.Interface;
using System.Collections.Specialized;
using System.Windows;

namespace StokesUI.viewModels
{
    class ConfigurationWindowViewModel: INotifyPropertyChanged
    {
        /// <summary>
        /// Connection used both to send requests and as the source of reply events; it is set once
        /// in the constructor and read by every request method.
        /// </summary>
        private DataConnection.PolSNAPDataConnection serialCOM;
        private List<string> _COMPortList;
        private string _SelectedCOMPort;
        /// <summary>
        /// Starts false and becomes true on the first UpdateButtonsEnabled call, which the
        /// constructor always reaches.
        /// </summary>
        private bool _CancelCalibrationEnabled = false;
        private WavelengthCalibrationTableView _CalibrationList;

        /// <summary>
        /// These three flags are recomputed together by UpdateButtonsEnabled from the current
        /// calibration list and are not set anywhere else in this class.
        /// </summary>
        private bool _AddCalibrationEnabled;
        private bool _RemoveCalibrationEnabled;
        private bool _ApplyCalibrationEnabled;

        /// <summary>
        /// The nonlinear, offset, phase and amplitude values below hold what the device last
        /// reported, copied in by SerialCOM_PropertyChanged.
        /// </summary>
        private double _NonlinearAlpha;
        private double _NonlinearBeta;

        private double _DetectorOffset;

        private double _PhaseSlope2F;
        private double _PhaseNonLinearity2F;
        private double _PhaseSlope4F;
        private double _PhaseNonLinearity4F;

        private double _AmplitudeSlope2F;
        private double _AmplitudeNonLinearity2F;
        private double _AmplitudeSlope4F;
        private double _AmplitudeNonLinearity4F;

        public ConfigurationWindowViewModel(DataConnection.PolSNAPDataConnection serialCOM, WavelengthCalibrationTable InputTable)
        {
            this.serialCOM = serialCOM;
            // Subscribing before the requests below are sent lets any reply raised during
            // construction reach SerialCOM_PropertyChanged.
            serialCOM.PropertyChanged += SerialCOM_PropertyChanged;
            COMPortList = DataConnection.PolSNAPDataConnection.getCOMlist().ToList();
            // Assigning through the property rather than the field attaches the list handlers and
            // computes the button flags for the initial table.
            CalibrationList = new WavelengthCalibrationTableView(InputTable);
            // Removing the handler before adding it keeps this instance from holding two
            // subscriptions on the shared settings object.
            Properties.Settings.Default.PropertyChanged -= Default_PropertyChanged;
            Properties.Settings.Default.PropertyChanged += Default_PropertyChanged;
            OnPropertyChanged("DefaultSaveDirectory");
            OnPropertyChanged("CircularSignNegate");
            OnPropertyChanged("RotationDirectionInvert");
            OnPropertyChanged("LabReferenceAngle");

            // Only the requests are sent here; the values fill in later through
            // SerialCOM_PropertyChanged when the connection raises the matching names.
            RequestDataFromSerialCOM();
            UpdateButtonsEnabled();
        }

        /// <summary>
        /// Sends six requests with a 10 ms pause after each, so the calling thread is blocked for
        /// at least 6 × 10 = 60 ms.
        /// </summary>
        public void RequestDataFromSerialCOM()
        {
            serialCOM.GetAdjustment2F();
            System.Threading.Thread.Sleep(10);
            serialCOM.GetAdjustment4F();
            System.Threading.Thread.Sleep(10);

            serialCOM.GetGainAdjustment2F();
            System.Threading.Thread.Sleep(10);
            serialCOM.GetGainAdjustment4F();
            System.Threading.Thread.Sleep(10);
            serialCOM.GetGainAdjustmentDC();
            System.Threading.Thread.Sleep(10);

            serialCOM.GetAdjustmentNonlinear();
            System.Threading.Thread.Sleep(10);
           
        }

        /// <summary>
        /// The reply is expected as a "WavelengthCalibration" change on the connection, which
        /// rebuilds CalibrationList through UpdateCalibrationTable.
        /// </summary>
        public void RequestCalibrationTable()
        {
            serialCOM.GetWavelengthCalibration();
        }

        /// <summary>
        /// Translates settings names into the names of the properties here that wrap them, so a
        /// setting changed elsewhere refreshes the matching binding; any other setting name is
        /// ignored.
        /// </summary>
        private void Default_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e != null)
            {
                if (e.PropertyName == "DefaultSaveDirectory")
                {
                    OnPropertyChanged("DefaultDirectory");
                }
                else if (e.PropertyName == "ReferenceCPLSign")
                {
                    OnPropertyChanged("CircularSignNegate");

                }
                else if (e.PropertyName == "ReferenceDirection")
                {
                    OnPropertyChanged("RotationDirectionInvert");
                }
                else if (e.PropertyName == "ReferenceAngle")
                {
                    OnPropertyChanged("LabReferenceAngle");
                }
            }
        }

        /// <summary>
        /// Adding or removing a row can cross the 0 or 9 row limits, so every collection change
        /// recomputes the buttons.
        /// </summary>
        private void CalibrationList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateButtonsEnabled();
        }

        /// <summary>
        /// Only KeepCount matters for the buttons; row-count changes already arrive through
        /// CollectionChanged.
        /// </summary>
        private void CalibrationList_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "KeepCount")
            {
                UpdateButtonsEnabled();
            }
        }

        /// <summary>
        /// Maps each connection property name to the array entries copied here; for example, an
        /// "AdjustmentParameters2F" change reads index 1 into PhaseSlope2F and index 2 into
        /// PhaseNonLinearity2F, while index 0 of those arrays is not read.
        /// </summary>
        private void SerialCOM_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "AdjustmentParameters2F") {
                PhaseSlope2F = serialCOM.AdjustmentParameters2F[1];
                PhaseNonLinearity2F = serialCOM.AdjustmentParameters2F[2];
            } else if (e.PropertyName == "AdjustmentParameters4F")
            {
                PhaseSlope4F = serialCOM.AdjustmentParameters4F[1];
                PhaseNonLinearity4F = serialCOM.AdjustmentParameters4F[2];
            }
            else if (e.PropertyName == "AmplitudeParameters2F")
            {
                AmplitudeSlope2F = serialCOM.AmplitudeParameters2F[1];
                AmplitudeNonLinearity2F = serialCOM.AmplitudeParameters2F[2];
            }
            else if (e.PropertyName == "AmplitudeParameters4F")
            {
                AmplitudeSlope4F = serialCOM.AmplitudeParameters4F[1];
                AmplitudeNonLinearity4F = serialCOM.AmplitudeParameters4F[2];
            }
            else if (e.PropertyName == "AmplitudeParametersDC")
            {
                // Only the first DC entry is used.
                DetectorOffset = serialCOM.AmplitudeParametersDC[0];
            }
            else if (e.PropertyName == "NonlinearParameters")
            {
                NonlinearAlpha = serialCOM.NonlinearParameters[0];
                NonlinearBeta = serialCOM.NonlinearParameters[1];
            }
            else if (e.PropertyName == "WavelengthCalibration")
            {
                UpdateCalibrationTable();
            }

            else
            {
                // Any name not handled above is raised again unchanged from this view model, so a
                // binding to a same-named property here sees the connection's change.
                OnPropertyChanged(e.PropertyName);
            }
        }

        /// <summary>
        /// Builds a fresh view from the device's table, so unsaved edits in the current view are
        /// dropped; the property setter then reattaches handlers and recomputes the buttons.
        /// </summary>
        private void UpdateCalibrationTable()
        {
            CalibrationList = new WavelengthCalibrationTableView(serialCOM.WavelengthCalibration);
        }

        #region Handle NotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so each setter announces itself
        /// without a string literal.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            OnPropertyChanged(propertyName);
        }
        /// <summary>
        /// With no subscribers the event is null and nothing is raised.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion

        public List<string> COMPortList
        {
            get { return _COMPortList; }
            // Raised on every assignment, even when the new list equals the old one.
            set { _COMPortList = value; NotifyPropertyChanged(); }
        }

        public string SelectedCOMPort
        {
            get { return _SelectedCOMPort; }
            set
            {
                _SelectedCOMPort = value;
                NotifyPropertyChanged();
            }
        }

        public WavelengthCalibrationTableView CalibrationList
        {
            get
            {
                return _CalibrationList;
            }
            set
            {
                _CalibrationList = value;
                // Every list that replaces the old one (Cancel, Load, a table from the device)
                // gets the handlers, so the button rules keep following rows and Keep ticks.
                // Removing a handler before adding it keeps at most one subscription.
                _CalibrationList.CollectionChanged -= CalibrationList_CollectionChanged;
                _CalibrationList.CollectionChanged += CalibrationList_CollectionChanged;
                ((INotifyPropertyChanged)_CalibrationList).PropertyChanged -= CalibrationList_PropertyChanged;
                ((INotifyPropertyChanged)_CalibrationList).PropertyChanged += CalibrationList_PropertyChanged;
                NotifyPropertyChanged();
                // A list that arrives already filled raises no collection event, so its Count and
                // KeepCount must set the buttons here.
                UpdateButtonsEnabled();
            }
        }
        /// <summary>
        /// Needs CalibrationList to be non-null. Row rules: 0 rows allow only Add; 9 or more rows
        /// allow only Remove; 1 to 8 rows allow both, so at 8 rows Add is still on and a ninth row
        /// turns it off.
        /// </summary>
        private void UpdateButtonsEnabled()
        {
            CancelCalibrationEnabled = true;

            if (CalibrationList.Count < 1)
            {
                AddCalibrationEnabled = true;
                RemoveCalibrationEnabled = false;
            }
            else if (CalibrationList.Count > 8)
            {
                AddCalibrationEnabled = false;
                RemoveCalibrationEnabled = true;
            }
            else
            {
                AddCalibrationEnabled = true;
                RemoveCalibrationEnabled = true;
            }

            // Apply needs at least one row marked Keep; for example, 5 rows with KeepCount 0 leave
            // Apply disabled.
            if (CalibrationList.KeepCount > 0)
            {
                ApplyCalibrationEnabled = true;
            }
            else
            {
                ApplyCalibrationEnabled = false;
            }
        }

        public bool AddCalibrationEnabled
        {
            get
            {
                return _AddCalibrationEnabled;
            }
            set
            {
                _AddCalibrationEnabled = value;
                NotifyPropertyChanged();
            }
        }

        public bool RemoveCalibrationEnabled
        {
            get
            {
                return _RemoveCalibrationEnabled;
            }
            set
            {
                _RemoveCalibrationEnabled = value;
                NotifyPropertyChanged();
            }
        }
        public bool ApplyCalibrationEnabled
        {
            get
            {
                return _ApplyCalibrationEnabled;
            }
            set
            {
                _ApplyCalibrationEnabled = value;
                NotifyPropertyChanged();
            }
        }

        public bool CancelCalibrationEnabled
        {
            get
            {
                return _CancelCalibrationEnabled;
            }
            set
            {
                _CancelCalibrationEnabled = value;
                NotifyPropertyChanged();
            }

        }


        /// <summary>
        /// Reads and writes the settings object directly and keeps no copy, so the value always
        /// matches the setting; nothing in this class calls Save.
        /// </summary>
        public string DefaultDirectory
        {
            get
            {
                return Properties.Settings.Default.DefaultSaveDirectory;
            }
            set
            {
                Properties.Settings.Default.DefaultSaveDirectory = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Wraps the ReferenceCPLSign setting; Default_PropertyChanged maps changes of that setting
        /// back to this name.
        /// </summary>
        public bool CircularSignNegate
        {
            get
            {
                return Properties.Settings.Default.ReferenceCPLSign;
            }
            set
            {
                Properties.Settings.Default.ReferenceCPLSign = value;
                NotifyPropertyChanged();
            }
            
        }

        /// <summary>
        /// Wraps the ReferenceDirection setting, refreshed through Default_PropertyChanged when
        /// that setting changes.
        /// </summary>
        public bool RotationDirectionInvert
        {
            get
            {
                return Properties.Settings.Default.ReferenceDirection;
            }
            set
            {
                Properties.Settings.Default.ReferenceDirection = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Wraps the ReferenceAngle setting, refreshed through Default_PropertyChanged when that
        /// setting changes.
        /// </summary>
        public double LabReferenceAngle
        {
            get
            {
                return Properties.Settings.Default.ReferenceAngle;
            }
            set
            {
                Properties.Settings.Default.ReferenceAngle = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Filled from index 0 of the connection's NonlinearParameters; assigning here changes only
        /// this copy and sends nothing to the device.
        /// </summary>
        public double NonlinearAlpha
        {
            get
            {
                return _NonlinearAlpha;
            }
            set
            {
                _NonlinearAlpha = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Filled from index 1 of NonlinearParameters.
        /// </summary>
        public double NonlinearBeta
        {
            get
            {
                return _NonlinearBeta;
            }
            set
            {
                _NonlinearBeta = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Filled from index 0 of AmplitudeParametersDC.
        /// </summary>
        public double DetectorOffset
        {
            get
            {
                return _DetectorOffset;
            }
            set
            {
                _DetectorOffset = value;
                NotifyPropertyChanged();
            }
        }
        /// <summary>
        /// The phase values come from indices 1 and 2 of AdjustmentParameters2F and
        /// AdjustmentParameters4F; setters only notify and do not write back to the connection.
        /// </summary>
        public double PhaseSlope2F
        {
            get
            {
                return _PhaseSlope2F;
            }
            set
            {
                _PhaseSlope2F = value;
                NotifyPropertyChanged();
            }
        }
        public double PhaseNonLinearity2F
        {
            get
            {
                return _PhaseNonLinearity2F;
            }
            set
            {
                _PhaseNonLinearity2F = value;
                NotifyPropertyChanged();
            }
        }
        public double PhaseSlope4F
        {
            get
            {
                return _PhaseSlope4F;
            }
            set
            {
                _PhaseSlope4F = value;
                NotifyPropertyChanged();
            }
        }

        public double PhaseNonLinearity4F
        {
            get
            {
                return _PhaseNonLinearity4F;
            }
            set
            {
                _PhaseNonLinearity4F = value;
                NotifyPropertyChanged();
            }
        }
        /// <summary>
        /// The amplitude values come from indices 1 and 2 of AmplitudeParameters2F and
        /// AmplitudeParameters4F, in the same slope-then-nonlinearity order as the phase values.
        /// </summary>
        public double AmplitudeSlope2F
        {
            get
            {
                return _AmplitudeSlope2F;
            }
            set
            {
                _AmplitudeSlope2F = value;
                NotifyPropertyChanged();
            }
        }
        public double AmplitudeNonLinearity2F
        {
            get
            {
                return _AmplitudeNonLinearity2F;
            }
            set
            {
                _AmplitudeNonLinearity2F = value;
                NotifyPropertyChanged();
            }
        }

        public double AmplitudeSlope4F
        {
            get
            {
                return _AmplitudeSlope4F;
            }
            set
            {
                _AmplitudeSlope4F= value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Like every setter in this class, it raises a notice even when the assigned value equals
        /// the stored one.
        /// </summary>
        public double AmplitudeNonLinearity4F
        {
            get
            {
                return _AmplitudeNonLinearity4F;
            }
            set
            {
                _AmplitudeNonLinearity4F = value;
                NotifyPropertyChanged();
            }
        }
    }
}
