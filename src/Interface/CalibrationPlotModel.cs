/*
 * Draws live calibration data on one OxyPlot model split into a grid of sub-plots, with one Y axis
 * per row and one X axis per column, each addressed by a generated key. Callers first create named
 * series with CreateWaveform, CreateHorizontal or CreateVertical, then move or append to them by
 * the same key. Every point change happens under the model's SyncRoot and ends in Update, which
 * refreshes at most once per UpdateRate. Callers on other threads are marshalled onto the WPF
 * dispatcher, and refreshes that come too soon are deferred to a one-shot timer.
 */
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;

using System;
using System.Collections.Generic;
using System.Linq;

namespace StokesUI.Interface
{
    public class CalibrationPlotModel : PlotModel
    {
        /// <summary>
        /// Palette for new series, handed out in order by CreateLineSeries and wrapping back to the
        /// first entry after the last one.
        /// </summary>
        static string[] ColorValues = new string[] { "#FFFF0000", "#FF00FF00", "#FF0000FF", "#FF70AA00", "#FFFF00FF", "#FF00FFFF", "#FF000000", "#FF800000", "#FF008000", "#FF000080", "#FF808000", "#FF800080", "#FF008080", "#FF808080", "#FFC00000", "#FF00C000", "#FF0000C0", "#FFC0C000", "#FFC000C0", "#FF00C0C0", "#FFC0C0C0", "#FF400000", "#FF004000", "#FF000040", "#FF404000", "#FF400040", "#FF004040", "#FF404040", "#FF200000", "#FF002000", "#FF000020", "#FF202000", "#FF200020", "#FF002020", "#FF202020", "#FF600000", "#FF006000", "#FF000060", "#FF606000", "#FF600060", "#FF006060", "#FF606060", "#FFA00000", "#FF00A000", "#FF0000A0", "#FFA0A000", "#FFA000A0", "#FF00A0A0", "#FFA0A0A0", "#FFE00000", "#FF00E000", "#FF0000E0", "#FFE0E000", "#FFE000E0", "#FF00E0E0", "#FFE0E0E0" };
        /// <summary>
        /// Position of the next palette entry; shared by all series kinds, so colours follow
        /// creation order across waveforms and marker lines alike.
        /// </summary>
        int ColorIndex = 0;

        /// <summary>
        /// Axis keys "Y0".."Yn-1" by row and "X0".."Xn-1" by column; series pick their sub-plot by
        /// linking to one key of each.
        /// </summary>
        string[] YAxisKeys;
        string[] XAxisKeys;

        LinearAxis[] YAxes;
        LinearAxis[] XAxes;

        int NumberOfRows = 1;
        int NumberOfColumns = 1;
        /// <summary>
        /// Time of the last real refresh, read by Update to decide whether to refresh now or defer.
        /// </summary>
        DateTime LastUpdateTime;
        TimeSpan UpdateRate = TimeSpan.FromSeconds(0.25);
        /// <summary>
        /// One-shot timer (AutoReset is off) that carries a deferred refresh; while it is enabled,
        /// further Update calls are dropped because its pending refresh will pick up their changes.
        /// </summary>
        System.Timers.Timer UpdateTimer = new System.Timers.Timer();

        /// <summary>
        /// Series by caller key, one dictionary per kind, so the Clear methods can reset each kind
        /// separately; a key may appear only once within each dictionary.
        /// </summary>
        Dictionary<string, LineSeries> WaveformLineSeries = new Dictionary<string, LineSeries>();
        Dictionary<string, LineSeries> HorizontalLineSeries = new Dictionary<string, LineSeries>();
        Dictionary<string, LineSeries> VerticalLineSeries = new Dictionary<string, LineSeries>();

