/*
 * Base for calibration routines shown in the UI. It holds input and output key/value collections,
 * a status text and a plot model, and turns each CalibrationStatus into six button enabled flags
 * and a Collect button caption. Every property setter raises PropertyChanged with the property's
 * name so bound controls refresh. Derived routines drive their workflow by assigning Status and by
 * overriding the action methods, which do nothing here.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics;

namespace StokesUI.Calibration
{
    public class CalibrationRoutineBase : ICalibrationRoutine, INotifyPropertyChanged
    {
        //base class for implementing calibration routines, a graphic interface, take data, calculate parameters etc
        //the main Window creates a collection of calibration routines
        //user selects calibration method from combo box, so we need a name for each derived routine

        protected bool applyIsEnabled;
        protected bool cancelIsEnabled;
        protected bool collectIsEnabled;
        protected bool resetIsEnabled;
        protected bool saveIsEnabled;
        protected bool loadIsEnabled;

        /// <summary>
        /// Replacing the whole collection notifies listeners. Its setter is public, unlike the
        /// output collection's, so outside code may swap it.
        /// </summary>
        protected ObservableKeyValueCollection inputParameterCollection = new ObservableKeyValueCollection();
        public ObservableKeyValueCollection InputParameterCollection
        {
            get => inputParameterCollection;
            set
            {
                inputParameterCollection = value;
                NotifyPropertyChanged("InputParameterCollection");
            }
        }

        protected ObservableKeyValueCollection outputParameterCollection = new ObservableKeyValueCollection();
        public ObservableKeyValueCollection OutputParameterCollection
        {
            get => outputParameterCollection;
            protected set
            {
                outputParameterCollection = value;
                NotifyPropertyChanged("OutputParameterCollection");
            }
        }

        protected string statusText = "";
        protected OxyPlot.PlotModel mainPlotModel = new PlotModel();

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills propertyName when it is omitted, but every setter here passes the
        /// name as a string, so that string must match the property name exactly for bindings to
        /// refresh.
        /// </summary>
        protected void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
        {
            OnPropertyChanged(propertyName);
        }
        /// <summary>
        /// Raises PropertyChanged only when at least one handler is attached; with no subscribers
        /// the call does nothing.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Starts at CanNotCollect, where every button is disabled.
        /// </summary>
        protected CalibrationStatus status = CalibrationStatus.CanNotCollect;
        protected bool saveAlwaysEnabled = false;
        protected string name = "Calibration routine";
        protected string collectButtonText = "Collect";

        public CalibrationRoutineBase()
        {
            // Assigning through the property rather than the field runs the switch in the Status
            // setter, so all six flags and the caption hold consistent values before any derived
            // constructor runs.
            Status = status;
        }
        /// <summary>
        /// Each cast builds a new CalibrationRoutineView around this routine; no view is kept or
        /// reused.
        /// </summary>
        public static explicit operator Interface.CalibrationRoutineView(CalibrationRoutineBase Routine) => new Interface.CalibrationRoutineView(Routine);

        public string StatusText
        {
            get => statusText;
            protected set
            {
                statusText = value;
                NotifyPropertyChanged("StatusText");
            }
        }
        public OxyPlot.PlotModel MainPlotModel
        {
            get => mainPlotModel;
            protected set
            {
                mainPlotModel = value;
                NotifyPropertyChanged("MainPlotModel");
            }
        }
        /// <summary>
        /// Setting Status fixes every button flag and the Collect caption in one step. For example,
        /// Collecting enables only Cancel, while CollectingRough and CollectingGood also enable
        /// Collect, with the captions "Start recording" and "Stop recording". A value with no case
        /// leaves the flags as they were but still stores the status and raises Status.
        /// </summary>
        public CalibrationStatus Status
        {
            get => status;
            protected set
            {
                status = value;
                //update all button enabled states
                switch (status)
                {
                    case CalibrationStatus.CanNotCollect:
                        ApplyIsEnabled = false;
                        CancelIsEnabled = false;
                        CollectIsEnabled = false;
                        ResetIsEnabled = false;
                        SaveIsEnabled = false;
                        LoadIsEnabled = false;
                        CollectButtonText = "Collect";
                        break;
                    case CalibrationStatus.Uncollected:
                        ApplyIsEnabled = false;
                        CancelIsEnabled = false;
                        CollectIsEnabled = true;
                        ResetIsEnabled = false;
                        SaveIsEnabled = false;
                        LoadIsEnabled = true;
                        CollectButtonText = "Collect";
                        break;
                    case CalibrationStatus.Collecting:
                        ApplyIsEnabled = false;
                        CancelIsEnabled = true;
                        CollectIsEnabled = false;
                        ResetIsEnabled = false;
                        SaveIsEnabled = false;
                        LoadIsEnabled = false;
                        CollectButtonText = "Collect";
                        break;
                    case CalibrationStatus.CollectingRough:
                        ApplyIsEnabled = false;
                        CancelIsEnabled = true;
                        CollectIsEnabled = true;
                        ResetIsEnabled = false;
                        SaveIsEnabled = false;
                        LoadIsEnabled = false;
                        CollectButtonText = "Start recording";
                        break;
                    case CalibrationStatus.CollectingGood:
                        ApplyIsEnabled = false;
                        CancelIsEnabled = true;
                        CollectIsEnabled = true;
                        ResetIsEnabled = false;
                        SaveIsEnabled = false;
                        LoadIsEnabled = false;
                        CollectButtonText = "Stop recording";
                        break;
                    // This is the only state in which Apply, Cancel, Collect and Reset are all
                    // enabled at once, so the user can fit what is gathered so far or keep
                    // collecting.
                    case CalibrationStatus.WaitingDuringCollecting:
                        ApplyIsEnabled = true;
                        CancelIsEnabled = true;
                        CollectIsEnabled = true;
                        ResetIsEnabled = true;
                        SaveIsEnabled = false;
                        LoadIsEnabled = false;
                        CollectButtonText = "Collect";
                        break;
                    // Once collected, Collect and Cancel are off, while Load stays on so saved
                    // data can replace the result.
                    case CalibrationStatus.Collected:
                        ApplyIsEnabled = true;
                        CancelIsEnabled = false;
                        CollectIsEnabled = false;
                        ResetIsEnabled = true;
                        SaveIsEnabled = true;
                        LoadIsEnabled = true;
                        CollectButtonText = "Collect";
                        break;
                }
                // Applied after the switch so it overrides whatever the case chose for Save.
                // Changing SaveAlwaysEnabled alone does not touch SaveIsEnabled until Status is
                // next assigned.
                if (SaveAlwaysEnabled)
                {
                    SaveIsEnabled = true;
                }
                // Status is announced last, after all flag changes, so listeners reacting to it
                // already see the final button states.
                NotifyPropertyChanged("Status");
            }
        }
        public bool SaveAlwaysEnabled
        {
            get => saveAlwaysEnabled;
            set
            {
                saveAlwaysEnabled = value;
                NotifyPropertyChanged("SaveAlwaysEnabled");
            }
        }
        public string Name
        {
            get => name;
            protected set
            {
                name = value;
                NotifyPropertyChanged("Name");
            }
        }
        public bool ApplyIsEnabled
        {
            get => applyIsEnabled;
            protected set
            {
                applyIsEnabled = value;
                NotifyPropertyChanged("ApplyIsEnabled");
            }
        }
        public bool CancelIsEnabled
        {
            get => cancelIsEnabled;
            protected set
            {
                cancelIsEnabled = value;
                NotifyPropertyChanged("CancelIsEnabled");
            }
        }
        public bool CollectIsEnabled
        {
            get => collectIsEnabled;
            protected set
            {
                collectIsEnabled = value;
                NotifyPropertyChanged("CollectIsEnabled");
            }
        }
        public bool ResetIsEnabled
        {
            get => resetIsEnabled;
            protected set
            {
                resetIsEnabled = value;
                NotifyPropertyChanged("ResetIsEnabled");
            }
        }
        public bool SaveIsEnabled
        {
            get => saveIsEnabled;
            protected set
            {
                saveIsEnabled = value;
                NotifyPropertyChanged("SaveIsEnabled");
            }
        }
        public bool LoadIsEnabled
        {
            get => loadIsEnabled;
            protected set
            {
                loadIsEnabled = value;
                NotifyPropertyChanged("LoadIsEnabled");
            }
        }
        public string CollectButtonText
        {
            get => collectButtonText;
            protected set
            {
                collectButtonText = value;
                NotifyPropertyChanged("CollectButtonText");
            }
        }

        /// <summary>
        /// The default actions do nothing, so a derived routine overrides only the buttons its
        /// workflow uses.
        /// </summary>
        public virtual void Apply()
        {
        }
        public virtual void Cancel()
        {
        }
        public virtual void Reset()
        {
        }
        public virtual void Collect()
        {
        }
        public virtual void Save(string Filename)
        {
        }
        public virtual void Load(string Filename)
        {
        }
        public virtual void Selected()
        {
            //user has selected this routine from the combo box
        }
        public virtual void Deselected()
        {
            //user has selected another routine from the combo box
        }
        public virtual void ToggleRecord()
        {
            //start or stop recording
        }
    }
}
