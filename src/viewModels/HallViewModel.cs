/*
 * Holds the Hall-sensor chart: six line series share one OxyPlot model and are fed one sample at a
 * time by AddHallVectortoChart, which trims each series to a rolling window and advances a shared
 * x index. UpdatePlot throttles redraws: it redraws at once if the last redraw is older than a
 * quarter second, and otherwise arms a one-shot timer that calls it again later. PullRecords reads
 * the series back row by row, and both CreateCSV and RecordsToString build on it. CreatePDF
 * exports the current model as drawn. A separate queue and timer throttle property-change
 * notifications in the same way.
 */
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.IO;
using FileHelpers;

namespace StokesUI.viewModels
{
    class HallViewModel : INotifyPropertyChanged
    {
        #region PlotModel
        public PlotModel Model { get; private set; }
        public OxyPlot.IPlotController Controller { get; private set; }
        /// <summary>
        /// PullRecords reads all six series by the same position, so they must stay equal in
        /// length; AddHallVectortoChart and ClearAll change all six together to keep that true.
        /// </summary>
        public LineSeries SeriesH0, SeriesH1, SeriesH0_neg, SeriesH0_pos, SeriesH1_neg, SeriesH1_pos;
        /// <summary>
        /// X coordinate given to the next sample. It only grows until ClearAll resets it, so x
        /// values keep rising after old points are trimmed.
        /// </summary>
        public int Index = 0;
        /// <summary>
        /// Trim threshold checked before each add. Because a point is removed only when the count
        /// is already above this value, each series settles at MaxPoints + 1 points (5001 with the
        /// default).
        /// </summary>
        public int MaxPoints = 5000;
        #endregion

        #region Constructor
        /// <summary>
        /// InitialSetup creates the series and the model, so it must run before anything reads
        /// Model or adds points.
        /// </summary>
        public HallViewModel()
        {
            InitialSetup();
            Controller = new CustomPlotController();
        }
        #endregion

        #region Private Variables
        /// <summary>
        /// Names of properties waiting to be announced; OnPropertyChanged enqueues each name at
        /// most once until the queue is drained.
        /// </summary>
        private System.Collections.Concurrent.ConcurrentQueue<string> PropertiesChangedQueue = new System.Collections.Concurrent.ConcurrentQueue<string>();
        private DateTime PropertyLastUpdateTime;
        private DateTime LastUpdateTime;
        private TimeSpan PropertyUpdateRate = TimeSpan.FromSeconds(0.25);
        /// <summary>
        /// One-shot timer for a deferred notification flush. Its Elapsed handler is attached only
        /// while a flush is pending.
        /// </summary>
        private System.Timers.Timer PropertyUpdateTimer = new System.Timers.Timer();
        private TimeSpan UpdateRate = TimeSpan.FromSeconds(0.25);
        /// <summary>
        /// One-shot timer for a deferred redraw, armed by UpdatePlot when a redraw comes too soon
        /// after the last one.
        /// </summary>
        private System.Timers.Timer UpdateTimer = new System.Timers.Timer();
        #endregion

        #region Class Methods