        /// <summary>
        /// With DivideRows or DivideColumns false, every axis of that direction spans the whole
        /// plot area, so the sub-plots overlap instead of tiling.
        /// </summary>
        public CalibrationPlotModel(int NumberOfPlotColumns, int NumberOfPlotRows, bool DivideColumns = true, bool DivideRows = true)
        {
            NumberOfRows = NumberOfPlotRows;
            NumberOfColumns = NumberOfPlotColumns;

            Title = "";
            LegendPlacement = LegendPlacement.Outside;
            LegendPosition = LegendPosition.BottomCenter;
            LegendOrientation = LegendOrientation.Horizontal;

            LastUpdateTime = DateTime.Now;
            UpdateTimer.AutoReset = false;
            UpdateTimer.Interval = UpdateRate.TotalMilliseconds;

            LegendBorderThickness = 0.0;


            ColorIndex = 0;
            YAxisKeys = new string[NumberOfRows];
            YAxes = new LinearAxis[NumberOfRows];
            for (int Row = 0; Row < NumberOfRows; Row++)
            {
                YAxisKeys[Row] = "Y" + Row.ToString();
                double StartPosition = 0;
                double EndPosition = 1;
                if (DivideRows == true)
                {
                    // Rows are numbered from the top: with 2 rows, row 0 gets 1-1/2=0.5 to 1-0/2=1
                    // (upper half) and row 1 gets 0 to 0.5.
                    StartPosition = 1.0 - ((double)(Row + 1) / ((double)NumberOfRows));
                    EndPosition = 1.0 - ((double)(Row) / ((double)NumberOfRows));
                }
                YAxes[Row] = CreateYAxis(YAxisKeys[Row], StartPosition, EndPosition);
                Axes.Add(YAxes[Row]);
            }
            XAxisKeys = new string[NumberOfColumns];
            XAxes = new LinearAxis[NumberOfColumns];
            for (int Column = 0; Column < NumberOfColumns; Column++)
            {
                XAxisKeys[Column] = "X" + Column.ToString();
                double StartPosition = 0;
                double EndPosition = 1;
                if (DivideColumns == true)
                {
                    // Columns are numbered from the left: with 3 columns, column 1 gets 1/3 to 2/3
                    // of the width.
                    StartPosition = ((double)(Column) / ((double)NumberOfColumns));
                    EndPosition = ((double)(Column+1) / ((double)NumberOfColumns));
                }
                XAxes[Column] = CreateXAxis(XAxisKeys[Column], StartPosition, EndPosition);
                Axes.Add(XAxes[Column]);
            }
            // No series exist yet, so this only issues Update calls, which need a running WPF
            // Application for its dispatcher.
            Clear();
        }

        public void Clear()
        {
            ClearWaveform();
            ClearHorizontal();
            ClearVertical();
        }
        /// <summary>
        /// Silently ignores unknown keys and leaves the refresh to the next Update from another
        /// call.
        /// </summary>
        public void ClearWaveform(string Key)
        {
            if (WaveformLineSeries.Keys.Contains(Key))
            {
                lock (SyncRoot)
                {
                    WaveformLineSeries[Key].Points.Clear();
                }
            }
        }
        public void ClearWaveform()
        {
            // Keys are copied to a list first so the loop indexes a fixed snapshot rather than
            // enumerating the dictionary.
            List<string > Keys = WaveformLineSeries.Keys.ToList();
            lock (SyncRoot)
            {
                for (int i = 0; i < Keys.Count; i++)
                {
                    WaveformLineSeries[Keys[i]].Points.Clear();
                }
            }
            Update();
        }
        public void ClearHorizontal()
        {
            List<string> Keys = HorizontalLineSeries.Keys.ToList();
            lock (SyncRoot)
            {
                for (int i = 0; i < Keys.Count; i++)
                {
                    HorizontalLineSeries[Keys[i]].Points.Clear();
                }
            }
            Update();
        }
        public void ClearVertical()
        {
            List<string> Keys = VerticalLineSeries.Keys.ToList();
            lock (SyncRoot)
            {
                for (int i = 0; i < Keys.Count; i++)
                {
                    VerticalLineSeries[Keys[i]].Points.Clear();
                }
            }
            Update();
        }

