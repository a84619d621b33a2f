using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using FileHelpers;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System.Timers;
using System.ComponentModel;
using System.IO;
using MathNet.Numerics.Statistics;

namespace StokesUI.viewModels
{
    class IvPViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Number of max points
        /// </summary>
        public int MaxPoints = 10000;

        /// <summary>
        /// All of the lineseries.
        /// </summary>
        public LineSeries SeriesIntensity, SeriesHSP, SeriesSinModel;
        
        /// <summary>
        /// Max number of elapsed time before we do an update.
        /// </summary>
        private TimeSpan PropertyUpdateRate = TimeSpan.FromSeconds(0.25);

        /// <summary>
        /// Time between property updates to the UI
        /// </summary>
        private System.Timers.Timer PropertyUpdateTimer = new System.Timers.Timer();

        /// <summary>
        /// Time that the propery was last updated.
        /// </summary>
        private DateTime PropertyLastUpdateTime;

        /// <summary>
        /// Max number of elapsed time before we do an update.
        /// </summary>
        private TimeSpan UpdateRate = TimeSpan.FromSeconds(0.25);

        /// <summary>
        /// Time between plot updates for the Plotter
        /// </summary>
        private System.Timers.Timer UpdateTimer = new System.Timers.Timer();

        /// <summary>
        /// Time that the series was last updated
        /// </summary>
        private DateTime LastUpdateTime;

        /// <summary>
        /// List of intensities for keeping track of mean and whatnot.
        /// </summary>
        private List<int> IntensityList;

        /// <summary>
        /// Model for the plot
        /// </summary>
        public PlotModel Model { get; private set; }

        /// <summary>
        /// Controller for the plot
        /// </summary>
        public IPlotController Controller { get; private set; }

        private int _Index = 0;
        /// <summary>
        /// Index of the data
        /// </summary>
        public int Index
        {
            get { return _Index; }
            set
            {
                if(_Index != value)
                {
                    _Index = value;
                    OnPropertyChanged("Index");
                }
            }
        }
        private double _Mean = 0;
        /// <summary>
        /// Mean, average intensity value.
        /// </summary>
        public double Mean
        {
            get { return _Mean; }
            set
            {
                _Mean = value;
                OnPropertyChanged("Mean");
            }
        }
        private int _Min = 0;
        /// <summary>
        /// Min intensity value
        /// </summary>
        public int Min
        {
            get { return _Min; }
            set
            {
                _Min = value;
                OnPropertyChanged("Min");
            }
        }
        private int _Max = 0;
        /// <summary>
        /// Max intensity value
        /// </summary>
        public int Max
        {
            get { return _Max; }
            set
            {
                _Max = value;
                OnPropertyChanged("Max");
            }
        }

        private double _StdDev = 0;
        /// <summary>
        /// Standard deviation for the intensity
        /// </summary>
        public double StdDev
        {
            get { return _StdDev; }
            set
            {
                _StdDev = value;
                OnPropertyChanged("StdDev");
            }
        }
        /// <summary>
        /// Set-point clamped to 0..4095, matching the intensity axis range of -10..4100 so the line
        /// stays visible.
        /// </summary>
        private int _HSP = 2000;
        /// <summary>
        /// HSP of the intensity
        /// </summary>
        public int HSP
        {
            get
            {
                return _HSP;
            }
            set
            {
                if (value < 0)
                {
                    _HSP = 0;
                }
                else if (value > 4095)
                {
                    _HSP = 4095;
                }
                else
                {
                    _HSP = value;
                }
                // Every set writes the clamped value into the user settings, so the last set-point
                // is remembered.
                Properties.Settings.Default.HighSetPoint = _HSP;
                OnPropertyChanged("HSP");
                // The set-point line is redrawn as two points spanning the full phase axis 0..2π,
                // so it stays horizontal however the axis is zoomed.
                SeriesHSP.Points.Clear();
                SeriesHSP.Points.Add(new DataPoint(0, _HSP));
                SeriesHSP.Points.Add(new DataPoint(2.0 * Math.PI, _HSP));
                UpdatePlot();
            }
        }
        
        /// <summary>
        /// Create the instance of the screen, set 
        /// </summary>
        public IvPViewModel()
        {
            InitialSetup();
            Controller = new CustomPlotController();
        }

