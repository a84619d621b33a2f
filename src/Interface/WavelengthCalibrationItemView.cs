/*
 * An editable, change-notifying row built from one WavelengthCalibration, carrying a Keep flag and
 * a FromInstrument flag that the calibration itself lacks. The constructor copies the five
 * measured values and marks the row as coming from the instrument. The explicit cast copies those
 * five values back into a new WavelengthCalibration and leaves both flags behind.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace StokesUI.Interface
{
    public class WavelengthCalibrationItemView : INotifyPropertyChanged
    {
        #region Variables
        private bool _FromInstrument;
        private double _Wavelength;
        private double _Angle;
        private double _Retardance;
        private double _PolarizationLeakage;
        private double _DCOffset;
        /// <summary>
        /// Rows start kept, so a row is dropped only after something clears Keep.
        /// </summary>
        private bool _Keep = true;
        #endregion

        #region Properties
        public bool FromInstrument
        {
            get { return _FromInstrument; }
            set 
            { 
                // Only a real change raises events, and it also raises FromInstrumentBrush, which
                // is computed from this flag and has no setter of its own to notify bindings.
                if (_FromInstrument != value) 
                {
                    _FromInstrument = value; 
                    NotifyPropertyChanged();
                    OnPropertyChanged("FromInstrumentBrush");
                }
            }
        }

        /// <summary>
        /// Yellow marks rows from the instrument, green all others.
        /// </summary>
        public Brush FromInstrumentBrush
        {
            get 
            {
                if(FromInstrument)
                {
                    return Brushes.Yellow;
                }
                else
                {
                    return Brushes.Green;
                }
            }
        }

        public bool Keep
        {
            get { return _Keep; }
            // Unlike FromInstrument, this setter and the value setters below notify even when the
            // value is unchanged.
            set { _Keep = value; NotifyPropertyChanged(); }
        }

        public double Wavelength
        {
            get { return _Wavelength; }
            set { _Wavelength = value; NotifyPropertyChanged(); }
        }

        public double Angle
        {
            get { return _Angle; }
            set { _Angle = value; NotifyPropertyChanged(); }
        }

        public double Retardance
        {
            get { return _Retardance; }
            set { _Retardance = value; NotifyPropertyChanged(); }
        }

        public double PolarizationLeakage
        {
            get { return _PolarizationLeakage; }
            set { _PolarizationLeakage = value; NotifyPropertyChanged(); }
        }

        public double DCOffset
        {
            get { return _DCOffset; }
            set { _DCOffset = value; NotifyPropertyChanged(); }
        }
        #endregion

        #region Constructors
        public WavelengthCalibrationItemView(WavelengthCalibration Input)
        {
            Wavelength = Input.Wavelength;
            Retardance = Input.Retardance;
            Angle = Input.Angle;
            PolarizationLeakage = Input.PolarizationLeakage;
            DCOffset = Input.DCOffset;
            // No handler can be attached while the constructor runs, so these assignments raise no
            // events that reach anyone.
            FromInstrument = true;
        }
        #endregion

        #region Casts
        /// <summary>
        /// Builds a new object each time, so later changes to it leave the row untouched.
        /// </summary>
        public static explicit operator WavelengthCalibration(WavelengthCalibrationItemView Basis)
        {
            return new WavelengthCalibration
            {
                Retardance = Basis.Retardance,
                Angle = Basis.Angle,
                Wavelength = Basis.Wavelength,
                PolarizationLeakage = Basis.PolarizationLeakage,
                DCOffset = Basis.DCOffset
            };
        }
        #endregion

        #region NotifyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "") { OnPropertyChanged(propertyName); }
        private void OnPropertyChanged(string propertyName) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(propertyName)); }
        #endregion

    }
}
