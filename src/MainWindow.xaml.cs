/*
 * Opens a serial connection to the instrument on the saved port, builds the view models, binds
 * them to the window and its groups, and subscribes to the connection's data and state events.
 * Measured data arrive in three queues, and each handler moves its queue into a chart. Stokes
 * vectors are first turned into the saved lab frame, and IvP data are taken only while IvPRunOn is
 * set. The run buttons follow the connection's IsOpen and IsSampling, and the end of a run started
 * here can switch the motor off. Closing stops sampling, saves the settings and disposes the
 * connection.
 */
using Microsoft.Win32;
using StokesUI.DataConnection;
using StokesUI.Interface;
using StokesUI.viewModels;
using System;
using System.ComponentModel;
using System.Windows;

namespace StokesUI
{
    /// <summary>
    /// The program's start: creates the data connection, the view models and the windows, and
    /// feeds measured data to the charts.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Serial speed of the instrument.
        /// </summary>
        private const int BaudRate = 115200;
        /// <summary>
        /// The calibration-table upload ends its rows with "\n", and a "\n" split also finds every
        /// line of a device that ends them with "\r\n".
        /// </summary>
        private const string NewLine = "\n";

        /// <summary>
        /// The single connection shared by every handler and handed to each window opened from the
        /// menu.
        /// </summary>
        PolSNAPDataConnection SerialCOM;
        StokesViewModel StokesView;
        IvPViewModel IvPView;
        HallViewModel HallView;
        /// <summary>
        /// Wraps the three chart view models; its ChartIndex picks the chart that Start, export and
        /// copy act on (1 IvP, 2 Hall, any other value Stokes).
        /// </summary>
        InterfaceViewModel InterfaceView;
        SerialCOMViewModel SerialCOMView;

        dlgSelectSerialPort SerialPortDialog;
        ConfigWindow ConfigurationWindow;
        CalibrationWindow CalibrationRoutineWindow;

        /// <summary>
        /// True from an IvP Start until Pause, Stop, another Start or opening the calibration
        /// window; only then does this window take the IvP queue, which the calibration routines
        /// read themselves during their auto-gain.
        /// </summary>
        bool IvPRunOn = false;
        /// <summary>
        /// True from Start until that run ends, so AutoStopMotor leaves the calibration routines'
        /// runs alone.
        /// </summary>
        bool RunOn = false;

        public MainWindow()
        {
            InitializeComponent();

            // If the connection cannot be built, the error is shown, shutdown is requested and
            // return skips the rest of the constructor, so every view model stays null.
            try
            {
                SerialCOM = new PolSNAPDataConnection(Properties.Settings.Default.DefaultCOMPort, BaudRate, NewLine);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error");
                Application.Current.Shutdown();
                return;
            }

            StokesView = new StokesViewModel();
            IvPView = new IvPViewModel();
            HallView = new HallViewModel();
            InterfaceView = new InterfaceViewModel(StokesView, IvPView, HallView);
            SerialCOMView = new SerialCOMViewModel(SerialCOM);

            // Starts on the Stokes chart and copies the saved HighSetPoint (2000 unless changed)
            // into the IvP view.
            InterfaceView.ChartIndex = 0;
            IvPView.HSP = Properties.Settings.Default.HighSetPoint;

            // The window binds to InterfaceView, while these three groups bind to their own view
            // models instead.
            DataContext = InterfaceView;
            StokesGroup.DataContext = StokesView;
            IvPGroup.DataContext = IvPView;
            DeviceGroup.DataContext = SerialCOMView;

            // Handlers are attached before Open and the first device queries, so events from those
            // calls find them in place.
            SerialCOM.NewStokesVectorReceived += SerialCOM_NewStokesVectorReceived;
            SerialCOM.NewIvPVectorReceived += SerialCOM_NewIvPVectorReceived;
            SerialCOM.NewHallVectorReceived += SerialCOM_NewHallVectorReceived;
            SerialCOM.PropertyChanged += SerialCOM_PropertyChanged;
            SerialCOM.COMPortLost += SerialCOM_COMPortLost;

            SerialCOM.Open();
            // Queries the instrument's identity and stored wavelength calibration right after
            // opening.
            SerialCOM.GetIDN();
            SerialCOM.GetWavelengthCalibration();
            // Sets the buttons once from the current state; after this only IsOpen and IsSampling
            // changes refresh them.
            UpdateRunButtons();
        }