        private void InitialSetup()
        {
            LastUpdateTime = DateTime.Now;
            UpdateTimer.AutoReset = false;
            UpdateTimer.Interval = UpdateRate.TotalMilliseconds;
            PropertyLastUpdateTime = DateTime.Now;
            PropertyUpdateTimer.AutoReset = false;
            PropertyUpdateTimer.Interval = UpdateRate.TotalMilliseconds;
            SeriesIntensity = new LineSeries();
            SeriesHSP = new LineSeries();
            SeriesSinModel = new LineSeries();
            IntensityList = new List<int>();
            var model = new PlotModel
            {
                Title = "Intensity versus Phase",
                PlotType = PlotType.XY,
                Background = OxyColors.White,
            };

            var axis = new LinearAxis()
            {
                Position = AxisPosition.Bottom,
                Title = "Phase",
                Unit = "rad",
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineStyle = LineStyle.Dash,
                Minimum = 0,
                Maximum = 2 * Math.PI
            };

            LinearAxis yAxis = new LinearAxis
            {
                Position = AxisPosition.Left,
                Key = "axisY",
                Title = "Intensity",
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineStyle = LineStyle.Dash,
                Angle = 90,
                Minimum = -10,
                Maximum = 4100
            };

            model.Axes.Add(axis);
            model.Axes.Add(yAxis);
            SeriesIntensity.YAxisKey = "axisY";
            SeriesIntensity.LineStyle = LineStyle.Solid;
            SeriesIntensity.Color = OxyColors.Magenta;
            SeriesHSP.YAxisKey = "axisY";
            SeriesHSP.LineStyle = LineStyle.Solid;
            SeriesHSP.Color = OxyColors.Red;
            SeriesSinModel.YAxisKey = "axisY";
            SeriesSinModel.LineStyle = LineStyle.Dash;
            SeriesSinModel.Color = OxyColors.Green;

            model.Series.Add(SeriesIntensity);
            model.Series.Add(SeriesHSP);
            model.Series.Add(SeriesSinModel);

            // set the model of the plot controller
            this.Model = model;

        }

        /// <summary>
        /// Make the csv file for a run through.
        /// </summary>
        /// <param name="filename">name to save as</param>
        internal void CreateCSV(string filename)
        {
            var engine = new FileHelperEngine<IvPDataCSV>();
            List<IvPDataCSV> records = PullRecords();

            
            engine.WriteFile(filename, records);
        }

        /// <summary>
        /// Convert all of the IvPSeries records to a string
        /// </summary>
        /// <returns>Data in a CSV file text</returns>
        public string RecordsToString()
        {
            List<IvPDataCSV> records = PullRecords();

            string returnstring = "";
            foreach(IvPDataCSV record in records)
            {
                // Records are joined with no separator, so line breaks come only from each
                // record's own ToString.
                returnstring += record.ToString();
            }
            return returnstring;
        }

        /// <summary>
        /// Pull the line series data into an object list.
        /// </summary>
        /// <returns></returns>
        public List<IvPDataCSV> PullRecords()
        {
            var records = new List<IvPDataCSV>();
            // Phase is in radians as plotted, and Intensity is truncated toward zero by the int
            // cast.
            for (int i = 0; i < SeriesIntensity.Points.Count; i++)
            {
                records.Add(new IvPDataCSV
                {
                    Index = i,
                    Intensity = (int)SeriesIntensity.Points[i].Y,
                    Phase = SeriesIntensity.Points[i].X
                });
            }
            return records;
        }

        /// <summary>
        /// Create the plot's PDF file
        /// </summary>
        /// <param name="filename">File to save as</param>
        internal void CreatePDF(string filename)
        {
            try
            {
                // File.Create overwrites an existing file; any failure is shown to the user, not
                // rethrown.
                using (var stream = File.Create(filename))
                {
                    PdfExporter.Export(Model, stream, 600, 400);
                }
            }
            catch(Exception e)
            {

                MessageBox.Show($"error creating pdf, {e.Message}");
            }
           
        }

        /// <summary>
        /// Clear all of the stored data
        /// </summary>
        internal bool ClearAll()
        {
            // The set-point line is not cleared.
            SeriesIntensity.Points.Clear();
            SeriesSinModel.Points.Clear();
            Index = 0;
            Min = 0;
            Max = 0;
            Mean = 0;
            StdDev = 0;

            UpdatePlot();
            return true;
        }

        /// <summary>
        /// Add new data to the chart and increase the index
        /// </summary>
        /// <param name="s">Vector to add.</param>
        public void AddIvPVectortoChart(IvPVector s)
        {
            // The count is checked before adding, so the series can hold MaxPoints + 1 points; the
            // oldest point is dropped first.
            if (SeriesIntensity.Points.Count > MaxPoints)
            {
                SeriesIntensity.Points.RemoveAt(0);
            }
            // P is taken as a fraction of a cycle and scaled to radians, so P = 0.25 plots at
            // about 1.571.
            SeriesIntensity.Points.Add(new DataPoint((s.P * 2.0 * Math.PI), s.I));
            // Index counts every sample ever added, so after points are dropped it no longer
            // equals the series count.
            Index += 1;
            if (SeriesIntensity.Points.Count > 0)
            {
                // Min, max and mean are recomputed over every point on each add, which costs O(n)
                // per sample with up to about 10000 points.
                Max = (int)SeriesIntensity.Points.Max((p) => p.Y);
                Min = (int)SeriesIntensity.Points.Min((p) => p.Y);
                Mean = SeriesIntensity.Points.Average((p) => p.Y);
                // Sample standard deviation (divides by n - 1), as the Stokes statistics use.
                StdDev = SeriesIntensity.Points.Select((p) => p.Y).StandardDeviation();
            }
        }
        /// <summary>
        /// Add new datapoints to the chart from the specified values. 
        /// </summary>
        /// <param name="b1">A</param>
        /// <param name="b2">B</param>
        /// <param name="b3">C</param>
        /// <param name="b4">D</param>
        public void AddIvPSinEstimatetoChart(float b1, float b2, float b3, float b4)
        {
            SeriesSinModel.Points.Clear();
            for(int i = 0; i < 100; i++)
            {
                // 100 samples cover 0 up to but not including 2π; for i = 50, x = π.
                double x = 2.0 * Math.PI * i / 100.0;
                // Model is b1·sin(b2·x + b3) + b4, that is amplitude, frequency, phase offset and
                // offset.
                double y = b1 * Math.Sin(b2 * x + b3) + b4;
                SeriesSinModel.Points.Add(new DataPoint(x, y));
            }
            UpdatePlot();
        }

