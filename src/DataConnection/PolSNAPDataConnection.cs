/*
 * Drives a serial-connected polarimetry instrument in both directions. Public methods format text
 * commands and write them through a SerialBackgroundWorker. Reply lines come back through
 * DataReceived, which matches each line's parenthesised tag against a table of handler methods.
 * Handlers parse the text after "DATA(" with the TryParse overloads, then either store the result
 * in a property that raises PropertyChanged or append it to a public queue and raise the matching
 * event. A measurement needs the motor running, so a Get method that finds it off turns it on and
 * is called again when a three-second spin-up timer fires. A two-second sampling timer and a
 * sample counter return SamplingStatus to None when the requested count arrives or the lines stop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.ComponentModel;
using System.Timers;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.IO.Ports;

namespace StokesUI.DataConnection
{

    /// <summary>
    /// Holds the serial worker, three System.Timers.Timer instances and the sampling and motor
    /// state that the command methods and reply handlers share. Replies are handled on whatever
    /// thread raises SerialBackgroundWorker.SerialDataReceived. Timer callbacks run on thread-pool
    /// threads, because no SynchronizingObject is set here. Property and queue updates can
    /// therefore arrive off the UI thread.
    /// </summary>
    public class PolSNAPDataConnection : INotifyPropertyChanged, IDisposable
    {
        #region Get/Set Hardware

        /// <summary>
        /// Speed of the LED control motor, limited to 100..255.
        /// </summary>
        public int MotorSpeed
        {
            get { return _MotorSpeed; }
            set
            {
                // Out-of-range values are clamped, not rejected: 300 stores 255 and 50 stores 100.
                // PropertyChanged is raised even when the stored value does not change. The speed
                // reaches the device only inside the ":CONF:MOT:ON" command that SetMotorOn sends,
                // so a change takes effect at the next turn-on.
                if (value <= 255 && value >= 100)
                {
                    _MotorSpeed = value;
                }
                else if (value > 255)
                    _MotorSpeed = 255;
                else if (value < 100)
                    _MotorSpeed = 100;

                OnPropertyChanged("MotorSpeed");
            }
        }
        /// <summary>
        /// With this default, SetMotorOn sends ":CONF:MOT:ON 255" until a caller or MotorSetSpeed
        /// changes the speed.
        /// </summary>
        private int _MotorSpeed = 255;

        /// <summary>
        /// Turn LED control motor On.
        /// </summary>
        /// <param name="StartSamplingCallback"></param>
        /// <returns></returns>
        public bool SetMotorOn(VoidFunction StartSamplingCallback)
        {
            bool SetMotorSuccess = false;

            // While any sampling is active, nothing is sent and false is returned. Otherwise the
            // on command goes out first. The spin-up timer starts only when the motor is not
            // already marked MotorOn. The result reports only whether the command was written, not
            // whether the motor finished spinning up. If the motor is already on,
            // StartSamplingCallback is not run, which is why the Get methods pass a callback only
            // when IsMotorOn is false.
            if (!IsSampling)
            {
                // Send Command
                SetMotorSuccess = SendSCPICommand(String.Format(":CONF:MOT:ON {0}", MotorSpeed));


                // Starts Motor
                if (MotorStatus != MotorState.MotorOn)
                {
                    MotorStartUp(StartSamplingCallback);
                }
            }

            return SetMotorSuccess;
        }

        /// <summary>
        /// Turn LED Control motor On.
        /// </summary>
        /// <returns></returns>
        public bool SetMotorOn()
        {
            // Passing null means the spin-up ends in MotorOn with no follow-up measurement. A
            // later Get call during that spin-up can still attach its own callback.
            return SetMotorOn(null);
        }

        /// <summary>
        /// Turn LED Control motor Off.
        /// </summary>
        /// <returns></returns>
        public bool SetMotorOff()
        {
            bool SetMotorSuccess = false;

            // Refused while sampling, like SetMotorOn. Otherwise the off command is sent, and
            // MotorShutDown runs unless the motor is already MotorOff. That call also cancels a
            // pending spin-up and its callback, so MotorStatus reaches MotorOff about half a
            // second later.
            if (!IsSampling)
            {
                // Send Command
                SetMotorSuccess = SendSCPICommand(":CONF:MOT:OFF");

                // Stops Motor
                if (MotorStatus != MotorState.MotorOff)
                {
                    MotorShutDown();
                }
            }

            return SetMotorSuccess;
        }
        /// <summary>
        /// The numeric values match the digit sent in ":CONF:MOT:DIR", so CW sends 0 and CC sends
        /// 1.
        /// </summary>
        public enum Direction
        {
            CW = 0, // Right
            CC = 1, // Left
        }

        /// <summary>
        /// Sets the direction and speed of the LED Quarter Wave Retarder Motor 
        /// </summary>
        /// <param name="_Direction"></param>
        /// <param name="_Speed"></param>
        /// <returns></returns>
        public bool MotorSetSpeed(Direction _Direction, int _Speed)
        {
            bool SetSpeedSuccess = false;

            // Changes are accepted only while the motor is not MotorOn, so they also go through
            // during SpinUp, SpinDown and MotorOff. The direction is sent at once. The speed is
            // only clamped and stored, and goes out with the next ":CONF:MOT:ON". Example:
            // MotorSetSpeed(Direction.CC, 300) with the motor off stores speed 255 and sends
            // ":CONF:MOT:DIR 1". With the motor on, nothing changes and false is returned.
            if (!IsMotorOn)
            {
                this.MotorDirection = _Direction;
                this.MotorSpeed = _Speed;

                // Send Command
                if (MotorDirection == Direction.CW)
                {
                    SetSpeedSuccess = SendSCPICommand(":CONF:MOT:DIR 0");
                }
                else
                {
                    SetSpeedSuccess = SendSCPICommand(":CONF:MOT:DIR 1");
                }
            }

            return SetSpeedSuccess;
        }
        #endregion

        #region Get/Set Properties

        /// <summary>
        /// Set by each (IVPT) reply, which also counts as one sample for an IvP measurement.
        /// </summary>
        public int IvPTotalSamples
        {
            get { return _IvPTotalSamples; }
            private set
            {
                _IvPTotalSamples = value;
                OnPropertyChanged("IvPTotalSamples");
            }
        }
        private int _IvPTotalSamples;

        /// <summary>
        /// Theta Offset
        /// </summary>
        public double ThetaOffset
        {
            // Updated from device replies tagged (TOFF) or (CAL). SetThetaOffset only writes the
            // command and does not touch this value, so it changes only when the device answers a
            // query.
            get { return _ThetaOffset; }
            private set
            {
                _ThetaOffset = value;
                OnPropertyChanged("ThetaOffset");
            }
        }
        private double _ThetaOffset;

        /// <summary>
        /// Theta Retardance
        /// </summary>
        public double ThetaRetarder
        {
            // Updated from (TRET) and (CAL) replies, never directly by SetThetaRetarder.
            get { return _ThetaRetarder; }
            private set
            {
                _ThetaRetarder = value;
                OnPropertyChanged("ThetaRetarder");
            }
        }
        private double _ThetaRetarder;

        /// <summary>
        /// Polarization Leakage
        /// </summary>
        public double PolarizationLeakage
        {
            // Updated from (LEAK) and (CAL) replies.
            get { return _PolarizationLeakage; }
            private set
            {
                _PolarizationLeakage = value;
                OnPropertyChanged("PolarizationLeakage");
            }
        }
        private double _PolarizationLeakage;

        /// <summary>
        /// DC Offset
        /// </summary>
        public double DCOffset
        {
            // Updated from (DCOFF) and (CAL) replies.
            get { return _DCOffset; }
            private set
            {
                _DCOffset = value;
                OnPropertyChanged("DCOffset");
            }
        }
        private double _DCOffset;

        /// <summary>
        /// For current sample stage; Stokes Measurement, IvP Measurement, or None.
        /// </summary>
        public SamplingState SamplingStatus
        {
            get { return _SamplingStatus; }
            private set
            {
                // StartStopSample is computed from the old value before the assignment. IsSampling
                // changes only when one side of the change is None, so Stokes to None raises
                // IsSampling but Stokes to IvP does not. Assigning the current value raises
                // nothing. The sampling timer and the reply handlers both set this property, so
                // notifications may come from a thread-pool thread.
                if (_SamplingStatus != value)
                {
                    bool StartStopSample = (_SamplingStatus == SamplingState.None) || (value == SamplingState.None);

                    _SamplingStatus = value;
                    OnPropertyChanged("SamplingStatus");

                    if (StartStopSample)
                        OnPropertyChanged("IsSampling");
                }
            }
        }
        private SamplingState _SamplingStatus;

        /// <summary>
        /// Shortcut
        /// </summary>
        public bool IsSampling
        {
            get { return SamplingStatus != SamplingState.None; }
        }

        /// <summary>
        /// For current motor SpinUp, On, SpinDown or Off stage.
        /// </summary>
        public MotorState MotorStatus
        {
            get { return _MotorStatus; }
            private set
            {
                // IsMotorOn is announced only for changes into or out of MotorOn. SpinUp to
                // MotorOn raises it, MotorOff to SpinUp does not. The timer callbacks set this
                // property, so these notifications usually arrive on a thread-pool thread.
                if (_MotorStatus != value)
                {
                    bool IsMotorOnOff = (_MotorStatus == MotorState.MotorOn) || (value == MotorState.MotorOn);
                    _MotorStatus = value;
                    OnPropertyChanged("MotorStatus");

                    if (IsMotorOnOff)
                        OnPropertyChanged("IsMotorOn");
                }
            }
        }
        private MotorState _MotorStatus;

        /// <summary>
        /// Quick Check.
        /// </summary>
        public bool IsMotorOn
        {
            // True only in the fully spun-up state; SpinUp and SpinDown both read as false here.
            get { return MotorStatus == MotorState.MotorOn; }
        }

        /// <summary>
        /// Direction of LED Quarter Wave Retarder Motor. Changes upon request
        /// for clockwise or counterclockwise.
        /// </summary>
        public Direction MotorDirection
        {
            // Stored locally by MotorSetSpeed before the direction command is sent, so the value
            // changes even if that write fails.
            get { return _MotorDirection; }
            private set
            {
                _MotorDirection = value;
                OnPropertyChanged("MotorDirection");
            }
        }
        private Direction _MotorDirection;

        /// <summary>
        /// Device Name
        /// </summary>
        public string DeviceName
        {
            get { return _DeviceName; }
            private set
            {
                _DeviceName = value;
                OnPropertyChanged("DeviceName");
            }
        }
        private string _DeviceName;

        public string DeviceSerial
        {
            get { return _DeviceSerial; }
            private set
            {
                _DeviceSerial = value;
                OnPropertyChanged("DeviceSerial");
            }
        }
        private string _DeviceSerial;

        public string DeviceFirmware
        {
            get { return _DeviceFirmware; }
            private set
            {
                _DeviceFirmware = value;
                OnPropertyChanged("DeviceFirmware");
            }
        }
        private string _DeviceFirmware;

        /// <summary>
        /// Reads the worker directly. No PropertyChanged is raised for it here; change notices come
        /// only through whatever the worker raises, which SerialCOM_PropertyChanged forwards.
        /// </summary>
        public bool IsOpen
        {
            get { return SerialCOM.IsOpen; }
        }

        public bool IvPReport
        {
            // Reflects the last (IVPREPORT) reply, not the last value requested by SetIvPReport.
            get { return _IvPReport; }
            private set
            {
                _IvPReport = value;
                OnPropertyChanged("IvPReport");
            }
        }
        private bool _IvPReport;

        public bool HighLowReport
        {
            // Reflects the last (HIGHLOWREPORT) reply.
            get { return _HighLowReport; }
            private set
            {
                _HighLowReport = value;
                OnPropertyChanged("HighLowReport");
            }
        }
        private bool _HighLowReport;

        public double IntensityHigh
        {
            // A fraction of 4096 counts taken from (HILO) replies, so a raw 4096 reads as 1.0.
            get { return _IntensityHigh; }
            private set
            {
                _IntensityHigh = value;
                OnPropertyChanged("IntensityHigh");
            }
        }
        private double _IntensityHigh = 0.0;
        public double IntensityLow
        {
            get { return _IntensityLow; }
            private set
            {
                _IntensityLow = value;
                OnPropertyChanged("IntensityLow");
            }
        }
        private double _IntensityLow = 0.0;
        public float Comparator_H0_pos
        {
            // The four comparator set points are written by (HALLSP) replies and also assigned
            // locally by SetGetHallComparatorSP before its command is sent.
            get { return _Comparator_H0_pos; }
            private set
            {
                _Comparator_H0_pos = value;
                OnPropertyChanged("Comparator_H0_pos");
            }
        }
        private float _Comparator_H0_pos;

        public float Comparator_H0_neg
        {
            get { return _Comparator_H0_neg; }
            private set
            {
                _Comparator_H0_neg = value;
                OnPropertyChanged("Comparator_H0_neg");
            }
        }
        private float _Comparator_H0_neg;

        public float Comparator_H1_pos
        {
            get { return _Comparator_H1_pos; }
            private set
            {
                _Comparator_H1_pos = value;
                OnPropertyChanged("Comparator_H1_pos");
            }
        }
        private float _Comparator_H1_pos;

        public float Comparator_H1_neg
        {
            get { return _Comparator_H1_neg; }
            private set
            {
                _Comparator_H1_neg = value;
                OnPropertyChanged("Comparator_H1_neg");
            }
        }
        private float _Comparator_H1_neg;

        public HallMode HallSensorMode
        {
            // Set from (HALLMOD) replies; SetHallMode does not change it locally.
            get { return _HallSensorMode; }
            private set
            {
                _HallSensorMode = value;
                OnPropertyChanged("HallSensorMode");
            }
        }
        private HallMode _HallSensorMode;

        public string CurrentErrorMessage
        {
            // Holds the text of the most recent (ERR) reply with its local time; a newer error
            // replaces an older one.
            get { return _CurrentErrorMessage; }
            private set
            {
                _CurrentErrorMessage = value;
                OnPropertyChanged("CurrentErrorMessage");
            }
        }
        private string _CurrentErrorMessage;

        /// <summary>
        /// Called from main window when ready to clear error
        /// </summary>
        public void ClearError()
        {
            // ErrorState is set true only by ProcessError and stays true until this runs. Clearing
            // it sends nothing to the device.
            CurrentErrorMessage = "";
            this.ErrorState = false;
        }

        public float DetectorGain
        {
            // Set from (GAIN) replies; SetDetectorGains does not update it.
            get { return _DetectorGain; }
            private set
            {
                _DetectorGain = value;
                OnPropertyChanged("DetectorGain");
            }
        }
        private float _DetectorGain;

        public float DetectorOffset
        {
            // Set from (DETOFF) replies; SetDetectorOffset does not update it.
            get { return _DetectorOffset; }
            private set
            {
                _DetectorOffset = value;
                OnPropertyChanged("DetectorOffset");
            }
        }
        private float _DetectorOffset;

        // Error Log
        public bool ErrorState
        {
            get
            {
                return _ErrorState;
            }
            private set
            {
                // Raises PropertyChanged on every assignment, including when ClearError assigns
                // false to a value that is already false.
                _ErrorState = value;
                OnPropertyChanged("ErrorState");
            }
        }
        private bool _ErrorState = false;

        public WavelengthCalibrationTable WavelengthCalibration
        {
            // Replaced as a whole object by each (CALTABLE) reply that parses or contains NAN; a
            // NAN reply stores an empty table.
            get { return wavelengthCalibration; }
            private set
            {
                wavelengthCalibration = value;
                OnPropertyChanged("WavelengthCalibration");
            }
        }
        private WavelengthCalibrationTable wavelengthCalibration;

        public double[] AdjustmentParameters2F
        {
            // Unlike the device-owned properties above, the six parameter arrays have public
            // setters. The handlers always assign a new three-element array and never edit one in
            // place, so a reader holding an older array keeps the older values.
            get { return _AdjustmentParameters2F; }
            set { _AdjustmentParameters2F = value; OnPropertyChanged("AdjustmentParameters2F"); }
        }
        private double[] _AdjustmentParameters2F;
        public double[] AdjustmentParameters4F
        {
            get { return _AdjustmentParameters4F; }
            set { _AdjustmentParameters4F = value; OnPropertyChanged("AdjustmentParameters4F"); }
        }
        private double[] _AdjustmentParameters4F;
        public double[] NonlinearParameters
        {
            get { return _NonlinearParameters; }
            set { _NonlinearParameters = value; OnPropertyChanged("NonlinearParameters"); }
        }
        private double[] _NonlinearParameters;
        public double[] AmplitudeParameters2F
        {
            get { return _AmplitudeParameters2F; }
            set { _AmplitudeParameters2F = value; OnPropertyChanged("AmplitudeParameters2F"); }
        }
        private double[] _AmplitudeParameters2F;
        public double[] AmplitudeParameters4F
        {
            get { return _AmplitudeParameters4F; }
            set { _AmplitudeParameters4F = value; OnPropertyChanged("AmplitudeParameters4F"); }
        }
        private double[] _AmplitudeParameters4F;
        public double[] AmplitudeParametersDC
        {
            get { return _AmplitudeParametersDC; }
            set { _AmplitudeParametersDC = value; OnPropertyChanged("AmplitudeParametersDC"); }
        }
        private double[] _AmplitudeParametersDC;

        // User Settings intended to be saved to properties file.
        public string COMPort
        {
            // Reads and writes the worker's port name directly; this class stores no copy and
            // persists nothing.
            get { return SerialCOM.PortName; }
            set { SerialCOM.PortName = value; }
        }

        #endregion

        #region Handles Incoming Serial Data

        public Queue<string> InputQueue = new Queue<string>();

        /// <summary>
        /// Each measurement handler enqueues its parsed vector and then raises its event. Nothing
        /// in this class dequeues, so the queues grow until a reader drains them.
        /// </summary>
        public Queue<StokesVector> StokesQueue = new Queue<StokesVector>();

        public Queue<IvPVector> IvPQueue = new Queue<IvPVector>();

        public Queue<HallVector> HallQueue = new Queue<HallVector>();

        public Queue<FrequencyComponentVector> FreqCompQueue = new Queue<FrequencyComponentVector>();

        public Queue<FrequencyComponentVector> FreqCompCorrQueue = new Queue<FrequencyComponentVector>();

        /// <summary>
        /// Each identifier, specified by a prefix <ID> tag, accepts an input line
        /// to process the incoming data.
        /// </summary>
        List<string> ReturnIdentifiers;
        /// <summary>
        /// Written only through ReturnDictionary, so ReturnIdentifiers always lists the same keys.
        /// </summary>
        Dictionary<string, Func<string, bool>> returnDictionary;
        /// <summary>
        /// Maps each identifier to the handler for its line.
        /// </summary>
        private Dictionary<string, Func<string, bool>> ReturnDictionary
        {
            get { return returnDictionary; }
            set
            {
                // Takes a snapshot of the keys as a list; DataReceived walks that list by index
                // and then looks the handler up in the dictionary. Assigning a new dictionary
                // rebuilds the list.
                returnDictionary = value;
                ReturnIdentifiers = returnDictionary.Keys.ToList();

            }
        }

        /// <summary>
        /// Basically, I've made a more complex switch statement. 
        /// </summary>
        private void CreateReturnDictionary()
        {
            // Every tag includes its parentheses, so "(IVP)" is not found inside "(IVPT)" or
            // "(IVPREPORT)", "(HALL)" is not found inside "(HALLSP)" or "(HALLMOD)", and "(CAL)"
            // is not found inside "(CALTABLE)". The constructor calls this before the worker
            // exists, so the table is ready before any line can arrive. A duplicate key in this
            // initializer would throw ArgumentException.
            ReturnDictionary = new Dictionary<string, Func<string, bool>>
            {
                // Message Handling
                {"(IVPREPORT)", ProcessReportIvP },
                {"(HIGHLOWREPORT)", ProcessReportHighLow},
                {"(HILO)", ProcessHighLowIntensity},
                { "(IDN)", ProcessIdentifier},
                { "(STOK)", ProcessStokesVector},
                {"(FREQC)", ProcessFrequencyComponent},
                { "(FREQG)", ProcessFrequencyGainCorrectedComponent},
                { "(CALTABLE)", ProcessCalibrationTable},
                { "(IVPT)", ProcessIvPTotalSampleCount},
                { "(IVP)", ProcessIvPData},
                { "(TOFF)", ProcessThetaOffset},
                { "(TRET)", ProcessThetaRetardance},
                { "(LEAK)", ProcessPolarizationLeakage},
                { "(DCOFF)", ProcessDCOffset},
                { "(HALL)", ProcessHallVector},
                { "(HALLSP)", ProcessHallSetpoints},
                { "(CAL)", ProcessThetaOffsetAndRetardance},
                { "(GAIN)", ProcessGain},
                { "(DETOFF)", ProcessDetectorOffset},
                { "(HALLMOD)", ProcessHallMode},
                { "(ERR)", ProcessError },
                { "(AUTOGAIN)", ProcessAutoGain },
                { "(PA2)", Process2FAdjustment },
                { "(PA4)", Process4FAdjustment },
                { "(GA2)", Process2FAmplitude },
                { "(GA4)", Process4FAmplitude },
                { "(NON)", ProcessNonlinear },
                { "(GAD)", ProcessDCAmplitude },
            };
        }
        /// <summary>
        /// Handle incoming data.
        /// </summary>
        private void DataReceived()
        {
            // Drains every line the worker reports as ready. Each line is tested against each
            // identifier in list order with Contains. The first handler that returns true ends the
            // search. A handler that returns false is logged to the console and the remaining
            // identifiers are still tried. A line with no known tag is dropped without notice.
            // Example: "(STOK)DATA(1,0.1,0.2,0.3)" matches only "(STOK)" and goes to
            // ProcessStokesVector.
            while (SerialCOM.ReadLineAvailable)
            {
                string CurrentLine = "";
                // When the read fails, the line is skipped and the loop asks the worker again
                // whether another line is ready.
                bool Success = SerialCOM.ReadLine(ref CurrentLine);

                if (Success)
                {
                    for (int ii = 0; ii < ReturnIdentifiers.Count; ii++)
                    {
                        if (CurrentLine.Contains(ReturnIdentifiers[ii]))
                        {
                            Success = ReturnDictionary[ReturnIdentifiers[ii]](CurrentLine);

                            if (Success)
                            {
                                break;
                            }
                            else
                            {
                                Console.WriteLine("Error with: " + CurrentLine);
                            }
                        }
                    }
                }
            }
        }
        #region Microcontroller -> GUI

        #region Process LIGHT Report (Low/High)
        /*  LIGHT REPORT

        :CONF:IPR? --------------------- Set/get IvP Report Setting
        (IVPREPORT)DATA(0) or DATA(1)
        */
        public event NewIvPEventHandler NewIvPVectorReceived;

        /// <summary>
        /// Raised for each (IVPT) reply, which marks the start of an IvP measurement and carries
        /// its total sample count.
        /// </summary>
        public event NewIvPTEventHandler NewIvPTVectorReceived;

        private bool ProcessReportIvP(string CurrentLine)
        {
            // Any '1' anywhere in the line counts, so "(IVPREPORT)DATA(1)" gives true and
            // "(IVPREPORT)DATA(0)" gives false. The handler always returns true, so every line
            // with this tag counts as handled.
            bool DataImport = CurrentLine.Contains("1");

            IvPReport = DataImport;

            return true;
        }

        /*
        :CONFigure:HLReport?
        (HIGHLOWREPORT)DATA(0) or DATA(1)
        */
        /// <summary>
        /// Sets the HiLow Report setting.
        /// </summary>
        /// <param name="CurrentLine"></param>
        private bool ProcessReportHighLow(string CurrentLine)
        {
            // Same rule as ProcessReportIvP: a '1' anywhere in the line turns the setting on, and
            // the handler always reports success.
            bool SettingDataImport = CurrentLine.Contains("1");

            HighLowReport = SettingDataImport;

            return true;
        }


        /*
        :CONF:HLR 1 -> Turns on High-Low Intensity Report
        (HILO)DATA(high,low)
        */
        /// <summary>
        /// High and low intensity, scaled by 4096.
        /// </summary>
        /// <param name="CurrentLine"></param>
        private bool ProcessHighLowIntensity(string CurrentLine)
        {
            int low = 0;
            int high = 0;
            // The first field is high and the second is low. Example: "(HILO)DATA(2048,1024)"
            // gives IntensityHigh 0.5 and IntensityLow 0.25. Multiplying by 1.0 makes the division
            // floating point, so 1 count gives about 0.000244 instead of 0.
            bool Success = TryParse(CurrentLine, ref high, ref low);

            if (Success)
            {
                this.IntensityHigh = high * 1.0 / 4096;
                this.IntensityLow = low * 1.0 / 4096;
            }

            return Success;
        }
        #endregion

        #region Process IDN

        private bool ProcessIdentifier(string CurrentLine)
        {
            string serial = string.Empty;
            string firmware = string.Empty;

            // Exactly two comma-separated fields are required, serial first. A comma inside either
            // value changes the count, and then both properties keep their old values.
            bool Success = TryParse(CurrentLine, ref serial, ref firmware);

            if (Success)
            {
                DeviceSerial = serial;
                DeviceFirmware = firmware;
            }

            return Success;
        }
        #endregion

        #region Process STOKES Vector

        public event NewStokesEventHandler NewStokesVectorReceived;

        private bool ProcessStokesVector(string CurrentLine)
        {
            StokesVector External = new StokesVector();

            // The vector is queued and counted before the event fires. When it is the last
            // requested sample, SamplingStatus is already None by the time subscribers run.
            bool Success = TryParse(CurrentLine, ref External);

            if (Success)
            {
                // Appends to current list
                StokesQueue.Enqueue(External);
                ResetSamplingTimerTimeout(SamplingState.Stokes);

                if (NewStokesVectorReceived != null)
                    NewStokesVectorReceived.Invoke();
            }

            return Success;
        }

        /*
        :MEAS:FREC --> Measure Frequency component
        */
        public event NewFrequencyComponentEventHandler NewFrequencyComponentReceived;
        #endregion

        #region Process Frequency Component
        private bool ProcessFrequencyComponent(string CurrentLine)
        {
            FrequencyComponentVector External = new FrequencyComponentVector();

            // Five fields in the order given by FrequencyComponentVector.Order. The sample counts
            // only while SamplingStatus is FrequencyComponent.
            bool Success = TryParse(CurrentLine, ref External);

            if (Success)
            {
                // Appends to current list
                FreqCompQueue.Enqueue(External);

                ResetSamplingTimerTimeout(SamplingState.FrequencyComponent);

                if (NewFrequencyComponentReceived != null)
                {
                    NewFrequencyComponentReceived.Invoke();
                }
            }

            return Success;
        }

        /*
        :MEAS:FREG --> Measure gain corrected Frequency component
        */
        #endregion

        #region Process Frequency (Gain Corrected) Component
        public event NewFrequencyComponentEventHandler NewFrequencyGainCorrectedComponentReceived;

        private bool ProcessFrequencyGainCorrectedComponent(string CurrentLine)
        {
            FrequencyComponentVector External = new FrequencyComponentVector();

            // Same parsing as ProcessFrequencyComponent. It fills a separate queue, counts toward
            // FrequencyGainCorrectedComponent sampling, and raises its own event.
            bool Success = TryParse(CurrentLine, ref External);

            if (Success)
            {
                // Appends to current list
                FreqCompCorrQueue.Enqueue(External);

                ResetSamplingTimerTimeout(SamplingState.FrequencyGainCorrectedComponent);

                if (NewFrequencyGainCorrectedComponentReceived != null)
                {
                    NewFrequencyGainCorrectedComponentReceived.Invoke();
                }
            }

            return Success;
        }

        #endregion

        #region Process Calibration Table

        /*
        (CALTABLE)NAN
        Received Invalid
        or:
        (CALTABLE)DATA(Lambda,Angle,Retardance,Leakage,DCOffset,Lambda,Angle,...)
        Received retardance table
        */
        private bool ProcessCalibrationTable(string CurrentLine)
        {
            WavelengthCalibrationTable External = new WavelengthCalibrationTable();

            // Example: "(CALTABLE)NAN" leaves the single field "NAN", and 1 is not a multiple of
            // 5, so parsing fails. The NAN branch then stores the still empty table and reports
            // success. A reply with 10 numeric fields yields two entries. If a later entry fails,
            // the earlier ones were already added to External, but Success is false and
            // WavelengthCalibration keeps its previous table.
            bool Success = TryParse(CurrentLine, ref External);

            if (Success)
            {
                WavelengthCalibration = External;
            }
            else
            {
                if (CurrentLine.Contains("NAN"))
                {
                    WavelengthCalibration = External;
                    Success = true;
                }
            }

            return Success;
        }

        #endregion

        #region Process IvP Total Sample Count

        /*        
        (IVPT)DATA(Size)
        */
        private bool ProcessIvPTotalSampleCount(string CurrentLine)
        {
            int TotalSampleCount = 0;
            // For IvP measurements, these count lines are what ResetSamplingTimerTimeout counts,
            // not the (IVP) data lines. GetIvP(5) therefore ends after five (IVPT) replies.
            bool Success = TryParse(CurrentLine, ref TotalSampleCount);

            if (Success)
            {
                // Append to IvP report count
                // Measurement Begins Here.
                IvPTotalSamples = TotalSampleCount;
                ResetSamplingTimerTimeout(SamplingState.IvP);

                if (NewIvPTVectorReceived != null)
                    NewIvPTVectorReceived.Invoke();
            }

            return Success;
        }

        #endregion

        #region Process IvP Data

        private bool ProcessIvPData(string CurrentLine)
        {
            IvPVector External = new IvPVector();
            // IvP data lines are only queued and announced. They neither count as samples nor push
            // back the sampling timeout.
            bool Success = TryParse(CurrentLine, ref External);

            if (Success)
            {
                // Appends to current list
                IvPQueue.Enqueue(External);

                if (NewIvPVectorReceived != null)
                    NewIvPVectorReceived.Invoke();
            }

            return Success;
        }
        #endregion

        #region Process Theta Offset [Obsolete?]
        /*
        (TOFF)DATA(deg)
        */
        private bool ProcessThetaOffset(string CurrentLine)
        {
            double ReceivedAngle = 0.0;

            // The whole text after "DATA(" must be one number: "(TOFF)DATA(1.5)" stores 1.5, while
            // "(TOFF)DATA(1.5,2)" fails and leaves ThetaOffset unchanged.
            bool Success = TryParse(CurrentLine, ref ReceivedAngle);

            if (Success)
                ThetaOffset = ReceivedAngle;

            return Success;
        }
        #endregion

        #region Process Theta Retardance
        /*
        (TRET)DATA(deg)
        */
        private bool ProcessThetaRetardance(string CurrentLine)
        {
            double ReceivedRetardance = 0.0;

            // Single-value reply; a failed parse leaves ThetaRetarder as it was.
            bool Success = TryParse(CurrentLine, ref ReceivedRetardance);

            if (Success)
            {
                ThetaRetarder = ReceivedRetardance;
            }

            return Success;
        }
        #endregion

        #region Process Polarization Leakage
        /*
        (LEAK)DATA(leak)
        */
        private bool ProcessPolarizationLeakage(string CurrentLine)
        {
            double ReceivedLeakage = 0.0;

            // Single-value reply; a failed parse leaves PolarizationLeakage as it was.
            bool Success = TryParse(CurrentLine, ref ReceivedLeakage);

            if (Success)
            {
                PolarizationLeakage = ReceivedLeakage;
            }

            return Success;
        }
        #endregion

        #region Process DC Offset
        /*
        (DCOFF)DATA(offset)
        */
        private bool ProcessDCOffset(string CurrentLine)
        {
            double ReceivedOffset = 0.0;

            // Single-value reply; a failed parse leaves DCOffset as it was.
            bool Success = TryParse(CurrentLine, ref ReceivedOffset);

            if (Success)
            {
                DCOffset = ReceivedOffset;
            }

            return Success;
        }
        #endregion


        /*
            (CAL)DATA(theta,retardance,leakage,offset) -> Initialization
        */
        private bool ProcessThetaOffsetAndRetardance(string CurrentLine)
        {
            double ReceivedTheta = 0.0;
            double ReceivedRetardance = 0.0;
            double ReceivedLeakage = 0.0;
            double ReceivedOffset = 0.0;
            // Fields arrive in the order theta, retardance, leakage, offset. The four-double
            // overload may fill some locals before a later field fails, but the properties are
            // assigned only when all four parse, so they change together or not at all.
            bool Success = TryParse(CurrentLine, ref ReceivedTheta, ref ReceivedRetardance, ref ReceivedLeakage, ref ReceivedOffset);

            if (Success)
            {
                ThetaOffset = ReceivedTheta;
                ThetaRetarder = ReceivedRetardance;
                PolarizationLeakage = ReceivedLeakage;
                DCOffset = ReceivedOffset;
            }

            return Success;
        }

        /// <summary>
        /// Raised after each parsed (HALL) vector is queued, whether or not a Hall measurement is
        /// being counted.
        /// </summary>
        public event NewHallEventHandler NewHallVectorReceived;

        /// <summary>
        /// Unlike the other data events, this one passes the sender and the parsed mode.
        /// </summary>
        public event NewHallModeEventHandler NewHallModeReceived;

        /// <summary>
        /// Raised for each (AUTOGAIN) reply, including one with no result text.
        /// </summary>
        public event AutoGainCompleteEventHandler AutoGainCompleteReceived;

        #region Process Hall Vector

        private bool ProcessHallVector(string CurrentLine)
        {
            HallVector External = new HallVector();
            // Six fields are required: two floats, then four ints.
            bool Success = TryParse(CurrentLine, ref External);

            if (Success)
            {
                // Enqueue the result
                HallQueue.Enqueue(External);

                // Task may start if isSampling==False.
                ResetSamplingTimerTimeout(SamplingState.Hall);

                // Always invoke the data received from the polsnap. The GUI loop should handle when the data should be captured.
                if (NewHallVectorReceived != null)
                {
                    NewHallVectorReceived.Invoke();
                }
            }

            return Success;
        }
        #endregion

        #region Process Hall Comparator Set point

        private bool ProcessHallSetpoints(string CurrentLine)
        {
            float _H1_neg = 0.0f;
            float _H0_neg = 0.0f;
            float _H1_pos = 0.0f;
            float _H0_pos = 0.0f;

            // The order H1_neg, H0_neg, H1_pos, H0_pos matches the order in which
            // SetHallComparatorSP writes them. All four properties change only when all four
            // values parse.
            bool Success = TryParse(CurrentLine, ref _H1_neg, ref _H0_neg, ref _H1_pos, ref _H0_pos);

            if (Success)
            {
                Comparator_H1_neg = _H1_neg;
                Comparator_H0_neg = _H0_neg;
                Comparator_H1_pos = _H1_pos;
                Comparator_H0_pos = _H0_pos;
            }

            return Success;
        }
        #endregion

        #region Processes Detector Gain Input
        private bool ProcessGain(string CurrentLine)
        {
            float _gain = 0.0f;

            // One float; a failed parse leaves DetectorGain unchanged.
            bool Success = TryParse(CurrentLine, ref _gain);

            if (Success)
            {
                DetectorGain = _gain;
            }

            return Success;
        }


        #endregion
        #region Processes Detector Offset Input

        private bool ProcessDetectorOffset(string CurrentLine)
        {
            float _offset = 0.0f;

            // One float; a failed parse leaves DetectorOffset unchanged.
            bool Success = TryParse(CurrentLine, ref _offset);

            if (Success)
            {
                DetectorOffset = _offset;
            }

            return Success;
        }
        #endregion

        #region Process Hall Mode

        private bool ProcessHallMode(string CurrentLine)
        {
            HallMode mode = HallMode.Unassigned;

            // On failure, the local mode becomes Unassigned, but neither HallSensorMode nor the
            // event is touched.
            bool Success = TryParse(CurrentLine, ref mode);

            if (Success)
            {
                HallSensorMode = mode;

                if (NewHallModeReceived != null)
                    NewHallModeReceived(this, new HallModeArgs(mode));
            }

            return Success;
        }
        #endregion

        #region Process Autogain
        private bool ProcessAutoGain(string CurrentLine)
        {
            //// Captures String
            string temp = CurrentLine.Substring(CurrentLine.IndexOf("DATA(") + 5).Replace(")", string.Empty);

            // The result text is not parsed. Success only means some text followed "DATA(".
            bool Success = false;

            if (temp.Length > 0)
            {
                Success = true;
            }

            // With no subscriber, a modal message box shows the raw result. MessageBox.Show blocks
            // the calling thread, so DataReceived does not read further lines until the box is
            // dismissed.
            if (AutoGainCompleteReceived != null)
            {
                AutoGainCompleteReceived.Invoke(); // Passes to ViewModel!
            }
            else
            {
                MessageBox.Show(String.Format("Autogain Routine Result: {0}", temp));
            }

            return Success;
        }
        #endregion

        #region Process Error

        private bool ProcessError(string CurrentLine)
        {
            // Success is never set to true, so DataReceived writes "Error with:" to the console
            // for each error line and keeps trying the remaining identifiers.
            bool Success = false;

            // Every ')' in the remainder is removed, so an error message containing parentheses
            // loses its closing ones.
            string temp = CurrentLine.Substring(CurrentLine.IndexOf("DATA(") + 5).Replace(")", string.Empty);

            // The ErrorLogCSV object is used only here, to carry the time and text into the
            // formatted message.
            ErrorLogCSV EL = new ErrorLogCSV()
            {
                Time = DateTime.Now.ToLocalTime(),
                Error = temp
            };

            // Record Current Error
            CurrentErrorMessage = String.Format("Error({0}): {1}", EL.Time, EL.Error);

            // Forces device to hang in error state until manually cleared!
            ErrorState = true;

            return Success;
        }
        #endregion

        #region Process 2f, 4f, Remaining Arguments
        private bool Process2FAdjustment(string CurrentLine)
        {
            double A1 = 0;
            double A2 = 0;
            double A3 = 0;
            // A failed parse resets the parameters to zeros instead of keeping the previous
            // values, so a malformed reply still raises PropertyChanged.
            bool Success = TryParse(CurrentLine, ref A1, ref A2, ref A3);

            if (Success)
            {
                AdjustmentParameters2F = new double[] { A1, A2, A3 };
            }
            else
            {
                AdjustmentParameters2F = new double[] { 0, 0, 0 };
            }

            return Success;
        }

        private bool Process4FAdjustment(string CurrentLine)
        {
            double A1 = 0;
            double A2 = 0;
            double A3 = 0;
            // Same handling as the 2F adjustment: three values, or zeros when parsing fails.
            bool Success = TryParse(CurrentLine, ref A1, ref A2, ref A3);

            if (Success)
            {
                AdjustmentParameters4F = new double[] { A1, A2, A3 };
            }
            else
            {
                AdjustmentParameters4F = new double[] { 0, 0, 0 };
            }

            return Success;
        }


        private bool ProcessNonlinear(string CurrentLine)
        {
            double A1 = 0;
            double A2 = 0;
            double A3 = 0;
            // Three values, or zeros when parsing fails.
            bool Success = TryParse(CurrentLine, ref A1, ref A2, ref A3);

            if (Success)
            {
                NonlinearParameters = new double[] { A1, A2, A3 };
            }
            else
            {
                NonlinearParameters = new double[] { 0, 0, 0 };
            }

            return Success;
        }

        private bool Process2FAmplitude(string CurrentLine)
        {
            double A1 = 0;
            double A2 = 0;
            double A3 = 0;
            // Unlike the adjustment sets, a failed amplitude parse falls back to {1, 0, 0}, so the
            // first coefficient defaults to one.
            bool Success = TryParse(CurrentLine, ref A1, ref A2, ref A3);
            if (Success)
            {
                AmplitudeParameters2F = new double[] { A1, A2, A3 };
            }
            else
            {
                AmplitudeParameters2F = new double[] { 1, 0, 0 };
            }

            return Success;
        }
        private bool Process4FAmplitude(string CurrentLine)
        {
            double A1 = 0;
            double A2 = 0;
            double A3 = 0;
            // Same fallback as the 2F amplitude: {1, 0, 0} when parsing fails.
            bool Success = TryParse(CurrentLine, ref A1, ref A2, ref A3);

            if (Success)
            {
                AmplitudeParameters4F = new double[] { A1, A2, A3 };
            }
            else
            {
                AmplitudeParameters4F = new double[] { 1, 0, 0 };
            }

            return Success;
        }
        private bool ProcessDCAmplitude(string CurrentLine)
        {
            double A1 = 0;
            double A2 = 0;
            double A3 = 0;
            // The DC amplitude falls back to zeros, not to {1, 0, 0} like the 2F and 4F
            // amplitudes.
            bool Success = TryParse(CurrentLine, ref A1, ref A2, ref A3);

            if (Success)
            {
                AmplitudeParametersDC = new double[] { A1, A2, A3 };
            }
            else
            {
                AmplitudeParametersDC = new double[] { 0, 0, 0 };
            }

            return Success;
        }
        #endregion

        #endregion

        /// <summary>
        /// Converts a string to an IvP vector, <I,P>.
        /// </summary>
        /// <param name="Readline"></param>
        /// <param name="Output"></param>
        /// <returns></returns>
        private static bool TryParse(string Readline, ref IvPVector Output)
        {
            bool parsed = false;

            // Every overload uses this step. IndexOf + 5 skips the five characters of "DATA(", and
            // Replace deletes every ')' in the remainder. Example: "(IVP)DATA(12,0.5)" becomes
            // "12,0.5".
            string data = Readline.Substring(Readline.IndexOf("DATA(") + 5).Replace(")", string.Empty);

            // Streams to List const.
            string[] args = data.Split(',');

            // Exactly two fields are required. Order says which field index holds I (an int) and
            // which holds P (a float). Because of &&, fields after the first failure are not
            // parsed at all.
            if (args.Length == 2)
            {
                parsed = int.TryParse(args[IvPVector.Order[0]], out Output.I);
                parsed = parsed && float.TryParse(args[IvPVector.Order[1]], out Output.P);
            }

            return parsed;
        }

        /// <summary>
        /// Converts a string to a Stokes vector, <S,q,u,v>. Parses the string
        /// based on normalized Stokes format
        /// </summary>
        /// <param name="Readline"></param>
        /// <param name="Output"></param>
        /// <returns></returns>
        private static bool TryParse(string Readline, ref StokesVector Output)
        {
            bool parsed = false;

            string data = Readline.Substring(Readline.IndexOf("DATA(") + 5).Replace(")", string.Empty);

            // Streams to List const.
            string[] args = data.Split(',');

            if (args.Length == 4)
            {
                // double.TryParse without a culture argument uses the current culture, so the
                // decimal separator the device sends must match the machine's settings.
                parsed = double.TryParse(args[StokesVector.Order[0]], out Output.I);
                parsed = parsed && double.TryParse(args[StokesVector.Order[1]], out Output.Q);
                parsed = parsed && double.TryParse(args[StokesVector.Order[2]], out Output.U);
                parsed = parsed && double.TryParse(args[StokesVector.Order[3]], out Output.V);
            }

            return parsed;
        }

        /// <summary>
        /// Converts a string to a Frequency component vector. There are 5 terms total within the vector (DC, and sine and cosine of 2F and 4F)
        /// </summary>
        /// <param name="Readline"></param>
        /// <param name="Output"></param>
        /// <returns></returns>
        private static bool TryParse(string Readline, ref FrequencyComponentVector Output)
        {
            bool parsed = false;

            string data = Readline.Substring(Readline.IndexOf("DATA(") + 5).Replace(")", string.Empty);

            // Streams to List const.
            string[] args = data.Split(',');

            // Exactly five fields are required; any other count returns false before anything is
            // parsed.
            if (args.Length == 5)
            {
                parsed = double.TryParse(args[FrequencyComponentVector.Order[0]], out Output.DC);
                parsed = parsed && double.TryParse(args[FrequencyComponentVector.Order[1]], out Output.Sin2F);
                parsed = parsed && double.TryParse(args[FrequencyComponentVector.Order[2]], out Output.Cos2F);
                parsed = parsed && double.TryParse(args[FrequencyComponentVector.Order[3]], out Output.Sin4F);
                parsed = parsed && double.TryParse(args[FrequencyComponentVector.Order[4]], out Output.Cos4F);
            }

            return parsed;
        }

        /// <summary>
        /// Converts a string to Retardance Lookup Table.
        /// </summary>
        /// <param name="Readline"></param>
        /// <param name="Output"></param>
        /// <returns></returns>
        private static bool TryParse(string Readline, ref WavelengthCalibrationTable Output)
        {
            bool parsed = false;

            string data = Readline.Substring(Readline.IndexOf("DATA(") + 5).Replace(")", string.Empty);

            // Streams to List const.
            string[] args = data.Split(',');

            // Each entry is five consecutive fields: wavelength, angle, retardance, leakage, DC
            // offset. Example: 15 fields make 3 entries, and entry 2 starts at index 10. Parsing
            // stops at the first bad entry, and the entries before it stay in Output.
            int EntryLength = 5;
            if (args.Length % EntryLength == 0)
            {
                int TotalEntries = args.Length / EntryLength;

                for (int ii = 0; ii < TotalEntries; ii++)
                {
                    WavelengthCalibration External = new WavelengthCalibration();

                    parsed = double.TryParse(args[ii * EntryLength], out External.Wavelength);
                    parsed = parsed && double.TryParse(args[ii * EntryLength + 1], out External.Angle);
                    parsed = parsed && double.TryParse(args[ii * EntryLength + 2], out External.Retardance);
                    parsed = parsed && double.TryParse(args[ii * EntryLength + 3], out External.PolarizationLeakage);
                    parsed = parsed && double.TryParse(args[ii * EntryLength + 4], out External.DCOffset);

                    if (parsed)
                    {
                        Output.Add(External);
                    }
                    else
                    {
                        break;
                    }
                }
            }

            return parsed;
        }

        private bool TryParse(string Readline, ref int p0, ref int p1, ref int p2, ref int p3)
        {
            bool parsed = false;

            string data = Readline.Substring(Readline.IndexOf("DATA(") + 5).Replace(")", string.Empty);

            // Streams to List const.
            string[] args = data.Split(',');
            // Four plain ints in field order. Unlike the typed vectors, there is no Order table
            // here.
            if (args.Length == 4)
            {
                parsed = int.TryParse(args[0], out p0);
                parsed = parsed && int.TryParse(args[1], out p1);
                parsed = parsed && int.TryParse(args[2], out p2);
                parsed = parsed && int.TryParse(args[3], out p3);
            }

            return parsed;
        }

        /// <summary>
        /// Converts a string to a Hall Sensor vector using the format described by the given file
        /// </summary>
        /// <param name="Readline"></param>
        /// <param name="Output"></param>
        /// <returns></returns>
        private static bool TryParse(string Readline, ref HallVector Output)
        {
            bool parsed = false;

            string data = Readline.Substring(Readline.IndexOf("DATA(") + 5).Replace(")", string.Empty);

            // Streams to List const.
            string[] args = data.Split(',');

            // Fields are H0 and H1 as floats, then H0_neg, H0_pos, H1_neg and H1_pos as ints. This
            // order differs from the set point order used by ProcessHallSetpoints.
            if (args.Length == 6)
            {
                parsed = float.TryParse(args[0], out Output.H0);
                parsed = parsed && float.TryParse(args[1], out Output.H1);
                parsed = parsed && int.TryParse(args[2], out Output.H0_neg);
                parsed = parsed && int.TryParse(args[3], out Output.H0_pos);
                parsed = parsed && int.TryParse(args[4], out Output.H1_neg);
                parsed = parsed && int.TryParse(args[5], out Output.H1_pos);
            }

            return parsed;
        }

        private bool TryParse(string Readline, ref int p0, ref int p1)
        {
            bool parsed = false;

            string data = Readline.Substring(Readline.IndexOf("DATA(") + 5).Replace(")", string.Empty);

            // Streams to List const.
            string[] args = data.Split(',');
            // Exactly two ints; ProcessHighLowIntensity passes high first, so field 0 is the high
            // reading.
            if (args.Length == 2)
            {
                parsed = int.TryParse(args[0], out p0);
                parsed = parsed && int.TryParse(args[1], out p1);
            }



            return parsed;
        }

        private bool TryParse(string Readline, ref float p0, ref float p1, ref float p2, ref float p3)
        {
            bool parsed = false;

            string data = Readline.Substring(Readline.IndexOf("DATA(") + 5).Replace(")", string.Empty);

            // Streams to List const.
            string[] args = data.Split(',');
            if (args.Length == 4)
            {
                parsed = float.TryParse(args[0], out p0);
                parsed = parsed && float.TryParse(args[1], out p1);
                parsed = parsed && float.TryParse(args[2], out p2);
                parsed = parsed && float.TryParse(args[3], out p3);
            }



            return parsed;
        }

        private static bool TryParse(string Readline, ref double Output)
        {
            bool parsed = false;

            string data = Readline.Substring(Readline.IndexOf("DATA(") + 5).Replace(")", string.Empty);

            // There is no split here, so a reply holding a comma fails instead of taking its first
            // number.
            parsed = double.TryParse(data, out Output);

            return parsed;
        }
        private bool TryParse(string Readline, ref float Output)
        {
            bool parsed = false;

            string data = Readline.Substring(Readline.IndexOf("DATA(") + 5).Replace(")", string.Empty);

            // Same as the double version, but parsed as float for the detector gain and offset
            // replies.
            parsed = float.TryParse(data, out Output);

            return parsed;
        }
        private bool TryParse(string Readline, ref int Output)
        {
            bool parsed = false;

            string data = Readline.Substring(Readline.IndexOf("DATA(") + 5).Replace(")", string.Empty);

            // Same single-field rule, parsed as a 32-bit int; a value beyond that range fails.
            parsed = Int32.TryParse(data, out Output);

            return parsed;
        }

        /// <summary>
        /// Device Serial and Firmware.
        /// </summary>
        /// <param name="Readline"></param>
        /// <param name="deviceSerial"></param>
        /// <param name="deviceFirmware"></param>
        /// <returns></returns>
        private bool TryParse(string Readline, ref string deviceSerial, ref string deviceFirmware)
        {
            bool parsed = false;

            string data = Readline.Substring(Readline.IndexOf("DATA(") + 5).Replace(")", string.Empty);

            string[] args = data.Split(',');
            // The two fields are copied as they are, with no trimming, so spaces after the comma
            // stay in the firmware string.
            if (args.Length == 2)
            {
                deviceSerial = args[0];
                deviceFirmware = args[1];

                parsed = true;
            }

            return parsed;
        }

        /// <summary>
        /// Useful for Angle and Retardance.
        /// </summary>
        /// <param name="Readline"></param>
        /// <param name="p0"></param>
        /// <param name="p1"></param>
        /// <param name="p2"></param>
        /// <returns></returns>
        private bool TryParse(string Readline, ref double p0, ref double p1, ref double p2)
        {
            bool parsed = false;

            string data = Readline.Substring(Readline.IndexOf("DATA(") + 5).Replace(")", string.Empty);

            string[] args = data.Split(',');

            double ParsedValue = 0;

            if (args.Length == 3)
            {
                // Each value is first parsed into ParsedValue and copied only on success, so a
                // failed field leaves its ref argument unchanged. Fields before the failure are
                // still overwritten.
                parsed = double.TryParse(args[0], out ParsedValue);
                if (parsed)
                    p0 = ParsedValue;
                parsed = parsed && double.TryParse(args[1], out ParsedValue);
                if (parsed)
                    p1 = ParsedValue;
                parsed = parsed && double.TryParse(args[2], out ParsedValue);
                if (parsed)
                    p2 = ParsedValue;
            }
            return parsed;
        }

        /// <summary>
        /// Useful for Angle and Retardance.
        /// </summary>
        /// <param name="Readline"></param>
        /// <param name="p0"></param>
        /// <param name="p1"></param>
        /// <param name="p2"></param>
        /// <param name="p3"></param>
        /// <returns></returns>
        private bool TryParse(string Readline, ref double p0, ref double p1, ref double p2, ref double p3)
        {
            bool parsed = false;

            string data = Readline.Substring(Readline.IndexOf("DATA(") + 5).Replace(")", string.Empty);

            string[] args = data.Split(',');

            double ParsedValue = 0;

            if (args.Length == 4)
            {

                // Same copy-on-success rule as the three-value overload, for four fields.
                parsed = double.TryParse(args[0], out ParsedValue);
                if (parsed)
                    p0 = ParsedValue;
                parsed = parsed && double.TryParse(args[1], out ParsedValue);
                if (parsed)
                    p1 = ParsedValue;
                parsed = parsed && double.TryParse(args[2], out ParsedValue);
                if (parsed)
                    p2 = ParsedValue;
                parsed = parsed && double.TryParse(args[3], out ParsedValue);
                if (parsed)
                    p3 = ParsedValue;

            }
            return parsed;
        }


        /// <summary>
        /// Useful for Angle and Retardance.
        /// </summary>
        /// <param name="Readline"></param>
        /// <param name="p0"></param>
        /// <param name="p1"></param>
        /// <param name="p2"></param>
        /// <param name="p3"></param>
        /// <param name="p4"></param>
        /// <returns></returns>
        private bool TryParse(string Readline, ref double p0, ref double p1, ref double p2, ref double p3, ref double p4)
        {
            bool parsed = false;

            string data = Readline.Substring(Readline.IndexOf("DATA(") + 5).Replace(")", string.Empty);

            string[] args = data.Split(',');

            double ParsedValue = 0;

            if (args.Length == 5)
            {
                // Same copy-on-success rule, for exactly five fields.
                parsed = double.TryParse(args[0], out ParsedValue);
                if (parsed)
                    p0 = ParsedValue;
                parsed = parsed && double.TryParse(args[1], out ParsedValue);
                if (parsed)
                    p1 = ParsedValue;
                parsed = parsed && double.TryParse(args[2], out ParsedValue);
                if (parsed)
                    p2 = ParsedValue;
                parsed = parsed && double.TryParse(args[3], out ParsedValue);
                if (parsed)
                    p3 = ParsedValue;
                parsed = parsed && double.TryParse(args[4], out ParsedValue);
                if (parsed)
                    p4 = ParsedValue;
            }
            return parsed;
        }

        private bool TryParse(string Readline, ref HallMode mode)
        {
            bool parsed = true;

            string data = Readline.Substring(Readline.IndexOf("DATA(") + 5).Replace(")", string.Empty);

            // Exact, case-sensitive comparison: "H0+" maps to H0_pos, and "h0+" or " H0+" fall
            // through to Unassigned with false.
            if (data == "H0+")
            {
                mode = HallMode.H0_pos;
            }
            else if (data == "H0-")
            {
                mode = HallMode.H0_neg;
            }
            else if (data == "H1+")
            {
                mode = HallMode.H1_pos;
            }
            else if (data == "H1-")
            {
                mode = HallMode.H1_neg;
            }
            else
            {
                mode = HallMode.Unassigned;
                parsed = false;
            }

            return parsed;
        }

        /// <summary>
        /// Automatically Parses just the DATA.
        /// </summary>
        /// <param name="Readline"></param>
        /// <param name="Output"></param>
        /// <returns></returns>
        private bool TryParse(string Readline, ref string Output)
        {
            // Always succeeds, even when the text after "DATA(" is empty.
            bool parsed = true;

            string data = Readline.Substring(Readline.IndexOf("DATA(") + 5).Replace(")", string.Empty);
            Output = data;

            return parsed;
        }
        #endregion

        #region Public Methods

        #region Serial Connection

        /// <summary>
        /// Created in the constructor, which throws before reaching the end if no port exists.
        /// Every method below relies on it being set.
        /// </summary>
        private SerialBackgroundWorker SerialCOM;

        /// <summary>
        /// Gets a list of available COM ports as an array of strings.
        /// </summary>
        /// <returns></returns>
        public static string[] getCOMlist()
        {
            // Lists port names currently known to the operating system. The constructor uses this
            // to check the configured name.
            return SerialPort.GetPortNames();
        }

        public bool Open()
        {
            // SerialDataReceived is static, so it is shared by every worker. Removing before
            // adding keeps repeated Open calls from running DataReceived twice per line.
            SerialBackgroundWorker.SerialDataReceived -= DataReceived;
            SerialBackgroundWorker.SerialDataReceived += DataReceived;

            bool Success = SerialCOM.Open();

            // The setup commands run only when the port opened. A failure in them makes Open
            // return false even though the port stays open.
            Success = Success && SendInitialSetupCommands();

            return Success;
        }

        /// <summary>
        /// Returns true if the close was successful.
        /// </summary>
        /// <returns></returns>
        public bool Close()
        {
            // Detaching first stops DataReceived from running while the port closes. The return
            // value then comes from the worker's IsOpen.
            SerialBackgroundWorker.SerialDataReceived -= DataReceived;

            SerialCOM.Close();

            if (SerialCOM.IsOpen)
            {
                // Port is still open.
                return false;
            }
            else
            {
                // Closing was nominal.
                return true;
            }
        }
        #endregion

        #region Get Device Name
        /// <summary>
        /// Requests the device identification (serial and firmware).
        /// </summary>
        /// <returns></returns>
        public bool GetIDN()
        {
            // The device answers with an (IDN) line, which ProcessIdentifier turns into
            // DeviceSerial and DeviceFirmware.
            return SendSCPICommand("*IDN?");
        }
        #endregion

        #region Motor
        /// <summary>
        /// Holds the single callback to run once spin-up finishes. MotorShutDown clears it, and it
        /// is cleared again after it runs.
        /// </summary>
        private VoidFunction MotorStartupFunction;

        /// <summary>
        /// Motor Turns On Here. After it is fully started, the proceeding operation will start.
        /// </summary>
        /// <param name="StartSamplingCallback"></param>
        private void MotorStartUp(VoidFunction StartSamplingCallback)
        {
            // The one-shot timer gives the motor three seconds before MotorOn is set. If a spin-up
            // is already running, the first stored callback is kept, and a new one is taken only
            // when none is pending. Example: SetMotorOn() followed by GetStokes(100) during
            // spin-up attaches GetStokes as the callback, because SetMotorOn stored null.
            if (!MotorStartUpTimer.Enabled)
            {
                MotorStatus = MotorState.SpinUp;
                MotorStartupFunction = StartSamplingCallback;
                MotorStartUpTimer.AutoReset = false;
                MotorStartUpTimer.Interval = MotorStartupTime.TotalMilliseconds;
                // Removing before adding keeps repeated spin-ups from attaching the handler twice.
                MotorStartUpTimer.Elapsed -= MotorStartupTimer_Elapsed;
                MotorStartUpTimer.Elapsed += MotorStartupTimer_Elapsed;
                MotorStartUpTimer.Enabled = true;
            }
            else
            {
                // motor is already starting.
                if (MotorStartupFunction == null)
                {
                    MotorStartupFunction = StartSamplingCallback;
                }
            }
        }

        // Call back function when motor is turned on.
        private void MotorStartupTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // MotorOn is set before the callback runs, so a Get method called back sees IsMotorOn
            // and sends its measurement instead of starting another spin-up. All of this runs on a
            // thread-pool thread.
            MotorStartUpTimer.Elapsed -= MotorStartupTimer_Elapsed;
            MotorStatus = MotorState.MotorOn;

            if (MotorStartupFunction != null)
            {
                MotorStartupFunction();
                MotorStartupFunction = null;
            }
        }

        /// <summary>
        /// Stop Signal Sent, and delay processed.
        /// </summary>
        private void MotorShutDown()
        {
            // Not guarded against an already-running shutdown. Calling it again simply restarts
            // the 0.5 s delay. A spin-up still running is stopped with its deferred measurement.
            MotorStartUpTimer.Enabled = false;
            MotorStartupFunction = null;
            MotorStatus = MotorState.SpinDown;

            // One-shot delay of MotorShutdownTime. The handler is removed before it is added, so
            // restarting the shutdown attaches it only once.
            MotorShutdownTimer.AutoReset = false;
            MotorShutdownTimer.Interval = MotorShutdownTime.TotalMilliseconds;
            MotorShutdownTimer.Elapsed -= MotorShutdownTimer_Elapsed;
            MotorShutdownTimer.Elapsed += MotorShutdownTimer_Elapsed;
            MotorShutdownTimer.Enabled = true;
        }

        /// <summary>
        /// Called to confirm the motor is off.
        /// </summary>
        private void MotorShutdownTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // The handler detaches itself, and MotorShutDown attaches it again for the next
            // shutdown.
            MotorShutdownTimer.Elapsed -= MotorShutdownTimer_Elapsed;
            MotorStatus = MotorState.MotorOff;
        }

        /// <summary>
        /// States of the motor, including its start up and shut down delays.
        /// </summary>
        public enum MotorState
        {
            /// <summary>
            /// Only MotorOn counts as on for IsMotorOn. SpinUp and SpinDown are the timed
            /// transitions in between.
            /// </summary>
            MotorOff = 0,
            SpinUp = 1,
            MotorOn = 2,
            SpinDown = 3
        }
        #endregion

        #region Sampling
        public void StartSamplingCount(int NumberOfSamples, SamplingState NewSamplingState)
        {
            // Optional for waveplate setting.

            // Important: Required to turn on motor first.
            CurrentSampleTarget = NumberOfSamples;
            // A target of 0 or less is never reached by the counter, so sampling then ends only
            // through the timeout or StopSamples. Example: GetStokes(0) stays in Stokes until
            // lines stop for two seconds.
            CurrentSampleCount = 0;
            SamplingTimeoutTimer.AutoReset = false;
            SamplingTimeoutTimer.Interval = SamplingTimeout.TotalMilliseconds;
            SamplingTimeoutTimer.Elapsed -= SamplingTimeoutTimer_Elapsed;
            SamplingTimeoutTimer.Elapsed += SamplingTimeoutTimer_Elapsed;
            // The status is set after the timer is configured. The timer is stopped and started
            // last, so the countdown begins from zero even if an earlier run is still pending.
            SamplingStatus = NewSamplingState;
            // Be sure to reset!
            SamplingTimeoutTimer.Stop();
            SamplingTimeoutTimer.Start(); // Forces fresh time check
        }

        /// <summary>
        /// Resets the sampling timeout; only stops when max samples is set!
        /// </summary>
        void ResetSamplingTimerTimeout(SamplingState RecordedSampleType)
        {
            // Only Applies if Type Matches!
            if (RecordedSampleType == SamplingStatus)
            {
                // Lines of another type are ignored. Example: with a target of 3, the third Stokes
                // line sets None. On a running System.Timers.Timer, assigning Interval restarts
                // the countdown, so each sample grants another two seconds. The timer is not
                // stopped when the target is reached; when it fires later, it assigns None again,
                // which raises nothing.
                CurrentSampleCount++;
                if (CurrentSampleTarget > 0 && CurrentSampleCount >= CurrentSampleTarget)
                {
                    SamplingStatus = SamplingState.None;
                }
                else
                {
                    if (SamplingTimeoutTimer.Enabled)
                    {
                        SamplingTimeoutTimer.Interval = SamplingTimeout.TotalMilliseconds;
                    }
                }
            }

        }

        void SamplingTimeoutTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // The handler detaches itself so that it runs once per started measurement.
            // StartSamplingCount attaches it again. It runs on a thread-pool thread.
            SamplingTimeoutTimer.Elapsed -= SamplingTimeoutTimer_Elapsed;
            SamplingStatus = SamplingState.None;
            // stop sampling!
        }

        /// <summary>
        /// For current sample stage; Stokes Measurement, IvP Measurement, or None.
        /// </summary>
        public enum SamplingState
        {
            /// <summary>
            /// Each non-None value matches the type that one reply handler passes to
            /// ResetSamplingTimerTimeout. IvP is counted by (IVPT) lines.
            /// </summary>
            None = 0,
            Stokes = 1,
            IvP = 2,
            Hall = 3,
            FrequencyComponent = 4,
            FrequencyGainCorrectedComponent = 5
        }
        #endregion

        #region Get States

        public bool GetStokes(int SampleSize)
        {
            bool GetStokesSuccess = false;

            // Optional for waveplate setting.

            // Important: Required to turn on motor first.
            if (!IsSampling)
            {
                // With the motor on, the measure command is sent and counting starts. Otherwise a
                // closure capturing SampleSize calls GetStokes again after spin-up. In that case
                // the return value is only the result of the motor-on write.
                if (IsMotorOn)
                {
                    GetStokesSuccess = SendSCPICommand(String.Format(":MEAS:STOK {0}", SampleSize));

                    StartSamplingCount(SampleSize, SamplingState.Stokes);
                }
                else
                {
                    GetStokesSuccess = SetMotorOn(() => { GetStokes(SampleSize); });
                }
            }

            return GetStokesSuccess;
        }

        public bool GetFrequencyComponent(int SampleSize)
        {
            bool GetFreqCompSuccess = false;

            // Optional for waveplate setting.

            // Important: Required to turn on motor first.
            if (!IsSampling)
            {
                // Same motor-first pattern as GetStokes, with ":MEAS:FREC" and counting in
                // FrequencyComponent.
                if (IsMotorOn)
                {
                    GetFreqCompSuccess = SendSCPICommand(String.Format(":MEAS:FREC {0}", SampleSize));

                    StartSamplingCount(SampleSize, SamplingState.FrequencyComponent);
                }
                else
                {
                    GetFreqCompSuccess = SetMotorOn(() => { GetFrequencyComponent(SampleSize); });
                }
            }

            return GetFreqCompSuccess;
        }

        public bool GetFrequencyGainCorrectedComponent(int SampleSize)
        {
            bool GetFreqCompCorrectedSuccess = false;

            // Optional for waveplate setting.

            // Important: Required to turn on motor first.
            if (!IsSampling)
            {
                // Same motor-first pattern, with ":MEAS:FREG" and counting in
                // FrequencyGainCorrectedComponent.
                if (IsMotorOn)
                {
                    GetFreqCompCorrectedSuccess = SendSCPICommand(String.Format(":MEAS:FREG {0}", SampleSize));

                    StartSamplingCount(SampleSize, SamplingState.FrequencyGainCorrectedComponent);
                }
                else
                {
                    GetFreqCompCorrectedSuccess = SetMotorOn(() => { GetFrequencyGainCorrectedComponent(SampleSize); });
                }
            }

            return GetFreqCompCorrectedSuccess;
        }

        public bool GetIvP(int Rotations)
        {
            bool GetIvPSuccess = false;
            // Consider I, Q U and V here.

            // Important: Required to turn on motor first.
            if (!IsSampling)
            {
                // The rotation count is sent with ":MEAS:LIGH" and also used as the sample target,
                // which is met by (IVPT) replies, not by (IVP) data lines.
                if (IsMotorOn)
                {
                    GetIvPSuccess = SendSCPICommand(String.Format(":MEAS:LIGH {0}", Rotations));

                    StartSamplingCount(Rotations, SamplingState.IvP);
                }
                else
                {
                    GetIvPSuccess = SetMotorOn(() => { GetIvP(Rotations); });
                }
            }


            return GetIvPSuccess;
        }
        public bool GetHallData(int HallDataSampleSize)
        {
            bool GetHallSuccess = false;

            // Important: Required to turn on motor first.
            if (!IsSampling)
            {
                // Same motor-first pattern, with ":MEAS:HALL" and counting in Hall, which
                // ProcessHallVector feeds.
                if (IsMotorOn)
                {
                    GetHallSuccess = SendSCPICommand(String.Format(":MEAS:HALL {0}", HallDataSampleSize));

                    StartSamplingCount(HallDataSampleSize, SamplingState.Hall);
                }
                else
                {
                    GetHallSuccess = SetMotorOn(() => { GetHallData(HallDataSampleSize); });
                }
            }

            return GetHallSuccess;
        }
        #endregion

        #region Stop States
        public bool StopSamples()
        {
            bool Success = false;

            // The local status is cleared even if the write fails. The sampling timer keeps
            // running, and when it fires it assigns None again without raising anything.
            Success = SendSCPICommand("STOP");

            SamplingStatus = SamplingState.None;

            return Success;
        }
        #endregion

        #region Run Calibration
        public bool RunDetectorGainAuto(int SetPoint)
        {
            // The command only starts the routine. Completion arrives later as an (AUTOGAIN) line.
            bool Success = SendSCPICommand(String.Format(":CONF:DET:AUTO {0}", SetPoint));

            return Success;
        }
        #endregion

        #region Interact With Calibration
        /// <summary>
        /// Carries the table from SetWavelengthCalibrationTable to the paused-worker callback,
        /// which clears it before sending.
        /// </summary>
        private WavelengthCalibrationTable TemporaryCalibrationTable;

        public bool GetCalibrationData(string InputVal)
        {

            double val = 0;
            // Text that is not a number, such as "abc", returns false and sends nothing.
            if (double.TryParse(InputVal, out val))
            {
                return GetCalibrationData(val);
            }

            return false;
        }

        /// <summary>
        /// Requests calibration parameters for the specified wavelength.
        /// </summary>
        /// <param name="Wavelength"></param>
        /// <returns></returns>
        public bool GetCalibrationData(double Wavelength)
        {
            // String.Format writes the number in the current culture, so the decimal separator
            // follows the machine's settings.
            bool Success = SendSCPICommand(String.Format(":CONF:WAVC? {0}", Wavelength)); // For Calibration

            return Success;
        }

        /// <summary>
        /// Instructs the PolSNAP to use a stored calibration parameter set closest to this wavelength.
        /// </summary>
        /// <param name="Wavelength"></param>
        /// <returns></returns>
        public bool SetWavelength(double Wavelength)
        {
            return SendSCPICommand(String.Format(":CONF:WAVE {0}", Wavelength)); // For Calibration
        }


        /// <summary>
        /// Gets the calibration values at various wavelengths as held by the controller.
        /// </summary>
        /// <returns></returns>
        public bool GetWavelengthCalibration()
        {
            // The device answers with a (CALTABLE) line, which replaces WavelengthCalibration.
            bool Success = SendSCPICommand(":CONF:WAVT"); // Tells instrument to expect the wavelength table update.

            return Success;
        }

        public bool SetThetaOffset(double val)
        {
            return SendSCPICommand(String.Format(":CONF:ANGL {0}", val));
        }
        public bool GetThetaOffset()
        {
            return SendSCPICommand(":CONF:ANGL?");
        }
        public bool SetGetThetaOffset(double val)
        {
            // Set, wait 10 ms, then query. Because of &&, the query is skipped when the set write
            // fails. The answer arrives later through DataReceived, so the result only reports
            // whether the writes went out.
            bool Success = SetThetaOffset(val);
            Thread.Sleep(10);
            Success = Success && GetThetaOffset();

            return Success;
        }

        public bool SetAdjustmentNonlinear(double Parameter0, double Parameter1, double Parameter2)
        {
            // F9 fixes nine decimals, so 0.5 is sent as "0.500000000"; the same format is used by
            // every three-parameter setter below.
            return SendSCPICommand(String.Format(":CONF:DET:NON {0:F9},{1:F9},{2:F9}", Parameter0, Parameter1, Parameter2));
        }

        public bool GetAdjustmentNonlinear()
        {
            return SendSCPICommand(":CONF:DET:NON?");
        }

        public bool SetAdjustment2F(double Parameter0, double Parameter1, double Parameter2)
        {
            // Three coefficients with nine decimals; the device's answer to the matching query
            // arrives as a (PA2) line.
            return SendSCPICommand(String.Format(":CONF:DET:F2:ADJ {0:F9},{1:F9},{2:F9}", Parameter0, Parameter1, Parameter2));
        }

        public bool GetAdjustment2F()
        {
            return SendSCPICommand(":CONF:DET:F2:ADJ?");
        }
        public bool SetAdjustment4F(double Parameter0, double Parameter1, double Parameter2)
        {
            // Three coefficients with nine decimals; the query reply arrives as (PA4).
            return SendSCPICommand(String.Format(":CONF:DET:F4:ADJ {0:F9},{1:F9},{2:F9}", Parameter0, Parameter1, Parameter2));
        }

        public bool GetAdjustment4F()
        {
            return SendSCPICommand(":CONF:DET:F4:ADJ?");
        }
        public bool SetGainAdjustment2F(double Parameter0, double Parameter1, double Parameter2)
        {
            // Three coefficients with nine decimals; the query reply arrives as (GA2).
            return SendSCPICommand(String.Format(":CONF:DET:F2:AMP {0:F9},{1:F9},{2:F9}", Parameter0, Parameter1, Parameter2));
        }

        public bool GetGainAdjustment2F()
        {
            return SendSCPICommand(":CONF:DET:F2:AMP?");
        }

        public bool SetGainAdjustment4F(double Parameter0, double Parameter1, double Parameter2)
        {
            // Three coefficients with nine decimals; the query reply arrives as (GA4).
            return SendSCPICommand(String.Format(":CONF:DET:F4:AMP {0:F9},{1:F9},{2:F9}", Parameter0, Parameter1, Parameter2));
        }

        public bool GetGainAdjustment4F()
        {
            return SendSCPICommand(":CONF:DET:F4:AMP?");
        }

        public bool SetGainAdjustmentDC(double Parameter0, double Parameter1, double Parameter2)
        {
            // Three coefficients with nine decimals; the query reply arrives as (GAD).
            return SendSCPICommand(String.Format(":CONF:DET:DC:AMP {0:F9},{1:F9},{2:F9}", Parameter0, Parameter1, Parameter2));
        }

        public bool GetGainAdjustmentDC()
        {
            return SendSCPICommand(":CONF:DET:DC:AMP?");
        }

        public bool SetThetaRetarder(double val)
        {
            return SendSCPICommand(String.Format(":CONF:RET {0}", val));
        }
        public bool GetThetaRetarder()
        {
            return SendSCPICommand(":CONF:RET?");
        }
        public bool SetGetThetaRetarder(double val)
        {
            // Send Command
            bool Success = SetThetaRetarder(val);
            Thread.Sleep(10);
            Success = Success && GetThetaRetarder();

            return Success;
        }

        public bool SetPolarizationLeakage(double val)
        {
            return SendSCPICommand(String.Format(":CONF:LEAK {0}", val));
        }
        public bool GetPolarizationLeakage()
        {
            return SendSCPICommand(":CONF:LEAK?");
        }
        public bool SetGetPolarizationLeakage(double val)
        {
            // Same set, wait, then query sequence; the reply feeds PolarizationLeakage.
            bool Success = SetPolarizationLeakage(val);
            Thread.Sleep(10);
            Success = Success && GetPolarizationLeakage();

            return Success;
        }

        public bool SetDCOffset(double val)
        {
            return SendSCPICommand(String.Format(":CONF:DCO {0}", val));
        }
        public bool GetDCOffset()
        {
            return SendSCPICommand(":CONF:DCO?");
        }
        public bool SetGetDCOffset(double val)
        {
            // Same set, wait, then query sequence; the reply feeds DCOffset.
            bool Success = SetDCOffset(val);
            Thread.Sleep(10);
            Success = Success && GetDCOffset();

            return Success;
        }

        /// <summary>
        /// Hi/Low report is not often used and results in hardware failures on some units. Use with caution.
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        public bool SetHiLowReport(bool val)
        {
            if (val)
            {
                // The digit 1 or 0 follows the command. The device's reply, if any, is read by
                // ProcessReportHighLow and ProcessHighLowIntensity.
                return SendSCPICommand(":CONF:HLR 1");
            }
            else
            {
                return SendSCPICommand(":CONF:HLR 0");
            }
        }
        /// <summary>
        /// Hi/Low report is not often used and results in hardware failures on some units. Use with caution.
        /// </summary>
        /// <returns></returns>
        public bool GetHiLowReport()
        {
            return SendSCPICommand(":CONFigure:HLReport?");
        }
        public bool SetGetHiLowReport(bool val)
        {
            // Unlike the theta and leakage pairs, there is no pause between the set and the query.
            bool Success = SetHiLowReport(val);
            Success = Success && GetHiLowReport();

            return Success;
        }

        public bool SetIvPReport(bool val)
        {
            if (val)
            {
                // The device reports the setting back as an (IVPREPORT) line, which sets
                // IvPReport.
                return SendSCPICommand(":CONF:IPR 1");
            }
            else
            {
                return SendSCPICommand(":CONF:IPR 0");
            }
        }
        public bool GetIvPReport()
        {
            return SendSCPICommand(":CONF:IPR?");
        }
        public bool SetGetIvPReport(bool val)
        {
            // Set then query with no pause; the query is skipped if the set write fails.
            bool Success = SetIvPReport(val);
            Success = Success && GetIvPReport();

            return Success;
        }

        public bool SetDetectorOffset(double val)
        {
            return SendSCPICommand(String.Format(":CONF:DET:OFFS {0}", val));
        }

        public bool GetDetectorOffset()
        {
            return SendSCPICommand(":CONF:DET:OFFS?");
        }

        public bool SetGetDetectorOffset(double val)
        {
            // Set then query with no pause; SendInitialSetupCommands calls this with 100.0 right
            // after the port opens.
            bool Success = SetDetectorOffset(val);
            Success = Success && GetDetectorOffset();

            return Success;
        }

        public bool SetDetectorGains(float gain)
        {
            // The float is formatted in the current culture; the device reports the gain back as a
            // (GAIN) line.
            return SendSCPICommand(String.Format(":CONF:DET:GAIN {0}", gain));
        }

        public bool GetDetectorGains()
        {
            return SendSCPICommand(":CONF:DET:GAIN?");
        }
        public bool SetGetDetectorGain(float Gain)
        {
            bool Success = SetDetectorGains(Gain);
            Success = Success && GetDetectorGains();

            return Success;
        }

        public bool SetHallMode(HallMode NewMode)
        {
            // Known modes return the result of the send.
            switch (NewMode)
            {
                case HallMode.H0_pos:
                    return SetHallMode(0);
                case HallMode.H1_pos:
                    return SetHallMode(1);
                case HallMode.H0_neg:
                    return SetHallMode(2);
                case HallMode.H1_neg:
                    return SetHallMode(3);
                case HallMode.Unassigned:
                default:
                    return false;
            }
        }
        public bool SetHallMode(int mod)
        {
            // See spec document "Set Hall Mode"

            return SendSCPICommand(String.Format(":CONF:HALL:MOD {0}", mod));
        }
        /// <summary>
        /// The reply comes back as a (HALLMOD) line such as "H0+", which ProcessHallMode turns back
        /// into a mode.
        /// </summary>
        public bool GetHallMode()
        {
            return SendSCPICommand(":CONF:HALL:MOD?");
        }
        public bool SetGetHallMode(HallMode NewMode)
        {
            bool Success = SetHallMode(NewMode);
            Success = Success && GetHallMode();

            return Success;
        }

        public bool SetGetHallComparatorSP(double Comparator_H1_neg, double Comparator_H0_neg, double Comparator_H1_pos, double Comparator_H0_pos)
        {
            // The values are narrowed to float and stored locally, with PropertyChanged, before
            // anything is sent. They stay even if the send is refused during sampling, in which
            // case the query is skipped and false is returned.
            this.Comparator_H1_neg = (float)Comparator_H1_neg;
            this.Comparator_H0_neg = (float)Comparator_H0_neg;
            this.Comparator_H1_pos = (float)Comparator_H1_pos;
            this.Comparator_H0_pos = (float)Comparator_H0_pos;

            bool Success = SetHallComparatorSP();

            Success = Success && GetHallComparatorSP();

            return Success;
        }

        private bool SetHallComparatorSP()
        {
            bool Success = false;

            // Refused while sampling. The four local values are sent in the order H1_neg, H0_neg,
            // H1_pos, H0_pos.
            if (!IsSampling)
            {
                Success = SendSCPICommand(String.Format(":CONF:HALL:SP {0},{1},{2},{3}", this.Comparator_H1_neg, this.Comparator_H0_neg, this.Comparator_H1_pos, this.Comparator_H0_pos));
            }

            return Success;
        }

        public bool GetHallComparatorSP()
        {
            return SendSCPICommand(":CONF:HALL:SP?");
        }

        /// <summary>
        /// Sends a wavelength calibration table to the polsnap.
        /// </summary>
        /// <param name="InputTable"></param>
        /// <returns></returns>
        public bool SetWavelengthCalibrationTable(WavelengthCalibrationTable InputTable)
        {
            // True only means the pause was requested, before any table data is written. The
            // outcome of the handshake is not reported to the caller. A second call before the
            // pause is handled replaces the stored table, and removing before adding keeps a
            // single callback attached.
            if (SerialCOM.IsOpen)
            {
                // Assign a callback function, pauses the background thread which includes transmit, 
                // and executes request via polsnap. No background thread transmit within this area!
                TemporaryCalibrationTable = InputTable;
                // Disconnect is done within callback
                SerialCOM.Paused -= SerialCOM_Paused_SendCalibration;
                SerialCOM.Paused += SerialCOM_Paused_SendCalibration;
                SerialCOM.IsPaused = true;

                return true;
            }
            else
            {
                return false;
            }
        }

        // Callback that sends the table once the background worker is paused
        private void SerialCOM_Paused_SendCalibration(object sender)
        {
            // The callback detaches itself and takes the table out of the shared field before the
            // handshake, so a later request starts fresh.
            SerialCOM.Paused -= SerialCOM_Paused_SendCalibration;
            WavelengthCalibrationTable send = TemporaryCalibrationTable;
            TemporaryCalibrationTable = null;

            // This is a fixed handshake: command, count, then one line per entry. Each step reads
            // exactly the number of device reply lines shown here. A missing reply blocks in
            // ReadLine until the port's read timeout.
            try
            {
                SerialCOM.WriteLine(":CONF:WAVC");  // For Calibration
                Thread.Sleep(20);
                string result = SerialCOM.SerialConnection.ReadLine();
                SerialCOM.WriteLine(send.Count.ToString());
                Thread.Sleep(20);
                result = SerialCOM.SerialConnection.ReadLine();
                Thread.Sleep(20);
                result = SerialCOM.SerialConnection.ReadLine();

                for (int ii = 0; ii < send.Count; ii++)
                {
                    // Wavelength has one decimal and the other four values have six, in the
                    // current culture. Example: wavelength 632.8 and angle 1.5 start the line with
                    // "632.8,1.500000".
                    string val = send[ii].Wavelength.ToString("F1") + ","
                            + send[ii].Angle.ToString("F6") + ","
                            + send[ii].Retardance.ToString("F6") + ","
                            + send[ii].PolarizationLeakage.ToString("F6") + ","
                            + send[ii].DCOffset.ToString("F6") + "\n";
                    SerialCOM.WriteLine(val);
                    Thread.Sleep(20);
                    result = SerialCOM.SerialConnection.ReadLine();
                }

                Thread.Sleep(20);
                result = SerialCOM.SerialConnection.ReadLine();
            }
            catch (Exception ex)
            {
                // A missing reply times out here; the error is shown and the worker resumes.
                MessageBox.Show(String.Format("Exception: {0}; {1}", ex.Message, ex.Source), "Error!");
            }

            // The worker resumes after the handshake, whether or not it completed.
            SerialCOM.IsPaused = false;
            // The table is read back once the reader runs again, so WavelengthCalibration and
            // every window show what the device now holds.
            GetWavelengthCalibration();
        }

        #endregion
        #endregion

        #region Predefined Event Handler Stuff
        public event DataConnectionCOMPortLostEventHandler COMPortLost;

        /// <summary>
        /// When the serial port has been disconneted from the USB port
        /// </summary>
        /// <param name="source"></param>
        /// <param name="args"></param>
        private void SerialCOM_PortLost(object source, EventArgs args)
        {
            // Reraises the worker's lost-port notice with this connection as the sender.
            // SendSCPICommand raises the same event when a write is attempted on a closed port.
            if (COMPortLost != null)
                COMPortLost(this, EventArgs.Empty);
        }

        public delegate void DataConnectionCOMPortLostEventHandler(object source, EventArgs args);

        public delegate void NewStokesEventHandler();

        public delegate void NewFrequencyComponentEventHandler();

        public delegate void NewIvPEventHandler();

        public delegate void NewIvPTEventHandler();

        public delegate void NewHallEventHandler();

        /// <summary>
        /// Used for the deferred measurement that runs once the motor spin-up finishes.
        /// </summary>
        public delegate void VoidFunction();

        public event SerialBackgroundWorker.ClosedEventHandler Closed
        {
            // Handlers are stored on the worker's own event and are not kept here, so they stay
            // attached to SerialCOM.
            add
            {
                SerialCOM.Closed += value;
            }
            remove
            {
                SerialCOM.Closed -= value;
            }
        }
        #endregion

        #region Handles Basic Property Changes
        public event PropertyChangedEventHandler PropertyChanged;

        private void SerialCOM_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Reraises each worker property change with this object as the sender, so bindings on
            // the connection also see the worker's property names.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(e.PropertyName));
        }

        /// <summary>
        /// Raised synchronously on the calling thread, which for reply handlers and timer callbacks
        /// is not the UI thread.
        /// </summary>
        void OnPropertyChanged(string propName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }


        /// <summary>
        /// For Debug and other useful information.
        /// </summary>
        public string Command
        {
            // The last command string is recorded before the open check, so it shows attempts on a
            // closed port too.
            get { return _command; }
            set { _command = value; }
        }
        private string _command;

        private bool SendSCPICommand(string command)
        {
            // Every command goes through here. A write exception is shown in a modal box and
            // returns false. A closed port raises COMPortLost on each attempt, so a burst of calls
            // on a closed port raises it once per call.
            this.Command = command;

            if (SerialCOM.IsOpen)
            {
                try
                {
                    bool Success = SerialCOM.WriteLine(command);

                    return Success;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(String.Format("Exception: {0}; {1}", ex.Message, ex.Source), "Error!");

                    return false;
                }
            }
            else
            {
                if (COMPortLost != null)
                    COMPortLost(this, EventArgs.Empty);

                return false;
            }
        }

        public class StringArgs : EventArgs
        {
            private string line;

            public string Line
            {
                get { return line; }
                set { line = value; }
            }

            public StringArgs(string ln)
            {
                line = ln;
            }
        }


        /// <summary>
        /// Carries the parsed mode to NewHallModeReceived subscribers.
        /// </summary>
        public class HallModeArgs : EventArgs
        {
            public HallMode mode
            {
                get { return _mode; }
                set { _mode = value; }
            }
            HallMode _mode = HallMode.Unassigned;

            public HallModeArgs(HallMode val)
            {
                _mode = val;
            }
        }
        public delegate void NewHallModeEventHandler(object sender, HallModeArgs e);

        public delegate void AutoGainCompleteEventHandler();

        public delegate void GetConfigDataEventHandler();

        /// <summary>
        /// Upon calling Close, this releases the variable in unmanaged code.
        /// </summary>
        public void Dispose()
        {
            // Close detaches the static data handler before the worker is disposed; a port that
            // never opened or dropped is detached here.
            if (SerialCOM.IsOpen)
            {
                // Closes the port if it is still open
                Close();
            }
            SerialBackgroundWorker.SerialDataReceived -= DataReceived;
            SamplingTimeoutTimer.Dispose();
            MotorStartUpTimer.Dispose();
            MotorShutdownTimer.Dispose();

            SerialCOM.Dispose();
        }
        #endregion

        #region Timeout Timer

        public PolSNAPDataConnection(string PortName, int BaudRate, string NewLine)
        {
            // The reply table is built first, so it is ready before the worker exists. The data
            // handler itself is attached only in Open.
            CreateReturnDictionary();

            // Get a list of serial port names. 
            string[] ports = getCOMlist();

            // No ports at all throws instead of building a worker, so the object never exists
            // without SerialCOM.
            if (ports.Length < 1)
            {
                throw new Exception("No valid COM ports available.");
            }

            bool UseFallback = true;

            // Checks to see if COM port is available.
            for (int ii = 0; ii < ports.Length; ii++)
            {
                // String == is an ordinal, case-sensitive comparison, so a configured "com3" does
                // not match a listed "COM3" and leads to the fallback.
                if (ports[ii] == PortName)
                {
                    UseFallback = false;
                }
            }


            if (UseFallback == false)
            {
                SerialCOM = new SerialBackgroundWorker(PortName, BaudRate, NewLine);
            }
            else if (ports.Length > 0)
            {
                // The fallback is the first listed name. The message box blocks until dismissed
                // before the worker is built.
                MessageBox.Show(String.Format("Configured COM port is invalid. Using fallback: {0}", ports[0]));
                SerialCOM = new SerialBackgroundWorker(ports[0], BaudRate, NewLine);
            }

            SerialCOM.PropertyChanged += SerialCOM_PropertyChanged;
            SerialCOM.COMPortLost += SerialCOM_PortLost;
        }


        /// <summary>
        /// Field initializers run before the constructor body, so all three timers exist before any
        /// method can use them.
        /// </summary>
        private TimeSpan SamplingTimeout = TimeSpan.FromSeconds(2);
        private System.Timers.Timer SamplingTimeoutTimer = new System.Timers.Timer();
        /// <summary>
        /// Reset by StartSamplingCount and advanced by ResetSamplingTimerTimeout. A target of 0 or
        /// less disables ending by count.
        /// </summary>
        int CurrentSampleTarget = 0;
        int CurrentSampleCount = 0;

        /// <summary>
        /// The spin-up and spin-down delays are fixed here; the motor status changes only when
        /// these times elapse.
        /// </summary>
        private TimeSpan MotorStartupTime = TimeSpan.FromSeconds(3);
        private TimeSpan MotorShutdownTime = TimeSpan.FromSeconds(0.5);
        private System.Timers.Timer MotorStartUpTimer = new System.Timers.Timer();
        private System.Timers.Timer MotorShutdownTimer = new System.Timers.Timer();

        #endregion

        #region Initial Handshake and Misc
        /// <summary>
        /// Sends a number of commands right after serial number is opened. Returns true if all commands were sent sucessfully.
        /// </summary>
        /// <returns></returns>
        private bool SendInitialSetupCommands()
        {
            // Start with detector power to minimize saturation or reduce gain.
            bool Success = SetGetDetectorOffset(100.0);

            // Each 10 ms pause spaces the writes, and && skips the remaining commands after the
            // first failed send. Replies are not awaited here; they update the properties later
            // through DataReceived.
            Thread.Sleep(10);

            Success = Success && SetHiLowReport(true);

            Thread.Sleep(10);

            Success = Success && SetHallMode(HallMode.H0_pos);

            Thread.Sleep(10);
            Success = Success && GetThetaOffset();

            Thread.Sleep(10);
            Success = Success && GetThetaRetarder();

            return Success;
        }
        #endregion
    }
}
