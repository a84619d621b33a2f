/*
 * Provides the configuration window for an instrument reached through a serial connection. The
 * user can pick the COM port, edit adjustment parameters and a per-wavelength calibration table,
 * and save or load all of them as a CSV file. The constructor builds a
 * ConfigurationWindowViewModel from the shared PolSNAPDataConnection and binds it as DataContext,
 * so every handler reads and writes values through SettingsView. Parameter changes go straight to
 * the connection, but the calibration table leaves this window only through the ApplyClicked
 * event. Closing the window only hides it, so the instance, its view model and its subscriptions
 * stay alive.
 */
using CsvHelper.Configuration;
using Microsoft.Win32;
using Microsoft.WindowsAPICodePack.Dialogs;
using StokesUI.DataConnection;
using StokesUI.viewModels;
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;


namespace StokesUI.Interface
{
    /// <summary>
    /// Interaction logic for ConfigWindow.xaml
    /// </summary>
    public partial class ConfigWindow : Window, INotifyPropertyChanged
    {
        #region Fields

        /// <summary>
        /// Set only while a port change waits for the open connection to close; SerialCOM_Closed
        /// reopens only when this is true, so closes started elsewhere do nothing here.
        /// </summary>
        private bool NeedToReopen = false;
        /// <summary>
        /// Set when a loaded file gives at least one valid calibration row, so the next
        /// ApplyParametersButton_Click also publishes the table; cleared only once a subscriber has
        /// received it.
        /// </summary>
        private bool CalibrationTableNeedsUpdating = false;

        /// <summary>
        /// Connection passed in by the caller and shared with it; this window opens, closes and
        /// sends commands on it.
        /// </summary>
        PolSNAPDataConnection SerialCOM;
        ConfigurationWindowViewModel SettingsView;
        #endregion
        #region Delegates and Events
        /// <summary>
        /// Receives the table built from the rows whose Keep flag is set; subscribers decide what
        /// to do with it.
        /// </summary>
        public delegate void ApplyEventHandler(object sender, WavelengthCalibrationTable ReturnTable);
        public event ApplyEventHandler ApplyClicked;
        #endregion

        #region Constructor
        public ConfigWindow(PolSNAPDataConnection SerialCOM)
        {
            // The view model must exist before it becomes DataContext so that bindings resolve
            // against it.
            InitializeComponent();
            this.SerialCOM = SerialCOM;
            SettingsView = new ConfigurationWindowViewModel(SerialCOM, SerialCOM.WavelengthCalibration);
            this.DataContext = SettingsView;
            // The reference values are seeded from application settings rather than from the
            // connection; the angle is also pushed straight into its text box.
            SettingsView.LabReferenceAngle = Properties.Settings.Default.ReferenceAngle;
            LabReferenceAngleTextBox.Value = SettingsView.LabReferenceAngle;

            SettingsView.RotationDirectionInvert = Properties.Settings.Default.ReferenceDirection;
            SettingsView.CircularSignNegate = Properties.Settings.Default.ReferenceCPLSign;
            
        }
        #endregion
        #region Event Handlers

        private void setcomportbutton_Click(object sender, RoutedEventArgs e)
        {
            setcomportbutton.IsEnabled = false;
            // With no port selected nothing is changed and the button is simply re-enabled.
            if (seriallistcombobox.SelectedValue != null)
            {
                string selectedport = seriallistcombobox.SelectedValue.ToString();
                // The port is stored in settings first because both the direct path and the
                // deferred reopen in SerialCOM_Closed read it from there.
                Properties.Settings.Default.DefaultCOMPort = selectedport;
                if (SerialCOM.IsOpen)
                {
                    NeedToReopen = true;
                    // Detaching before attaching keeps at most one subscription, so repeated
                    // clicks never reopen the port twice.
                    SerialCOM.Closed -= SerialCOM_Closed;
                    SerialCOM.Closed += SerialCOM_Closed;
                    // The port is not reopened here; that continues in SerialCOM_Closed once the
                    // close is reported.
                    SerialCOM.Close();
                }
                else
                {
                    SerialCOM.COMPort = Properties.Settings.Default.DefaultCOMPort;
                    SerialCOM.Open();
                    // The new connection is asked for current values first, then for its
                    // calibration table.
                    SettingsView.RequestDataFromSerialCOM();
                    SettingsView.RequestCalibrationTable();
                }
                
            }
            setcomportbutton.IsEnabled = true;
            return;
        }

