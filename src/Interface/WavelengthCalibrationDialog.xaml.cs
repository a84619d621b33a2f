/*
 * A window for editing a list of wavelength calibrations and handing back the rows marked to keep.
 * The constructor or SetCalibrationTable wraps an input table in a WavelengthCalibrationTableView,
 * which the window binds to with itself as DataContext. Apply builds a fresh table of kept rows,
 * passes it to ApplyClicked subscribers and closes, while Cancel only closes. Closing is turned
 * into hiding, so the same window object can be shown again.
 */
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace StokesUI.Interface
{
    public partial class WavelengthCalibrationDialog : Window, INotifyPropertyChanged
    {
        #region Variables
        private WavelengthCalibrationTableView _CalibrationList;
        #endregion

        #region Properties
        public WavelengthCalibrationTableView CalibrationList
        {
            get { return _CalibrationList; }
            private set { _CalibrationList = value; NotifyPropertyChanged(); }
        }

        public void SetCalibrationTable(WavelengthCalibrationTable InputTable)
        {
            // Replaces the list through the setter so PropertyChanged tells existing bindings to
            // read the new rows.
            CalibrationList = new WavelengthCalibrationTableView(InputTable);
        }
        #endregion

        #region Constructor
        public WavelengthCalibrationDialog(WavelengthCalibrationTable InputTable)
        {
            InitializeComponent();
            CalibrationList = new WavelengthCalibrationTableView(InputTable);
            this.DataContext = this;
        }
        #endregion

        #region Actions
        public delegate void ApplyEventHandler(object sender, WavelengthCalibrationTable ReturnTable);
        public event ApplyEventHandler ApplyClicked;

        private void ButtonApply_Click(object sender, RoutedEventArgs e)
        {
            WavelengthCalibrationTable ReturnTable = new WavelengthCalibrationTable();

            for (int i = 0; i < CalibrationList.Count; i++)
            {
                // Rows with Keep cleared are left out; if none are kept, subscribers still receive
                // an empty table.
                if (CalibrationList[i].Keep)
                {
                    ReturnTable.Add((WavelengthCalibration)CalibrationList[i]);
                }
            }

            ApplyEventHandler handler = ApplyClicked;
            if (handler != null)
            {
                handler(this, ReturnTable);
            }

            this.Close();
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        #endregion

        #region Notify Changed
        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "") { OnPropertyChanged(propertyName); }
        private void OnPropertyChanged(string propertyName) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(propertyName)); }
        #endregion

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // With the close cancelled, Close() in both buttons only hides the window; edits left
            // in CalibrationList stay until SetCalibrationTable replaces it.
            e.Cancel = true;
            this.Hide();
        }
    }
}
