/*
 * Bindable state for the Poincare sphere plots: a count of samples taken into each plotted point,
 * and twelve axis values, an X and a Y for the positive and negative end of each of the Q, U and V
 * axes. Each setter stores the value and then raises PropertyChanged with the property's name so a
 * bound view refreshes. No setter checks its value or skips the event when the value is unchanged.
 * The axis values stay 0 until they are assigned.
 */
using System;
using System.Windows;
using System.ComponentModel;
using OxyPlot;
using OxyPlot.Axes;


namespace StokesUI
{
    public class PoincareSphere : INotifyPropertyChanged
    {
        public PoincareSphere ()
        {
            // Set through the property, so PropertyChanged fires here too, though no handler can
            // be subscribed yet.
            MaxPoincareSamples = 20;
        }

        private int _MaxPoincareSamples;

        /* Setup the properties of the plot axes */
        private double _AxisQ_Xpos;
        private double _AxisQ_Ypos;
        private double _AxisQ_Xneg;
        private double _AxisQ_Yneg;

        private double _AxisU_Xpos;
        private double _AxisU_Ypos;
        private double _AxisU_Xneg;
        private double _AxisU_Yneg;

        private double _AxisV_Xpos;
        private double _AxisV_Ypos;
        private double _AxisV_Xneg;
        private double _AxisV_Yneg;

        /* This is the MaxPoincareSamples property. This is the number of samples that we include in each
         * data point on the Poincare sphere plots.  */
        public int MaxPoincareSamples
        {
            get
            {
                return _MaxPoincareSamples;
            }
            set
            {
                // No range check is made, so zero or negative counts are stored and announced as
                // they are.
                _MaxPoincareSamples = value;
                OnPropertyChanged("MaxPoincareSamples");
            }
        }

        /// <summary>
        /// The twelve axis properties share one pattern, and each name string passed on must match
        /// its property's name exactly or bindings to it will not update.
        /// </summary>
        public double AxisQ_Xpos {
            get { return _AxisQ_Xpos; }
            set
            {
                _AxisQ_Xpos = value;
                OnPropertyChanged("AxisQ_Xpos");
            }
        }
        public double AxisQ_Ypos {
            get { return _AxisQ_Ypos; }
            set
            {
                _AxisQ_Ypos = value;
                OnPropertyChanged("AxisQ_Ypos");
            }
        }
        public double AxisQ_Xneg {
            get { return _AxisQ_Xneg; }
            set
            {
                _AxisQ_Xneg = value;
                OnPropertyChanged("AxisQ_Xneg");
            }
        }
        public double AxisQ_Yneg {
            get { return _AxisQ_Yneg; }
            set
            {
                _AxisQ_Yneg = value ;
                OnPropertyChanged("AxisQ_Yneg");
            }
        }

        public double AxisU_Xpos {
            get { return _AxisU_Xpos; }
            set
            {
                _AxisU_Xpos = value;
                OnPropertyChanged("AxisU_Xpos");
            }
        }
        public double AxisU_Ypos {
            get { return _AxisU_Ypos; }
            set
            {
                _AxisU_Ypos = value;
                OnPropertyChanged("AxisU_Ypos");
            }
        }
        public double AxisU_Xneg {
            get { return _AxisU_Xneg; }
            set
            {
                _AxisU_Xneg = value;
                OnPropertyChanged("AxisU_Xneg");
            }
        }
        public double AxisU_Yneg
        {

            get { return _AxisU_Yneg; }
            set
            {
                _AxisU_Yneg = value;
                OnPropertyChanged("AxisU_Yneg");
            }

        }

        public double AxisV_Xpos {
            get { return _AxisV_Xpos; }
            set
            {
                _AxisV_Xpos = value;
                OnPropertyChanged("AxisV_Xpos");
            }
        }
        public double AxisV_Ypos {
            get { return _AxisV_Ypos; }
            set
            {
                _AxisV_Ypos = value;
                OnPropertyChanged("AxisV_Ypos");
            }
        }
        public double AxisV_Xneg {
            get { return _AxisV_Xneg; }
            set
            {
                _AxisV_Xneg = value;
                OnPropertyChanged("AxisV_Xneg");
            }
        }
        public double AxisV_Yneg {
            get { return _AxisV_Yneg; }
            set
            {
                _AxisV_Yneg = value;
                OnPropertyChanged("AxisV_Yneg");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// The null check is needed because raising an event that has no subscribers would throw a
        /// NullReferenceException.
        /// </summary>
        void OnPropertyChanged(string propName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }
    }
}