        /// <summary>
        /// Completes a port change begun in setcomportbutton_Click; the flag is cleared and the
        /// handler detached first so any later close leaves the port closed.
        /// </summary>
        private void SerialCOM_Closed(object Sender)
        {
            if (NeedToReopen)
            {
                NeedToReopen = false;
                SerialCOM.Closed -= SerialCOM_Closed;
                SerialCOM.COMPort = Properties.Settings.Default.DefaultCOMPort;
                SerialCOM.Open();
                SettingsView.RequestDataFromSerialCOM();
                // The same 10 ms spacing separates every command sent in
                // ApplyParametersButton_Click.
                Thread.Sleep(10);
                SettingsView.RequestCalibrationTable();
            }
        }

        private void buttonDefaultFolder_Click(object sender, RoutedEventArgs e)//DefaultExportFolder_TextBox
        {

            // The folder picker starts at the current default directory; the value changes only on
            // Ok, so cancelling keeps the old one.
            CommonOpenFileDialog dialog = new CommonOpenFileDialog();
            dialog.IsFolderPicker = true;
            dialog.EnsurePathExists = true;
            dialog.DefaultDirectory = SettingsView.DefaultDirectory;
            dialog.Title = "Data Export Default Directory";
            dialog.EnsureValidNames = true;

            if (dialog.ShowDialog(this) == CommonFileDialogResult.Ok)
            {
                SettingsView.DefaultDirectory = dialog.FileName;
            }
        }


        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string propName)
        {
            // Copying the delegate to a local before the null check keeps a handler removed on
            // another thread from causing a null call between the check and the invocation.
            var ev = PropertyChanged;
            if (ev != null)
            {
                ev(this, new PropertyChangedEventArgs(propName));
            }
        }

        private void AddCalibrationItemButton_Click(object sender, RoutedEventArgs e)
        {
            // Appends a default-valued row to the bound list for the user to fill in.
            SettingsView.CalibrationList.Add(new WavelengthCalibration());
        }

        private void RemoveCalibrationItemButton_Click(object sender, RoutedEventArgs e)
        {
            // SelectedIndex is -1 with no selection, and RemoveAt(-1) would throw; the removal
            // relies on the list view showing CalibrationList in its own order.
            if (CalibrationListView.SelectedIndex >= 0)
            {
                SettingsView.CalibrationList.RemoveAt(CalibrationListView.SelectedIndex);
            }
        }

        
        private void ApplyCalibrationItemButton_Click(object sender, RoutedEventArgs e)
        {
            ApplyCalibrationTable();
        }

        private void ApplyCalibrationTable()
        {
            // Builds a new table, keeping list order, from only the rows marked Keep; for three
            // rows with Keep true, false, true the table gets two entries.
            WavelengthCalibrationTable ReturnTable = new WavelengthCalibrationTable();

            for (int i = 0; i < SettingsView.CalibrationList.Count; i++)
            {
                if (SettingsView.CalibrationList[i].Keep)
                {
                    ReturnTable.Add((WavelengthCalibration)SettingsView.CalibrationList[i]);
                }
            }

            // With no subscriber the table is discarded and CalibrationTableNeedsUpdating stays
            // set, so a later Apply tries again.
            ApplyEventHandler handler = ApplyClicked;
            if (handler != null)
            {
                handler(this, ReturnTable);
                CalibrationTableNeedsUpdating = false;
            }
        }