        /// <summary>
        /// XPlot and YPlot are column and row indexes into the axis-key arrays; an out-of-range
        /// index throws. Key is also the legend title, and a repeated key makes Dictionary.Add
        /// throw before the series reaches the plot.
        /// </summary>
        public void CreateWaveform(string Key, int XPlot, int YPlot, bool UseDots = false)
        {
            LineSeries lineSeries = CreateLineSeries(XAxisKeys[XPlot], YAxisKeys[YPlot], Key, UseDots);

            WaveformLineSeries.Add(Key, lineSeries);
            Series.Add(lineSeries);
            Update();
        }
        /// <summary>
        /// Draws a two-point segment at x = Level from YStart to YStop in data units of the chosen
        /// sub-plot.
        /// </summary>
        public void CreateVertical(string Key, int XPlot, int YPlot, double Level, double YStart, double YStop)
        {
            LineSeries lineSeries = CreateLineSeries(XAxisKeys[XPlot], YAxisKeys[YPlot], Key);

            VerticalLineSeries.Add(Key, lineSeries);
            lineSeries.Points.Add(new DataPoint(Level, YStart));
            lineSeries.Points.Add(new DataPoint(Level, YStop));

            Series.Add(lineSeries);
            Update();
        }
        /// <summary>
        /// XStart and XStop are data values on the X axis, not fractions of the plot width.
        /// </summary>
        public void CreateHorizontal(string Key, int XPlot, int YPlot, double Level, double XStart = 0, double XStop = 1)
        {
            LineSeries lineSeries = CreateLineSeries(XAxisKeys[XPlot], YAxisKeys[YPlot], Key);

            HorizontalLineSeries.Add(Key, lineSeries);
            lineSeries.Points.Add(new DataPoint(XStart, Level));
            lineSeries.Points.Add(new DataPoint(XStop, Level));

            Series.Add(lineSeries);
            Update();
        }

        /// <summary>
        /// Replaces both end points rather than editing them so the segment keeps exactly two
        /// points; an unknown key throws KeyNotFoundException.
        /// </summary>
        public void SetVertical(string Key, double Level, double YStart, double YStop)
        {
            lock (SyncRoot)
            {
                VerticalLineSeries[Key].Points.Clear();
                VerticalLineSeries[Key].Points.Add(new DataPoint(Level, YStart));
                VerticalLineSeries[Key].Points.Add(new DataPoint(Level, YStop));
            }
            Update();
        }
        public void SetHorizontal(string Key, double Level, double XStart = 0, double XStop = 1)
        {
            lock (SyncRoot)
            {
                HorizontalLineSeries[Key].Points.Clear();
                HorizontalLineSeries[Key].Points.Add(new DataPoint(XStart, Level));
                HorizontalLineSeries[Key].Points.Add(new DataPoint(XStop, Level));
            }
            Update();
        }

        public void WaveformAdd(string Key, double XAxisValue, double YAxisValue)
        {
            DataPoint dataPoint = new DataPoint(XAxisValue, YAxisValue);

            lock (SyncRoot)
            {
                WaveformLineSeries[Key].Points.Add(dataPoint);
            }
            Update();
        }

        /// <summary>
        /// Pairs values by index over the length of XAxisValues, and refreshes once after the whole
        /// batch rather than per point.
        /// </summary>
        public void WaveformAdd(string Key, double[] XAxisValues, double[] YAxisValues)
        {
            lock (SyncRoot)
            {
                for (int i = 0; i < XAxisValues.Length; i++)
                {
                    DataPoint dataPoint = new DataPoint(XAxisValues[i], YAxisValues[i]);
                    WaveformLineSeries[Key].Points.Add(dataPoint);
                }
            }
            Update();
        }



