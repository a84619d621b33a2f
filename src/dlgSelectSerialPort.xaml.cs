/*
 * Dialog for choosing the serial port of a shared PolSNAPDataConnection. Opening it stops
 * sampling, binds a ConfigurationWindowViewModel and fills the port list from the system's port
 * names. On OK the chosen port is saved as the default setting. An open connection is closed first
 * and reopened in the Closed handler, while a closed one is opened at once, and in both cases the
 * view model then asks for data and for the calibration table. Closing the window only hides it,
 * so the same instance can be shown again.
 */
using StokesUI.DataConnection;
using StokesUI.viewModels;
using System.IO.Ports;
using System.Linq;
using System.Windows;

namespace StokesUI
{
    /// <summary>
    /// Interaction logic for dlgSelectSerialPort.xaml
    /// </summary>
    /// 
    public partial class dlgSelectSerialPort : Window
    {
        PolSNAPDataConnection SerialCOM;
        ConfigurationWindowViewModel SettingsView;
        bool NeedToReopen = false;

        public dlgSelectSerialPort(PolSNAPDataConnection _serialCOM)
        {
            SerialCOM = _serialCOM;
            SerialCOM.StopSamples();

            InitializeComponent();
            SettingsView = new ConfigurationWindowViewModel(SerialCOM, SerialCOM.WavelengthCalibration);
            this.DataContext = SettingsView;

            string[] ports = getCOMlist();
            SettingsView.COMPortList = ports.ToList();
        }

        public static string[] getCOMlist()
        {
            return SerialPort.GetPortNames();
        }

        private void BtnOK_Click(object sender, RoutedEventArgs e)
        {
            // Disabled while the port change runs and enabled again just before the dialog closes.
            btnOK.IsEnabled = false;

            if (cmbSerialPorts.SelectedValue != null)
            {
                string NewCOM = cmbSerialPorts.SelectedValue.ToString();

                // Store new COM port as new default
                StokesUI.Properties.Settings.Default.DefaultCOMPort = NewCOM;

                // Connect!
                if (SerialCOM.IsOpen)
                {
                    // Reopening waits for the Closed event; the handler is removed before it is
                    // added so it is attached once only, even if OK is pressed again.
                    NeedToReopen = true;
                    SerialCOM.Closed -= SerialCOM_Closed;
                    SerialCOM.Closed += SerialCOM_Closed;
                    SerialCOM.Close();
                }
                else
                {
                    SerialCOM.COMPort = StokesUI.Properties.Settings.Default.DefaultCOMPort;
                    SerialCOM.Open();
                    SettingsView.RequestDataFromSerialCOM();
                    SettingsView.RequestCalibrationTable();
                }
            }

            btnOK.IsEnabled = true;
            // Stops sampling again after the port change; Close then becomes a hide through
            // Window_Closing.
            SerialCOM.StopSamples();
            Close();
        }

        private void SerialCOM_Closed(object Sender)
        {
            if (NeedToReopen)
            {
                // Clearing the flag and removing the handler make this a single reopen for each OK
                // press.
                NeedToReopen = false;
                SerialCOM.Closed -= SerialCOM_Closed;
                SerialCOM.COMPort = StokesUI.Properties.Settings.Default.DefaultCOMPort;
                SerialCOM.Open();
                SettingsView.RequestDataFromSerialCOM();
                // A short pause between the data request and the calibration table request, which
                // the direct-open path in BtnOK_Click does not make.
                System.Threading.Thread.Sleep(10);
                SettingsView.RequestCalibrationTable();
                
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancel the window close action, because we don't want the window to close.
            e.Cancel = true;
            // Instead, we hide it.
            this.Hide();
        }
    }
}