        /// <summary>
        /// AutoReset is false on both timers, so each fires once per arming, and the handlers rely
        /// on this to stop and detach themselves.
        /// </summary>
        private void InitialSetup()
        {
            LastUpdateTime = DateTime.Now;
            UpdateTimer.AutoReset = false;
            UpdateTimer.Interval = UpdateRate.TotalMilliseconds;
            PropertyLastUpdateTime = DateTime.Now;
            PropertyUpdateTimer.AutoReset = false;
            PropertyUpdateTimer.Interval = UpdateRate.TotalMilliseconds;
            SeriesH0 = new LineSeries();
            SeriesH1 = new LineSeries();
            SeriesH0_neg = new LineSeries();
            SeriesH0_pos = new LineSeries();
            SeriesH1_neg = new LineSeries();
            SeriesH1_pos = new LineSeries();
            var myModel = new PlotModel { Title = "Hall Sensor and Comparator Outputs versus Time", PlotType = PlotType.XY, Background = OxyColors.White };
            // The two x axes split the plot width in half, with H0 on the left half and H1 on the
            // right half.
            var axisX1 = new LinearAxis { Position = AxisPosition.Bottom, Title = "H0", MajorGridlineStyle = LineStyle.Solid, MinorGridlineStyle = LineStyle.Dash , StartPosition = 0, EndPosition = .5, Key = "axisX1" };
            var axisX2 = new LinearAxis { Position = AxisPosition.Bottom, Title = "H1", MajorGridlineStyle = LineStyle.Solid, MinorGridlineStyle = LineStyle.Dash, StartPosition = .5, EndPosition = 1, Key = "axisX2" };
            // The three y axes stack vertically: comparator (+) fills the bottom 30%, comparator
            // (-) the next 30%, and the sensor the top 40%. The comparator ranges of -0.1 to 1.1
            // leave a margin around the 0 and 1 levels.
            var axisY1 = new LinearAxis { Position = AxisPosition.Left, EndPosition = .3, StartPosition = 0, Minimum = -.1, Maximum = 1.1, Key = "axisY1", Title = "Comparator (+)", MajorGridlineStyle = LineStyle.Solid, MinorGridlineStyle = LineStyle.Dash, Angle = 90 };
            var axisY2 = new LinearAxis { Position = AxisPosition.Left, EndPosition = .6, StartPosition = .3, Minimum = -.1, Maximum = 1.1, Key = "axisY2", Title = "Comparator (-)", MajorGridlineStyle = LineStyle.Solid, MinorGridlineStyle = LineStyle.Dash, Angle = 90 };
            var axisY3 = new LinearAxis { Position = AxisPosition.Left, EndPosition = 1, StartPosition = .6, Minimum = 0, Maximum = 3.3, Key = "axisY3", Title = "Hall Sensor", MajorGridlineStyle = LineStyle.Solid, MinorGridlineStyle = LineStyle.Dash, Angle = 90 };
            myModel.Axes.Add(axisX1);
            myModel.Axes.Add(axisX2);
            myModel.Axes.Add(axisY1);
            myModel.Axes.Add(axisY2);
            myModel.Axes.Add(axisY3);
            // Each series is bound to an axis pair by key, so each key string must match one given
            // to the axes above.
            SeriesH0.XAxisKey = "axisX1";
            SeriesH0.YAxisKey = "axisY3";
            SeriesH0_neg.XAxisKey = "axisX1";
            SeriesH0_neg.YAxisKey = "axisY2";
            SeriesH0_pos.XAxisKey = "axisX1";
            SeriesH0_pos.YAxisKey = "axisY1";
            SeriesH1.XAxisKey = "axisX2";
            SeriesH1.YAxisKey = "axisY3";
            SeriesH1_neg.XAxisKey = "axisX2";
            SeriesH1_neg.YAxisKey = "axisY2";
            SeriesH1_pos.XAxisKey = "axisX2";
            SeriesH1_pos.YAxisKey = "axisY1";
            myModel.Series.Add(SeriesH0);
            myModel.Series.Add(SeriesH1);
            myModel.Series.Add(SeriesH0_neg);
            myModel.Series.Add(SeriesH0_pos);
            myModel.Series.Add(SeriesH1_neg);
            myModel.Series.Add(SeriesH1_pos);
            Model = myModel;
        }

        /// <summary>
        /// Writes one HallDataCSV row per sample to the file through FileHelpers. Unlike CreatePDF,
        /// this method does not catch exceptions, so write failures reach the caller.
        /// </summary>
        internal void CreateCSV(string filename)
        {
            var engine = new FileHelperEngine<HallDataCSV>();
            var records = PullRecords();
            engine.WriteFile(filename, records);
        }

        /// <summary>
        /// Joins each record's ToString output in sample order with no extra separator. It returns
        /// an empty string when no samples exist.
        /// </summary>
        public string RecordsToString()
        {
            string row = "";
            List<HallDataCSV> CSVlist = PullRecords();
            foreach(var item in CSVlist)
            {
                row += item.ToString();
            }
            return row;
        }