        private void CancelCalibrationItemButton_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling discards unapplied edits by rebuilding the list from the connection.
            UpdateCalibrationTable();
        }

        public void UpdateCalibrationTable()
        {
            // Replaces the whole bound list with a fresh view of SerialCOM.WavelengthCalibration,
            // dropping added, removed or edited rows not yet applied.
            SettingsView.CalibrationList = new WavelengthCalibrationTableView(SerialCOM.WavelengthCalibration);
        }
        #endregion
        #region Public
        #region delegates and events
            public delegate void GetConfigAngleEventHandler();
            public delegate void GetConfigEventHandler();

            #endregion
        #endregion

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling the close and hiding lets the caller show this same window again with its
            // state intact.
            e.Cancel = true;
            this.Hide();
        }

        private void ApplyParametersButton_Click(object sender, RoutedEventArgs e)
        {
            // Sends six adjustment sets in a fixed order. The first argument is fixed at 0.0 for
            // the phase sets and 1.0 for the gain sets; the DC set sends DetectorOffset with two
            // zeros, and the nonlinear set sends alpha and beta with a trailing 0.0.
            SerialCOM.SetAdjustment2F(0.0, SettingsView.PhaseSlope2F, SettingsView.PhaseNonLinearity2F);
            // Every command is followed by a 10 ms pause, so this handler blocks the UI thread for
            // at least 120 ms in total.
            Thread.Sleep(10);
            SerialCOM.SetAdjustment4F(0.0, SettingsView.PhaseSlope4F, SettingsView.PhaseNonLinearity4F);
            Thread.Sleep(10);
            SerialCOM.SetGainAdjustment2F(1.0, SettingsView.AmplitudeSlope2F, SettingsView.AmplitudeNonLinearity2F);
            Thread.Sleep(10);
            SerialCOM.SetGainAdjustment4F(1.0, SettingsView.AmplitudeSlope4F, SettingsView.AmplitudeNonLinearity4F);
            Thread.Sleep(10);
            SerialCOM.SetGainAdjustmentDC(SettingsView.DetectorOffset, 0.0, 0.0);
            Thread.Sleep(10);
            SerialCOM.SetAdjustmentNonlinear(SettingsView.NonlinearAlpha, SettingsView.NonlinearBeta,0.0);
            Thread.Sleep(10);

            // Each adjustment is then requested back from the device in the same order as it was
            // set.
            SerialCOM.GetAdjustment2F();
            Thread.Sleep(10);
            SerialCOM.GetAdjustment4F();
            Thread.Sleep(10);
            SerialCOM.GetGainAdjustment2F();
            Thread.Sleep(10);
            SerialCOM.GetGainAdjustment4F();
            Thread.Sleep(10);
            SerialCOM.GetGainAdjustmentDC();
            Thread.Sleep(10);
            SerialCOM.GetAdjustmentNonlinear();
            Thread.Sleep(10);
            // The table is published here only after a file load; edits made in the list need the
            // calibration Apply button instead.
            if (CalibrationTableNeedsUpdating)
            {
                ApplyCalibrationTable();
            }
        }

        private void SaveParametersButton_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.Filter = "Comma seperated values (*.csv)|*.csv";
            dlg.Title = "Save configuration data";
            dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            dlg.OverwritePrompt = true;
            // A cancelled dialog or an empty name writes nothing.
            if (dlg.ShowDialog() == true && dlg.FileName != "")
            {
                SaveParameters(dlg.FileName);
            }
        }

        /// <summary>
        /// Writes eleven two-column rows of label and value, then a five-column header row, then
        /// one row per calibration entry. LoadParameters reads the metadata back by row position,
        /// not by label, so the row order here must match its read order. Wavelength uses two
        /// decimals and every other value nine, for example 0.5 becomes 0.500000000; ToString
        /// without a culture argument follows the current culture.
        /// </summary>
        private void SaveParameters(String Filename)
        {
            try
            {
                // The false argument truncates an existing file instead of appending to it.
                using (StreamWriter outfile = new StreamWriter(Filename, false))
                {
                    var csv = new CsvHelper.CsvWriter(outfile);
                    csv.WriteField("Phase 2F slope");
                    csv.WriteField(SettingsView.PhaseSlope2F.ToString("F9"));
                    csv.NextRecord();
                    csv.WriteField("Phase 2F nonlinearity");
                    csv.WriteField(SettingsView.PhaseNonLinearity2F.ToString("F9"));
                    csv.NextRecord();

                    csv.WriteField("Phase 4F slope");
                    csv.WriteField(SettingsView.PhaseSlope4F.ToString("F9"));
                    csv.NextRecord();
                    csv.WriteField("Phase 4F nonlinearity");
                    csv.WriteField(SettingsView.PhaseNonLinearity4F.ToString("F9"));
                    csv.NextRecord();

                    csv.WriteField("Amplitude 2F slope");
                    csv.WriteField(SettingsView.AmplitudeSlope2F.ToString("F9"));
                    csv.NextRecord();
                    csv.WriteField("Amplitude 2F nonlinearity");
                    csv.WriteField(SettingsView.AmplitudeNonLinearity2F.ToString("F9"));
                    csv.NextRecord();

                    csv.WriteField("Amplitude 4F slope");
                    csv.WriteField(SettingsView.AmplitudeSlope4F.ToString("F9"));
                    csv.NextRecord();
                    csv.WriteField("Amplitude 4F nonlinearity");
                    csv.WriteField(SettingsView.AmplitudeNonLinearity4F.ToString("F9"));
                    csv.NextRecord();

                    csv.WriteField("Detector offset");
                    csv.WriteField(SettingsView.DetectorOffset.ToString("F9"));
                    csv.NextRecord();

                    csv.WriteField("Nonlinear alpha");
                    csv.WriteField(SettingsView.NonlinearAlpha.ToString("F9"));
                    csv.NextRecord();
                    csv.WriteField("Nonlinear beta");
                    csv.WriteField(SettingsView.NonlinearBeta.ToString("F9"));
                    csv.NextRecord();

                    //End of metadata
                    //header line
                    csv.WriteField("Wavelength");
                    csv.WriteField("Angle");
                    csv.WriteField("Retardance");
                    csv.WriteField("Leakage");
                    csv.WriteField("DCOffset");
                    csv.NextRecord();
                    // Every row in the list is written, whether or not Keep is set.
                    for (int i = 0; i < SettingsView.CalibrationList.Count;i++)
                    {
                        csv.WriteField(SettingsView.CalibrationList[i].Wavelength.ToString("F2"));
                        csv.WriteField(SettingsView.CalibrationList[i].Angle.ToString("F9"));
                        csv.WriteField(SettingsView.CalibrationList[i].Retardance.ToString("F9"));
                        csv.WriteField(SettingsView.CalibrationList[i].PolarizationLeakage.ToString("F9"));
                        csv.WriteField(SettingsView.CalibrationList[i].DCOffset.ToString("F9"));
                        csv.NextRecord();

                    }

                    csv.Dispose();


                }
            }
            catch (System.Exception ex)
            {
                // Any failure while opening or writing is logged to the console and reported in a
                // dialog; nothing is rethrown.
                Console.WriteLine("Configuraton could not open file for saving: " + Filename);
                Console.WriteLine(ex.ToString());
                MessageBox.Show("Could not save configuration file.", "Error saving configuration", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void LoadParametersButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "Comma seperated values (*.csv)|*.csv";
            dlg.Title = "Load configuration data";
            dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            dlg.Multiselect = false;
            dlg.CheckFileExists = true;
            dlg.CheckPathExists = true;
            // A cancelled dialog or an empty name leaves every setting untouched.
            if (dlg.ShowDialog() == true && dlg.FileName != "")
            {
                LoadParameters(dlg.FileName);
            }
           
        }

        /// <summary>
        /// Reads the layout written by SaveParameters by position: each metadata row must hold a
        /// number in its second column, and the labels in the first column are never checked.
        /// Values go into locals and reach the view model only if every read succeeds, so a failed
        /// load changes nothing but may already have set CalibrationTableNeedsUpdating.
        /// </summary>
        private void LoadParameters(String Filename)
        {
            try
            {
                using (StreamReader infile = new StreamReader(Filename))
                {
                    var config = new Configuration();
                    // Without a header record the first metadata row is read as data instead of
                    // being consumed as a header.
                    config.HasHeaderRecord = false;
                    var csv = new CsvHelper.CsvReader(infile, config);
                    
                    double PhaseSlope2F = 0.0;
                    double PhaseNonlinearity2F = 0.0;
                    double PhaseSlope4F = 0.0;
                    double PhaseNonlinearity4F = 0.0;
                    double AmplitudeSlope2F = 0.0;
                    double AmplitudeNonlinearity2F = 0.0;
                    double AmplitudeSlope4F = 0.0;
                    double AmplitudeNonlinearity4F = 0.0;
                    double DCOffset = 0.0;
                    double NonLinearAlpha = 0.0;
                    double NonLinearBeta = 0.0;
                    bool LoadingSuccessful = true;

                    WavelengthCalibrationTable NewCalibrationTable = new WavelengthCalibrationTable();

                    LoadingSuccessful = LoadingSuccessful && csv.Read();
                    // Each && chain stops at the first failed read or parse, so later rows are not
                    // touched and LoadingSuccessful stays false; for example the row "Phase 2F
                    // slope,0.001000000" gives PhaseSlope2F = 0.001.
                    LoadingSuccessful = LoadingSuccessful && csv.TryGetField(1, out PhaseSlope2F);  LoadingSuccessful = LoadingSuccessful && csv.Read();
                    LoadingSuccessful = LoadingSuccessful && csv.TryGetField(1, out PhaseNonlinearity2F);  LoadingSuccessful = LoadingSuccessful && csv.Read();

                    LoadingSuccessful = LoadingSuccessful && csv.TryGetField(1, out PhaseSlope4F);  LoadingSuccessful = LoadingSuccessful && csv.Read();
                    LoadingSuccessful = LoadingSuccessful && csv.TryGetField(1, out PhaseNonlinearity4F);  LoadingSuccessful = LoadingSuccessful && csv.Read();

                    LoadingSuccessful = LoadingSuccessful && csv.TryGetField(1, out AmplitudeSlope2F);  LoadingSuccessful = LoadingSuccessful && csv.Read();
                    LoadingSuccessful = LoadingSuccessful && csv.TryGetField(1, out AmplitudeNonlinearity2F);  LoadingSuccessful = LoadingSuccessful && csv.Read();

                    LoadingSuccessful = LoadingSuccessful && csv.TryGetField(1, out AmplitudeSlope4F);  LoadingSuccessful = LoadingSuccessful && csv.Read();
                    LoadingSuccessful = LoadingSuccessful && csv.TryGetField(1, out AmplitudeNonlinearity4F);  LoadingSuccessful = LoadingSuccessful && csv.Read();

                    LoadingSuccessful = LoadingSuccessful && csv.TryGetField(1, out DCOffset);  LoadingSuccessful = LoadingSuccessful && csv.Read();

                    LoadingSuccessful = LoadingSuccessful && csv.TryGetField(1, out NonLinearAlpha);  LoadingSuccessful = LoadingSuccessful && csv.Read();
                    // The last Read moves past the Wavelength,Angle,... header row, so the loop
                    // below starts at the first data row.
                    LoadingSuccessful = LoadingSuccessful && csv.TryGetField(1, out NonLinearBeta);  LoadingSuccessful = LoadingSuccessful && csv.Read(); //skip header
                    //loop through data 

                    while (csv.Read())
                    {
                        bool ReadSuccessful = true;

                        double Wavelength = 0.0;
                        double Angle = 0.0;
                        double Retardance = 0.0;
                        double Leakage = 0.0;
                        double Offset = 0.0;

                        // A row must parse all five columns, in saved column order, to be kept; a
                        // bad row is skipped but still makes the whole load fail.
                        ReadSuccessful = ReadSuccessful && csv.TryGetField(0, out Wavelength);
                        ReadSuccessful = ReadSuccessful && csv.TryGetField(1, out Angle);
                        ReadSuccessful = ReadSuccessful && csv.TryGetField(2, out Retardance);
                        ReadSuccessful = ReadSuccessful && csv.TryGetField(3, out Leakage);
                        ReadSuccessful = ReadSuccessful && csv.TryGetField(4, out Offset);

                        LoadingSuccessful = LoadingSuccessful && ReadSuccessful;

                        if (ReadSuccessful)
                        {
                            // Keep is not assigned here, so loaded rows carry whatever value the
                            // default gives.
                            WavelengthCalibration NewCalibration = default(WavelengthCalibration);
                            NewCalibration.Wavelength = Wavelength;
                            NewCalibration.Angle = Angle;
                            NewCalibration.Retardance = Retardance;
                            NewCalibration.PolarizationLeakage = Leakage;
                            NewCalibration.DCOffset = Offset;
                            NewCalibrationTable.Add(NewCalibration);
                            // Set on the first valid row, before the overall result of the load is
                            // known.
                            CalibrationTableNeedsUpdating = true;
                        }

                    }

                    
                    // A file that ends after the header row still succeeds, leaving an empty list
                    // and the flag unset.
                    if (LoadingSuccessful)
                    {
                        SettingsView.PhaseSlope2F = PhaseSlope2F;
                        SettingsView.PhaseNonLinearity2F = PhaseNonlinearity2F;
                        SettingsView.PhaseSlope4F = PhaseSlope4F;
                        SettingsView.PhaseNonLinearity4F = PhaseNonlinearity4F;
                        SettingsView.AmplitudeSlope2F = AmplitudeSlope2F;
                        SettingsView.AmplitudeNonLinearity2F = AmplitudeNonlinearity2F;
                        SettingsView.AmplitudeSlope4F = AmplitudeSlope4F;
                        SettingsView.AmplitudeNonLinearity4F = AmplitudeNonlinearity4F;
                        SettingsView.DetectorOffset = DCOffset;
                        SettingsView.NonlinearAlpha = NonLinearAlpha;
                        SettingsView.NonlinearBeta = NonLinearBeta;
                        // The loaded table only replaces the displayed list here; the connection
                        // sees it once Apply publishes it through ApplyClicked.
                        SettingsView.CalibrationList = new WavelengthCalibrationTableView(NewCalibrationTable);
                    }
                    else
                    {
                        MessageBox.Show("Could not load configuration file.", "Error loading configuration", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    csv.Dispose();


                }
            }
            catch (System.Exception ex)
            {
                // Reached for failures to open the file or exceptions thrown by the reader; parse
                // failures are handled above by the success flags instead.
                Console.WriteLine("Configuration could not open file for loading: " + Filename);
                Console.WriteLine(ex.ToString());
                MessageBox.Show("Could not load configuration file.", "Error loading configuration", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