        #region Measured data
        /// <summary>
        /// Drains the whole queue on each event, so several vectors queued before one event are all
        /// charted in order.
        /// </summary>
        private void SerialCOM_NewStokesVectorReceived()
        {
            while (SerialCOM.StokesQueue.Count > 0)
            {
                StokesVector Vector = SerialCOM.StokesQueue.Dequeue();
                // The lab frame saved in the configuration window. The reference angle is in
                // degrees of orientation, so Q and U turn by twice that.
                Vector.InvertAngle(Properties.Settings.Default.ReferenceDirection);
                Vector.InvertV(Properties.Settings.Default.ReferenceCPLSign);
                // With ReferenceAngle 22.5 the turn is 2 × 22.5 × π / 180 = π/4. The mirroring
                // steps come first, so the turn acts on the already mirrored vector; these steps
                // do not commute.
                Vector.Rotate(2 * Properties.Settings.Default.ReferenceAngle * Math.PI / 180);
                StokesView.AddStokesVectortoChart(Vector);
            }
        }

        private void SerialCOM_NewIvPVectorReceived()
        {
            // While false, the queue is neither read nor redrawn here.
            if (IvPRunOn)
            {
                while (SerialCOM.IvPQueue.Count > 0)
                {
                    IvPView.AddIvPVectortoChart(SerialCOM.IvPQueue.Dequeue());
                }
                // Redraws once per batch instead of once per vector.
                IvPView.UpdatePlot();
            }
        }

        private void SerialCOM_NewHallVectorReceived()
        {
            while (SerialCOM.HallQueue.Count > 0)
            {
                HallView.AddHallVectortoChart(SerialCOM.HallQueue.Dequeue());
            }
            // Hall data are charted whenever they arrive, with no run flag.
            HallView.UpdatePlot();
        }