        /// <summary>
        /// Builds one record per position in SeriesH0, taking Y values from all six series at that
        /// position. Index is the position in the current window, not the plotted x value, so after
        /// trimming it restarts at 0 for the oldest kept sample.
        /// </summary>
        public List<HallDataCSV> PullRecords()
        {
            List<HallDataCSV> HallCSV = new List<HallDataCSV>();
            for (int i = 0; i < SeriesH0.Points.Count; i++)
            {
                // The comparator values are cast to int, which truncates toward zero, so a stored
                // 0.9 becomes 0.
                HallCSV.Add(new HallDataCSV { Index = i, H0 = SeriesH0.Points[i].Y, H1 = SeriesH1.Points[i].Y, H0_neg = (int)SeriesH0_neg.Points[i].Y, H0_pos = (int)SeriesH0_pos.Points[i].Y, H1_neg = (int)SeriesH1_neg.Points[i].Y, H1_pos = (int)SeriesH1_pos.Points[i].Y });
            }
            return HallCSV;
        }

        /// <summary>
        /// File.Create overwrites any existing file. The model is exported at 600 by 400, and any
        /// failure is shown in a message box instead of being thrown.
        /// </summary>
        internal void CreatePDF(string filename)
        {
            try
            {
                using (var stream = File.Create(filename))
                {
                    OxyPlot.PdfExporter.Export(this.Model, stream, 600, 400);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format("error creating pdf, {0}", ex.Message));
            }
        }

        /// <summary>
        /// Empties all six series together and restarts x at 0. It does not redraw, so the chart
        /// changes only after the next UpdatePlot.
        /// </summary>
        internal void ClearAll()
        {
            SeriesH0.Points.Clear();
            SeriesH1.Points.Clear();
            SeriesH0_neg.Points.Clear();
            SeriesH0_pos.Points.Clear();
            SeriesH1_neg.Points.Clear();
            SeriesH1_pos.Points.Clear();
            Index = 0;
        }

        /// <summary>
        /// Appends one sample to all six series at x = Index and then advances Index. The model is
        /// not redrawn here; callers must call UpdatePlot for the new points to appear.
        /// </summary>
        public void AddHallVectortoChart(HallVector s)
        {
            // Each series is trimmed on its own check, but since all six always grow together,
            // they all drop their oldest point on the same call. For example, at 5001 points each
            // drops to 5000, then returns to 5001 after the add.
            if (SeriesH0.Points.Count > MaxPoints)
            {
                SeriesH0.Points.RemoveAt(0);
            }
            if (SeriesH1.Points.Count > MaxPoints)
            {
                SeriesH1.Points.RemoveAt(0);
            }
            if (SeriesH0_neg.Points.Count > MaxPoints)
            {
                SeriesH0_neg.Points.RemoveAt(0);
            }
            if (SeriesH0_pos.Points.Count > MaxPoints)
            {
                SeriesH0_pos.Points.RemoveAt(0);
            }
            if (SeriesH1_neg.Points.Count > MaxPoints)
            {
                SeriesH1_neg.Points.RemoveAt(0);
            }
            if (SeriesH1_pos.Points.Count > MaxPoints)
            {
                SeriesH1_pos.Points.RemoveAt(0);
            }
            SeriesH0.Points.Add(new DataPoint(Index, s.H0));
            SeriesH1.Points.Add(new DataPoint(Index, s.H1));
            SeriesH0_neg.Points.Add(new DataPoint(Index, s.H0_neg));
            SeriesH0_pos.Points.Add(new DataPoint(Index, s.H0_pos));
            SeriesH1_neg.Points.Add(new DataPoint(Index, s.H1_neg));
            SeriesH1_pos.Points.Add(new DataPoint(Index, s.H1_pos));
            Index += 1;
        }
        #endregion

        #region Events

