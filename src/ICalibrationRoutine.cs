/*
 * Declares shared enums that name field positions in Hall, intensity/phase, frequency-component
 * and Stokes vectors, the WavelengthCalibration row, the calibration status values, and the
 * ICalibrationRoutine contract of parameters, plot, status, button states and actions.
 */
using OxyPlot;
using StokesUI.Interface;
using System.ComponentModel;

namespace StokesUI
{
    public enum HallMode
    {
        H0_pos,
        H1_pos,
        H0_neg,
        H1_neg,
        Unassigned,
    }

    public enum HallOrder
    {
        H0,
        H1,
        H1_neg,
        H0_neg,
        H1_pos,
        H0_pos
    };
    public enum IvPOrder
    {
        I,
        P
    };

    /// <summary>
    /// Matches the column order the waveplate routine saves samples in.
    /// </summary>
    public enum FrequencyComponentOrder
    {
        DC,
        Sin2F,
        Cos2F,
        Sin4F,
        Cos4F,
    };

    public enum StokesVectorOrder
    {
        I,
        Q,
        U,
        V,
    };

    /// <summary>
    /// The waveplate routine fills Wavelength, plus Retardance and Angle in radians, and leaves
    /// PolarizationLeakage and DCOffset at zero in rows it adds.
    /// </summary>
    public struct WavelengthCalibration
    {
        public double Wavelength;
        public double Angle;
        public double Retardance;
        public double PolarizationLeakage;
        public double DCOffset;
    }
}

namespace StokesUI.Calibration
{
    /// <summary>
    /// The waveplate routine moves to Collecting on Collect and to WaitingDuringCollecting after
    /// each evaluated run. Cancel returns any status but Collected to Uncollected.
    /// </summary>
    public enum CalibrationStatus
    {
        CanNotCollect,
        Uncollected,
        Collecting,
        CollectingRough,
        CollectingGood,
        WaitingDuringCollecting,
        Collected,
    }

    public interface ICalibrationRoutine : INotifyPropertyChanged
    {
        ObservableKeyValueCollection InputParameterCollection { get; set; }

        ObservableKeyValueCollection OutputParameterCollection { get; }

        string StatusText { get; }

        PlotModel MainPlotModel { get; }

        CalibrationStatus Status { get; }

        string Name { get; }

        bool ApplyIsEnabled { get; }

        bool CancelIsEnabled { get; }

        string CollectButtonText { get; }

        bool CollectIsEnabled { get; }
        bool ResetIsEnabled { get; }
        bool SaveIsEnabled { get; }
        bool LoadIsEnabled { get; }
        bool SaveAlwaysEnabled { get; }

        void Apply();
        void Cancel();
        void Collect();
        void ToggleRecord();
        void Reset();
        void Selected();
        void Deselected();

        void Save(string Filename);
        void Load(string Filename);
    }
}
