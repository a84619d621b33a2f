/*
 * Wraps each calibration routine in a view and tracks which view the calibration window has
 * selected, raising PropertyChanged when the selection changes.
 */
using StokesUI.Calibration;
using StokesUI.Interface;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace StokesUI.viewModels
{
    /// <summary>
    /// View model for the calibration window: one view per routine, and the one selected.
    /// </summary>
    class CalibrationWindowViewModel : INotifyPropertyChanged
    {
        private CalibrationRoutineView _SelectedCalibrationRoutineView;

        public CalibrationWindowViewModel(List<ICalibrationRoutine> Routines)
        {
            // One view per routine, in list order; ToList fixes the set, so routines added to the
            // list later do not appear.
            CalibrationRoutineViews = Routines.Select(Routine => new CalibrationRoutineView(Routine)).ToList();
        }

        public List<CalibrationRoutineView> CalibrationRoutineViews { get; private set; }

        public CalibrationRoutineView SelectedCalibrationRoutineView
        {
            get { return _SelectedCalibrationRoutineView; }
            set
            {
                // Raises the notification on every set, even when the value is unchanged.
                _SelectedCalibrationRoutineView = value;
                OnPropertyChanged("SelectedCalibrationRoutineView");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string propertyName)
        {
            // With no subscriber the notification is dropped.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