        #region PropertyChange
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Throttles notifications: a name raised within a quarter second of the last flush is
        /// queued, and every queued name is sent together when the timer fires.
        /// </summary>
        private void OnPropertyChanged(string propName)
        {
            //if the queue doesn't already have this property in it, add it.
            if (!PropertiesChangedQueue.Contains(propName)) PropertiesChangedQueue.Enqueue(propName);
            // While the timer is armed, nothing more is done here; the name is already queued and
            // goes out with the pending flush.
            if (PropertyUpdateTimer.Enabled == false)
            {
                //its been longer than referesh rate since last update, and the queue property isn't already set. Do refresh and refresh all properties in the queue.
                if (DateTime.Now - PropertyLastUpdateTime > PropertyUpdateRate)
                {
                    PropertyLastUpdateTime = DateTime.Now;

                    //push all changes
                    PushPropertiesChangedQueue();
                }
                else
                {
                    //its NOT been longer than referesh rate since last update, so set to do a refresh in the future.
                    PropertyUpdateTimer.Elapsed -= PropertyUpdateTimer_ElapsedRefresh;
                    // Removing the handler before adding it keeps exactly one subscription, even
                    // if an earlier one was never detached.
                    PropertyUpdateTimer.Elapsed += PropertyUpdateTimer_ElapsedRefresh;
                    PropertyUpdateTimer.Enabled = true;
                }
            }

            //otherwise the timer will fire in the next X ms, and let all queued properties get sent in one go
        }
        /// <summary>
        /// Drains the queue completely, so any name enqueued during the drain is also sent in this
        /// pass.
        /// </summary>
        private void PushPropertiesChangedQueue()
        {
            while (PropertiesChangedQueue.TryDequeue(out string Name))
            {
                FireOnPropertiesChanged(Name);
            }
        }
        /// <summary>
        /// Runs on a timer thread, so PropertyChanged is raised from that thread rather than the UI
        /// thread.
        /// </summary>
        private void PropertyUpdateTimer_ElapsedRefresh(object sender, System.Timers.ElapsedEventArgs e)
        {
            //unregister event, turn off timer
            PropertyUpdateTimer.Enabled = false;
            PropertyUpdateTimer.Elapsed -= PropertyUpdateTimer_ElapsedRefresh;

            //push all changes in the queue
            PushPropertiesChangedQueue();
        }
        /// <summary>
        /// Raises PropertyChanged for a single name; nothing happens when there are no subscribers.
        /// </summary>
        private void FireOnPropertiesChanged(string propName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }
        #endregion

        #region Timers
        /// <summary>
        /// Redraws at most once per UpdateRate. Calls at t=0, 0.1 and 0.2 seconds work like this:
        /// the first call redraws, the second arms the timer, which fires at about 0.35 seconds,
        /// and the third is dropped because the timer is already armed. When the timer fires at
        /// 0.35 seconds, it calls back in and redraws, since more than 0.25 seconds have passed.
        /// </summary>
        public void UpdatePlot()
        {
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                // OxyPlot invalidation must happen on the UI thread, so calls from other threads,
                // including the timer callback, are marshalled there with a blocking Invoke and
                // then run again.
                Application.Current.Dispatcher.Invoke(new Action(() => UpdatePlot()));
            }
            else
            {
                #region Timer
                if (UpdateTimer.Enabled == false)
                {
                    //its been longer than referesh rate since last update. Do refresh.
                    if (DateTime.Now - LastUpdateTime > UpdateRate)
                    {
                        LastUpdateTime = DateTime.Now;
                        // Passing true makes OxyPlot re-read the series data, not only repaint, so
                        // points added since the last redraw appear.
                        Model.InvalidatePlot(true);
                    }
                    else
                    {
                        //its NOT been longer than referesh rate since last update, so set to do a refresh in the future.
                        UpdateTimer.Elapsed -= UpdateTimer_ElapsedRefresh;
                        // Detach-then-attach guarantees a single Elapsed handler, so one timer
                        // tick triggers only one redraw.
                        UpdateTimer.Elapsed += UpdateTimer_ElapsedRefresh;
                        UpdateTimer.Enabled = true;
                    }
                }
                #endregion
            }
        }
        /// <summary>
        /// Stops the timer before calling UpdatePlot so that UpdatePlot sees it disabled. By then
        /// the rate has passed, so UpdatePlot redraws instead of re-arming.
        /// </summary>
        private void UpdateTimer_ElapsedRefresh(object sender, System.Timers.ElapsedEventArgs e)
        {
            //unregister event, turn off timer
            UpdateTimer.Enabled = false;
            UpdateTimer.Elapsed -= UpdateTimer_ElapsedRefresh;

            UpdatePlot();
        }
        #endregion
        #endregion
    }

}
