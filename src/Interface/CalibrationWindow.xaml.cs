/*
 * Hosts the calibration window: it builds three calibration routines sharing one device
 * connection, exposes them through a view model, and turns button clicks into calls on the routine
 * currently selected in the list. Each handler first checks that a routine is selected and that
 * the matching enabled flag of its view is true. The Collect button toggles recording while a
 * routine is in a rough or good collecting phase and starts collection otherwise. Save and Load
 * ask for a CSV path and pass it to the routine. Closing only hides the window, and selection
 * changes tell the old routine it was deselected and the new one it was selected.
 */
using StokesUI.Calibration;
using StokesUI.DataConnection;
using StokesUI.Interface;
using StokesUI.viewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;


namespace StokesUI.Interface
{
    /// <summary>
    /// Class that encapsulates the calibration window and all calibration routine logic.
    /// </summary>
    public partial class CalibrationWindow : Window
    {
        List<CalibrationRoutineBase> CalibrationList;
        PolSNAPDataConnection SerialCOM;
        CalibrationWindowViewModel ViewModel;
        public CalibrationWindow(PolSNAPDataConnection SerialCOM)
        {
            InitializeComponent();

            // All three routines get the same connection object passed to this constructor, so
            // they talk to the same device.
            CalibrationList = new List<CalibrationRoutineBase>()
            {
                new CalibrationGainPhaseAmplitudeNonlinear(SerialCOM),
                new CalibrationRoutinePolarizerWaveplate(SerialCOM),
                new CalibrationRoutineWaveplate(SerialCOM)
            };

            // The view model receives the routines as ICalibrationRoutine, in the order listed
            // above.
            ViewModel = new CalibrationWindowViewModel(CalibrationList.Cast<ICalibrationRoutine>().ToList());
            DataContext = ViewModel;

            this.SerialCOM = SerialCOM;
        }

        private void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel.SelectedCalibrationRoutineView != null && ViewModel.SelectedCalibrationRoutineView.ApplyIsEnabled == true)
            {
                ViewModel.SelectedCalibrationRoutineView.Routine.Apply();
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel.SelectedCalibrationRoutineView != null && ViewModel.SelectedCalibrationRoutineView.CancelIsEnabled == true)
            {
                ViewModel.SelectedCalibrationRoutineView.Routine.Cancel();
            }
        }

        private void CollectButton_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel.SelectedCalibrationRoutineView != null && ViewModel.SelectedCalibrationRoutineView.CollectIsEnabled == true)
            {
                // During the rough and good collecting phases the button toggles recording on the
                // running collection instead of starting a new one; every other status starts
                // Collect.
                if (ViewModel.SelectedCalibrationRoutineView.Status == CalibrationStatus.CollectingRough)
                {
                    ViewModel.SelectedCalibrationRoutineView.Routine.ToggleRecord();
                }
                else if (ViewModel.SelectedCalibrationRoutineView.Status == CalibrationStatus.CollectingGood)
                {
                    ViewModel.SelectedCalibrationRoutineView.Routine.ToggleRecord();
                }
                else
                {
                    ViewModel.SelectedCalibrationRoutineView.Routine.Collect();
                }
            }
        }

        private void ResetButton_Click(object sender, RoutedEventArgs e)
        {

            if (ViewModel.SelectedCalibrationRoutineView != null && ViewModel.SelectedCalibrationRoutineView.ResetIsEnabled == true)
            {
                ViewModel.SelectedCalibrationRoutineView.Routine.Reset();
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel.SelectedCalibrationRoutineView != null && ViewModel.SelectedCalibrationRoutineView.SaveIsEnabled == true)
            {
                Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog();

                // Filter string uses the "description|pattern" form; OverwritePrompt asks before
                // replacing an existing file.
                dialog.Filter = "Comma seperated values (*.csv)|*.csv";
                dialog.Title = "Save calibration data";
                // Personal is the user's documents folder.
                dialog.InitialDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
                dialog.OverwritePrompt = true;

                // Show save file dialog box
                bool? result = dialog.ShowDialog();

                // Process save file dialog box results 
                if (result == true && dialog.FileName != "")
                {
                    // Save document 
                    string FileName = dialog.FileName;
                    ViewModel.SelectedCalibrationRoutineView.Routine.Save(FileName);
                }
            }
        }

        private void LoadButton_Click(object sender, RoutedEventArgs e)
        {

            if (ViewModel.SelectedCalibrationRoutineView != null && ViewModel.SelectedCalibrationRoutineView.LoadIsEnabled == true)
            {
                Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();

                dialog.Filter = "Comma seperated values (*.csv)|*.csv";
                dialog.Title = "Load calibration data";
                dialog.InitialDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
                dialog.Multiselect = false;
                // The dialog itself refuses paths or files that do not exist, so Load gets an
                // existing file path.
                dialog.CheckFileExists = true;
                dialog.CheckPathExists = true;

                // Show open file dialog box
                bool? result = dialog.ShowDialog();

                // Process open file dialog box results 
                if (result == true && dialog.FileName != "")
                {
                    // Load document 
                    string FileName = dialog.FileName;
                    ViewModel.SelectedCalibrationRoutineView.Routine.Load(FileName);
                }
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (ViewModel.SelectedCalibrationRoutineView != null)
            {
                // Only the plain Collecting status triggers Cancel here.
                if (ViewModel.SelectedCalibrationRoutineView.Status == CalibrationStatus.Collecting)
                {
                    ViewModel.SelectedCalibrationRoutineView.Routine.Cancel();
                }
            }

            // Cancelling the close and hiding keeps this window object and its routines alive, so
            // reopening shows the same state.
            e.Cancel = true;
            this.Hide();
        }

        private void CalibrationListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

            // The previously selected routine is told it lost selection; when the event carries no
            // removed item, the view model's current selection is deselected instead.
            if (e.RemovedItems.Count > 0 && e.RemovedItems[0] != null)
            {
                CalibrationRoutineView Routine = e.RemovedItems[0] as CalibrationRoutineView;
                if (Routine != null)
                {
                    Routine.Deselected();
                }
            }
            else
            {
                if (ViewModel.SelectedCalibrationRoutineView != null)
                {
                    ViewModel.SelectedCalibrationRoutineView.Deselected();
                }
            }


            if (e.AddedItems.Count > 0 && e.AddedItems[0] != null)
            {
                CalibrationRoutineView Routine = e.AddedItems[0] as CalibrationRoutineView;
                if (Routine != null)
                {
                    Routine.Selected();
                    // The view model's selection is set here from the event, so Selected runs
                    // before the view model sees the new routine.
                    ViewModel.SelectedCalibrationRoutineView = Routine;
                }
            }
        }
    }
}