        private void SerialCOM_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsOpen" || e.PropertyName == "IsSampling")
            {
                UpdateRunButtons();
            }
            // Acts only when sampling stops for a run begun by Start_Click; RunOn is cleared
            // first, so one run stops the motor at most once.
            if (e.PropertyName == "IsSampling" && !SerialCOM.IsSampling && RunOn)
            {
                RunOn = false;
                if (InterfaceView.AutoStopMotor)
                {
                    SerialCOM.SetMotorOff();
                }
            }
        }

        private void UpdateRunButtons()
        {
            // Start needs an open, idle port; Pause and Stop are both enabled exactly while
            // sampling.
            InterfaceView.ButtonStartEnable = SerialCOM.IsOpen && !SerialCOM.IsSampling;
            InterfaceView.ButtonPauseEnable = SerialCOM.IsSampling;
            InterfaceView.ButtonStopEnable = SerialCOM.IsSampling;
        }

        /// <summary>
        /// Raised on every send while the port is closed, so it goes to the status bar.
        /// </summary>
        private void SerialCOM_COMPortLost(object source, EventArgs args)
        {
            // BeginInvoke queues the status-bar update on the window's dispatcher thread and
            // returns without waiting.
            Dispatcher.BeginInvoke(new Action(() => StatusText.Text = "Serial port not connected (" + DateTime.Now.ToLongTimeString() + ")"));
        }
        #endregion

        #region Run
        private void Start_Click(object sender, RoutedEventArgs e)
        {
            // RunOn is set before the request, so the IsSampling change that ends this run is
            // recognised as ours.
            RunOn = true;
            IvPRunOn = InterfaceView.ChartIndex == 1;
            if (InterfaceView.ChartIndex == 1)
            {
                SerialCOM.GetIvP(InterfaceView.IvPRotations);
            }
            else if (InterfaceView.ChartIndex == 2)
            {
                SerialCOM.GetHallData(InterfaceView.HallDataSampleSize);
            }
            else
            {
                SerialCOM.GetStokes(InterfaceView.MaxSamples);
            }
        }

        private void Pause_Click(object sender, RoutedEventArgs e)
        {
            // Pause leaves RunOn set and the motor running, so AutoStopMotor can still switch it
            // off when sampling stops; Stop switches it off directly.
            IvPRunOn = false;
            SerialCOM.StopSamples();
        }

        private void Stop_Click(object sender, RoutedEventArgs e)
        {
            IvPRunOn = false;
            SerialCOM.StopSamples();
            SerialCOM.SetMotorOff();
        }

        private void Recalibrate_Click(object sender, RoutedEventArgs e)
        {
            // The wavelength is always sent; the four calibration values are sent only when
            // Override is checked.
            SerialCOM.SetWavelength(SerialCOMView.Wavelength);
            if (SerialCOMView.Override)
            {
                SerialCOM.SetGetThetaOffset(SerialCOMView.ThetaOffset);
                SerialCOM.SetGetThetaRetarder(SerialCOMView.ThetaRetarder);
                SerialCOM.SetGetPolarizationLeakage(SerialCOMView.PolarizationLeakage);
                SerialCOM.SetGetDCOffset(SerialCOMView.DCOffset);
            }
        }
        #endregion

        #region Device
        private void Motor_Click(object sender, RoutedEventArgs e)
        {
            // Toggles from the connection's IsMotorOn.
            if (SerialCOM.IsMotorOn)
            {
                SerialCOM.SetMotorOff();
            }
            else
            {
                SerialCOM.SetMotorOn();
            }
        }

        private void SetComparators_Click(object sender, RoutedEventArgs e)
        {
            // The order is H1_neg, H0_neg, H1_pos, H0_pos.
            SerialCOM.SetGetHallComparatorSP(SerialCOMView.Comparator_H1_neg, SerialCOMView.Comparator_H0_neg, SerialCOMView.Comparator_H1_pos, SerialCOMView.Comparator_H0_pos);
        }

        private void ClearError_Click(object sender, RoutedEventArgs e)
        {
            SerialCOM.ClearError();
        }
        #endregion

        #region Data
        /// <summary>
        /// Returns null on cancel or an empty name, and the export handlers then write nothing.
        /// </summary>
        private string AskExportFileName(string Filter)
        {
            SaveFileDialog Dialog = new SaveFileDialog();
            Dialog.Filter = Filter;
            Dialog.InitialDirectory = Properties.Settings.Default.DefaultSaveDirectory;
            Dialog.OverwritePrompt = true;
            // ShowDialog returns bool?, so both false and null count as cancel.
            if (Dialog.ShowDialog(this) == true && Dialog.FileName != "")
            {
                return Dialog.FileName;
            }
            return null;
        }

        private void ExportCSV_Click(object sender, RoutedEventArgs e)
        {
            string FileName = AskExportFileName("Comma seperated values (*.csv)|*.csv");
            if (FileName != null)
            {
                InterfaceView.CreateCSV(FileName);
            }
        }

        private void ExportPDF_Click(object sender, RoutedEventArgs e)
        {
            string FileName = AskExportFileName("PDF document (*.pdf)|*.pdf");
            if (FileName != null)
            {
                InterfaceView.CreatePDF(FileName);
            }
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            string Records = InterfaceView.RecordsToString();
            // RecordsToString gives null when no chart is selected, and the clipboard is then left
            // unchanged.
            if (Records != null)
            {
                Clipboard.SetText(Records);
            }
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            InterfaceView.ClearAll();
        }
        #endregion

        #region Menu
        /// <summary>
        /// The serial port, configuration and calibration windows hide when closed, so each is
        /// made once and shown again.
        /// </summary>
        private void SerialPortMenu_Click(object sender, RoutedEventArgs e)
        {
            if (SerialPortDialog == null)
            {
                SerialPortDialog = new dlgSelectSerialPort(SerialCOM);
            }
            SerialPortDialog.Show();
        }

        private void ConfigurationMenu_Click(object sender, RoutedEventArgs e)
        {
            if (ConfigurationWindow == null)
            {
                ConfigurationWindow = new ConfigWindow(SerialCOM);
                // The Apply handler is attached only when the window is created, so showing it
                // again adds no second handler.
                ConfigurationWindow.ApplyClicked += (Sender, ReturnTable) => SerialCOM.SetWavelengthCalibrationTable(ReturnTable);
            }
            ConfigurationWindow.Show();
        }

        private void CalibrationMenu_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the flag leaves the IvP queue to the calibration routines while their
            // window is in use.
            IvPRunOn = false;
            if (CalibrationRoutineWindow == null)
            {
                CalibrationRoutineWindow = new CalibrationWindow(SerialCOM);
            }
            CalibrationRoutineWindow.Show();
        }

        /// <summary>
        /// The about window closes for good, so a new one is made each time.
        /// </summary>
        private void AboutMenu_Click(object sender, RoutedEventArgs e)
        {
            AboutWindow About = new AboutWindow();
            // Shows whatever serial and firmware text the connection holds at the moment the
            // window opens.
            About.textSerialno.Text = SerialCOM.DeviceSerial;
            About.textFirmwarever.Text = SerialCOM.DeviceFirmware;
            About.Show();
        }
        #endregion

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // SerialCOM is null when the machine has no COM port and start-up was abandoned.
            if (SerialCOM != null)
            {
                // Sampling stops before the settings are saved and the connection is disposed.
                SerialCOM.StopSamples();
                Properties.Settings.Default.Save();
                SerialCOM.Dispose();
            }
            // Shutdown runs in both cases, including after a failed start.
            Application.Current.Shutdown();
        }
    }
}