        /// <summary>
        /// Dots mode hides the connecting line and draws size-3 circles in the series colour, for
        /// scattered samples.
        /// </summary>
        private LineSeries CreateLineSeries(string XAxisKey, string YAxisKey, string LineTitle, bool UseDots = false)
        {
            LineSeries lineSeries = new LineSeries();
            lineSeries.XAxisKey = XAxisKey;
            lineSeries.YAxisKey = YAxisKey;
            lineSeries.Title = LineTitle;

            lineSeries.Color = OxyColor.Parse(ColorValues[ColorIndex]);
            if (UseDots == true)
            {
                lineSeries.MarkerFill = lineSeries.Color;
                lineSeries.LineStyle = LineStyle.None;                
                lineSeries.MarkerStroke = lineSeries.Color;
                lineSeries.MarkerType = MarkerType.Circle;
                lineSeries.MarkerSize = 3;
            }



            ColorIndex++;
            if (ColorIndex >= ColorValues.Count())
            {
                ColorIndex = 0;
            }

            return lineSeries;
        }

        private static LinearAxis CreateYAxis(string AxisKey, double StartPosition, double EndPosition)
        {
            LinearAxis linearAxis = new LinearAxis();
            linearAxis.Position = AxisPosition.Left;
            linearAxis.StartPosition = StartPosition;
            linearAxis.EndPosition = EndPosition;
            // NaN limits leave the axis range to OxyPlot's automatic scaling from the data.
            linearAxis.Minimum = double.NaN;
            linearAxis.Maximum = double.NaN;
            linearAxis.Key = AxisKey;
            linearAxis.MajorGridlineStyle = LineStyle.Solid;
            linearAxis.MinorGridlineStyle = LineStyle.Dash;
            return linearAxis;
        }
        private static LinearAxis CreateXAxis(string AxisKey, double StartPosition, double EndPosition)
        {
            LinearAxis linearAxis = new LinearAxis();
            linearAxis.Position = AxisPosition.Bottom;
            linearAxis.StartPosition = StartPosition;
            linearAxis.EndPosition = EndPosition;
            linearAxis.Minimum = double.NaN;
            linearAxis.Maximum = double.NaN;
            linearAxis.Key = AxisKey;
            linearAxis.MajorGridlineStyle = LineStyle.Solid;
            linearAxis.MinorGridlineStyle = LineStyle.Dash;
            return linearAxis;
        }

        /// <summary>
        /// Throttle example: a call at t=0 refreshes, a call at t=0.1 arms the timer, a call at
        /// t=0.2 is dropped, and the timer fires at about t=0.35, where 0.35 &gt; 0.25 so that
        /// refresh happens.
        /// </summary>
        public void Update()
        {
            System.Windows.Threading.Dispatcher dispatchObject = System.Windows.Application.Current.Dispatcher;

            if (dispatchObject.CheckAccess() == false)
            {
                // Timer callbacks and data threads arrive here off the UI thread; the call blocks
                // until the dispatcher has run Update there.
                dispatchObject.Invoke(new Action(() => Update()));
            }
            else
            {
                if (UpdateTimer.Enabled == false)
                {
                    if (DateTime.Now - LastUpdateTime > UpdateRate)
                    {
                        LastUpdateTime = DateTime.Now;
                        // Passing true makes OxyPlot re-read series data, not only redraw.
                        InvalidatePlot(true);
                    }
                    else
                    {
                        // Removing before adding keeps exactly one handler attached, so a deferred
                        // refresh runs once.
                        UpdateTimer.Elapsed -= UpdateTimer_ElapsedRefresh;
                        UpdateTimer.Elapsed += UpdateTimer_ElapsedRefresh;
                        UpdateTimer.Enabled = true;
                    }
                }
            }
        }
        private void UpdateTimer_ElapsedRefresh(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Disabling first is required: Update only refreshes when the timer is not enabled, so
            // otherwise the deferred refresh would be skipped.
            UpdateTimer.Enabled = false;
            UpdateTimer.Elapsed -= UpdateTimer_ElapsedRefresh;
            Update();
        }
    }
}
