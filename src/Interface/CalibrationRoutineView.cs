/*
 * Wraps one calibration routine for WPF data binding, passing its status, texts, plot and
 * parameter collections through as properties. It listens to the routine's PropertyChanged and
 * raises the same names from itself. A Status change also raises the names of the properties
 * computed from it: a status colour brush and whether the routine list may change selection.
 * Selection and deselection calls are forwarded to the routine unchanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Threading;
using System.Windows.Media;
using System.Runtime.CompilerServices;
using System.Windows;

using FileHelpers;
using CsvHelper;




using StokesUI.Calibration;
using OxyPlot;

namespace StokesUI.Interface
{
    public class CalibrationRoutineView : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        ICalibrationRoutine routine = null;
        public ICalibrationRoutine Routine { get { return routine; } }

        /// <summary>
        /// Unsubscribing before subscribing keeps a single handler on the routine, so each routine
        /// change is raised once here.
        /// </summary>
        public CalibrationRoutineView(ICalibrationRoutine Routine)
        {
            routine = Routine;

            routine.PropertyChanged -= Routine_PropertyChanged;
            routine.PropertyChanged += Routine_PropertyChanged;
        }

        private void Routine_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A change of Status also changes the derived properties StatusColor and
            // SelectionChangeIsEnabled, so those names are raised with it. Every other name is
            // passed through unchanged, which relies on this class exposing matching property
            // names.
            if (e.PropertyName == "Status")
            {
                OnPropertyChanged("Status");
                OnPropertyChanged("StatusColor");
                OnPropertyChanged("SelectionChangeIsEnabled");
            }
            else
            {
                OnPropertyChanged(e.PropertyName);
            }

        }


        /// <summary>
        /// CallerMemberName fills in the calling property's name when no name is passed.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
        {
            OnPropertyChanged(propertyName);
        }
        private void OnPropertyChanged(string propertyName)
        {
            // With no subscribers the event is null and nothing is raised.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }


        /// <summary>
        /// All three collecting states share yellow; any status missing here falls back to black in
        /// StatusColor.
        /// </summary>
        static Dictionary<CalibrationStatus, Brush> CalibrationColorDictionary = new Dictionary<CalibrationStatus, Brush>()
            {
                { CalibrationStatus.CanNotCollect, Brushes.Red },
                { CalibrationStatus.Uncollected, Brushes.Orange },
                { CalibrationStatus.Collecting, Brushes.Yellow },
                { CalibrationStatus.CollectingRough, Brushes.Yellow },
                { CalibrationStatus.CollectingGood, Brushes.Yellow },
                { CalibrationStatus.WaitingDuringCollecting, Brushes.Cyan },
                { CalibrationStatus.Collected, Brushes.Green }
            };


        /// <summary>
        /// Computed from Routine.Status on each read, so it only refreshes for bindings when
        /// "StatusColor" is raised alongside "Status".
        /// </summary>
        public Brush StatusColor
        {
            get
            {
                if (CalibrationColorDictionary.ContainsKey(Routine.Status))
                {
                    return CalibrationColorDictionary[Routine.Status];
                }
                else
                {
                    return Brushes.Black;
                }
            }
        }

        public CalibrationStatus Status { get { return Routine.Status; } }

        public PlotModel MainPlotModel { get { return Routine.MainPlotModel; } }

        public string Name { get { return Routine.Name; } }


        public bool ApplyIsEnabled { get { return Routine.ApplyIsEnabled; } }
        

        public void Deselected()
        {
            Routine.Deselected();
        }
        public void Selected()
        {
            Routine.Selected();
        }
        /// <summary>
        /// The setter replaces the routine's collection directly; this class raises no change
        /// notice for it itself.
        /// </summary>
        public ObservableKeyValueCollection InputParameterCollection
        {
            get { return Routine.InputParameterCollection; }
            set { Routine.InputParameterCollection = value; }
        }

        public ObservableKeyValueCollection OutputParameterCollection
        {
            get { return Routine.OutputParameterCollection; }
        }

        public string StatusText { get { return Routine.StatusText; } }

        /// <summary>
        /// False while the routine is in any collecting or waiting-during-collecting state and true
        /// otherwise, including for statuses not listed in the switch.
        /// </summary>
        public bool SelectionChangeIsEnabled
        {
            get
            {
                if (Routine == null)
                {
                    return true;
                }

                switch (Routine.Status)
                {
                    case CalibrationStatus.CanNotCollect: return true;
                    case CalibrationStatus.Uncollected: return true;
                    case CalibrationStatus.Collecting: return false;
                    case CalibrationStatus.CollectingRough: return false;
                    case CalibrationStatus.CollectingGood: return false;
                    case CalibrationStatus.WaitingDuringCollecting: return false;
                    case CalibrationStatus.Collected: return true;
                }

                return true;
            }
        }

        public bool CancelIsEnabled { get { return Routine.CancelIsEnabled; } }
        public string CollectButtonText { get { return Routine.CollectButtonText; } }
        public bool CollectIsEnabled { get { return Routine.CollectIsEnabled; } }
        public bool ResetIsEnabled { get { return Routine.ResetIsEnabled; } }
        public bool SaveIsEnabled { get { return Routine.SaveIsEnabled; } }
        public bool LoadIsEnabled { get { return Routine.LoadIsEnabled; } }
    }
}