        /// <summary>
        /// Event for when the properties are changed on the screen.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Queue to keep track of all the properties that have been changed
        /// so that when its pushed to the UI, we can update the values.
        /// </summary>
        private System.Collections.Concurrent.ConcurrentQueue<string> PropertiesChangedQueue = new System.Collections.Concurrent.ConcurrentQueue<string>();

        /// <summary>
        /// On a property changed, 
        /// </summary>
        /// <param name="propName"></param>
        private void OnPropertyChanged(string propName)
        {
            // Each property name is queued at most once, so a burst of changes raises one
            // notification per name.
            if (!PropertiesChangedQueue.Contains(propName))
                PropertiesChangedQueue.Enqueue(propName);


            if (!PropertyUpdateTimer.Enabled)
            {
                // Compares against PropertyLastUpdateTime, apart from the redraw's LastUpdateTime,
                // so redraws and property pushes do not delay each other.
                if (DateTime.Now - PropertyLastUpdateTime > PropertyUpdateRate)
                {
                    PropertyLastUpdateTime = DateTime.Now;
                    PushPropertiesChangedQueue();
                }
                else
                {
                    // Removing the handler before adding it keeps exactly one subscription,
                    // however often this branch runs.
                    PropertyUpdateTimer.Elapsed -= PropertyUpdateTimer_ElapsedRefresh;
                    PropertyUpdateTimer.Elapsed += PropertyUpdateTimer_ElapsedRefresh;
                    // Interval is taken from UpdateRate, and with AutoReset off the timer fires
                    // once, then the handler disables it.
                    PropertyUpdateTimer.Enabled = true;
                }

            }
        }

        /// <summary>
        /// Dequeue all the properties and 
        /// </summary>
        private void PushPropertiesChangedQueue()
        {
            while (PropertiesChangedQueue.TryDequeue(out string Name))
                FireOnPropertiesChanged(Name);
        }

        /// <summary>
        /// Elapsed update timer.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PropertyUpdateTimer_ElapsedRefresh(object sender, ElapsedEventArgs e)
        {
            PropertyUpdateTimer.Enabled = false;
            PropertyUpdateTimer.Elapsed -= PropertyUpdateTimer_ElapsedRefresh;

            // Runs on a thread-pool thread; PropertyChanged is raised from there, not from the UI
            // thread.
            PushPropertiesChangedQueue();
        }

        /// <summary>
        /// Fire off the property update to the UI
        /// </summary>
        /// <param name="propName"></param>
        private void FireOnPropertiesChanged(string propName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
            }
        }

        public void UpdatePlot()
        {

            // OxyPlot invalidation must run on the UI thread, so calls from timer or other threads
            // are marshalled with a blocking Invoke.
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.Invoke(() => UpdatePlot());
                return;
            }

            // Redraws are throttled to one per UpdateRate (0.25 s); a call inside the window arms
            // a single-shot timer to redraw once later.
            if (!UpdateTimer.Enabled)
            {
                if (DateTime.Now - LastUpdateTime > UpdateRate)
                {
                    LastUpdateTime = DateTime.Now;
                    Model.InvalidatePlot(true);
                }
                else
                {
                    UpdateTimer.Elapsed -= UpdateTimer_ElapsedRefresh;
                    UpdateTimer.Elapsed += UpdateTimer_ElapsedRefresh;
                    UpdateTimer.Enabled = true;
                }

            }
        }

        /// <summary>
        /// Event for the UpdateTimer Time
        /// </summary>
        /// <param name="sender">Object sender</param>
        /// <param name="e">Event Args</param>
        private void UpdateTimer_ElapsedRefresh(object sender, ElapsedEventArgs e)
        {
            // Disabling the timer before calling UpdatePlot lets the elapsed time test pass and
            // redraw immediately, not re-arm.
            UpdateTimer.Enabled = false;
            UpdateTimer.Elapsed -= UpdateTimer_ElapsedRefresh;

            UpdatePlot();
        }

    }
}
