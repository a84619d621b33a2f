/*
 * Keeps a rolling window of Stokes vector samples (I, Q, U, V) and shows it as OxyPlot line
 * series, with a second plot that draws the polarization ellipse of the latest sample. For the
 * newest sample it derives degree of polarization, linear and circular degree, orientation,
 * ellipticity and eccentricity, and it gives the mean and sample standard deviation of each over
 * the whole window. Each new sample enters through AddStokesVectortoChart, which trims the window,
 * appends points, updates the current values, redraws the ellipse, asks for a plot refresh and
 * then recomputes the statistics. Property-change notifications are batched in a queue and flushed
 * at most about every quarter second by a one-shot timer. Plot redraws are throttled the same way
 * and always run on the WPF dispatcher thread. The window's contents can be written out as CSV
 * records or as a PDF of the main chart.
 */
using System;
using System.ComponentModel;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using System.Windows;
using System.Timers;
using System.IO;
using FileHelpers;

namespace StokesUI.viewModels
{
   /// <summary>
   /// Bindable state behind the Stokes chart. The raw vector list and all seven time-series must
   /// grow and shrink together, because PullRecords reads them by a shared position.
   /// </summary>
   public class StokesViewModel : INotifyPropertyChanged
   {
      /// <summary>
      /// Raw vectors in arrival order, parallel to the series points. UpdateStats reads only this
      /// list, so the statistics cover exactly the visible window.
      /// </summary>
      public List<StokesVector> StokesVectorList;
      /// <summary>
      /// Raw I, Q, U, V traces; each point's X is the Index value at the time the sample was added.
      /// </summary>
      public LineSeries SeriesI;
      public LineSeries SeriesQ;
      public LineSeries SeriesU;
      public LineSeries SeriesV;
      /// <summary>
      /// Q, U and V divided by that sample's I, drawn dashed on the same axes as the raw traces.
      /// </summary>
      public LineSeries SeriesQNorm;
      public LineSeries SeriesUNorm;
      public LineSeries SeriesVNorm;
      /// <summary>
      /// Holds only the latest sample's ellipse; AddToEllipse clears and rebuilds it on every call,
      /// so it is never trimmed.
      /// </summary>
      public LineSeries SeriesEllipse;
      private bool _Normalize;
      private bool _ShowLegend;
      private double _MeanI;
      private double _MeanQ;
      private double _MeanU;
      private double _MeanV;
      private double _CurrentI;
      private double _CurrentQ;
      private double _CurrentU;
      private double _CurrentV;
      private double _StdDevI;
      private double _StdDevQ;
      private double _StdDevU;
      private double _StdDevV;
      private double _MeanDOP;
      private double _MeanDOLP;
      private double _MeanDOCP;
      private double _MeanEllipticity;
      private double _MeanOrientation;
      private double _MeanEccentricity;
      private double _CurrentDOP;
      private double _CurrentDOLP;
      private double _CurrentDOCP;
      private double _CurrentEllipticity;
      private double _CurrentOrientation;
      private double _CurrentEccentricity;
      private double _StdDevDOP;
      private double _StdDevDOLP;
      private double _StdDevDOCP;
      private double _StdDevEllipticity;
      private double _StdDevOrientation;
      private double _StdDevEccentricity;

      // Tracks when the property events were queued
      // to ensure sufficient amount of time has passed
      // between firing events.
      private DateTime PropertyLastUpdateTime;
      // Tracks when the data change triggered an
      // events queue
      private DateTime LastUpdateTime;
      /// <summary>
      /// Next X coordinate for plotted points. It keeps growing past MaxPoints so the X axis
      /// scrolls forward, and only ClearAll sets it back to 0.
      /// </summary>
      private int index = 0;
      /// <summary>
      /// Window limit. Trimming runs before each append and only when a count exceeds this value,
      /// so each list settles at MaxPoints + 1 entries (51 with the default).
      /// </summary>
      public int MaxPoints = 50;
      public int Index
      {
         get { return index; }
         set
         {
            // HasData changes only when the index crosses zero. Going from 0 to 1 or from 6 to 0
            // also queues "HasData", but going from 5 to 6 does not.
            if (index != value)
            {
               bool hasDataChanged = false;
               if (index == 0 || value == 0)
               {
                  hasDataChanged = true;
               }
               index = value;
               OnPropertyChanged("Index");
               if (hasDataChanged)
               {
                  OnPropertyChanged("HasData");
               }
            }
         }
      }

      /// <summary>
      /// Main chart model (stacked I/Q/U/V axes) and ellipse model. Both are built once in
      /// InitialSetup and are never replaced.
      /// </summary>
      public PlotModel Model { get; private set; }
      public PlotModel EllipseModel { get; private set; }
      public IPlotController Controller { get; private set; }
      public IPlotController ControllerEllipse { get; private set; }

      public bool Normalize
      {
         get { return _Normalize; }
         set
         {
            _Normalize = value;

            ToggleIntensityAxis();

            OnPropertyChanged("Normalize");
         }
      }
      public bool ShowLegend
      {
         get { return _ShowLegend; }
         set
         {
            _ShowLegend = value;

            // The legend flag is set on the model directly. UpdatePlot then redraws, throttled, so
            // the change appears on screen.
            Model.IsLegendVisible = value;

            UpdatePlot();

            OnPropertyChanged("ShowLegend");
         }
      }
      /// <summary>
      /// Like every statistic property below, the setter only queues a notification; the binding
      /// sees it when OnPropertyChanged or its timer flushes the queue.
      /// </summary>
      public double MeanI
      {
         get { return _MeanI; }
         set { _MeanI = value; OnPropertyChanged("MeanI"); }
      }
      public double MeanQ
      {
         get { return _MeanQ; }
         set { _MeanQ = value; OnPropertyChanged("MeanQ"); }
      }
      public double MeanU
      {
         get { return _MeanU; }
         set { _MeanU = value; OnPropertyChanged("MeanU"); }
      }
      public double MeanV
      {
         get { return _MeanV; }
         set { _MeanV = value; OnPropertyChanged("MeanV"); }
      }
      public double CurrentI
      {
         get { return _CurrentI; }
         set { _CurrentI = value; OnPropertyChanged("CurrentI"); }
      }
      public double CurrentQ
      {
         get { return _CurrentQ; }
         set { _CurrentQ = value; OnPropertyChanged("CurrentQ"); }
      }
      public double CurrentU
      {
         get { return _CurrentU; }
         set { _CurrentU = value; OnPropertyChanged("CurrentU"); }
      }
      public double CurrentV
      {
         get { return _CurrentV; }
         set { _CurrentV = value; OnPropertyChanged("CurrentV"); }
      }
      public double StdDevI
      {
         get { return _StdDevI; }
         set { _StdDevI = value; OnPropertyChanged("StdDevI"); }
      }
      public double StdDevQ
      {
         get { return _StdDevQ; }
         set { _StdDevQ = value; OnPropertyChanged("StdDevQ"); }
      }
      public double StdDevU
      {
         get { return _StdDevU; }
         set { _StdDevU = value; OnPropertyChanged("StdDevU"); }
      }
      public double StdDevV
      {
         get { return _StdDevV; }
         set { _StdDevV = value; OnPropertyChanged("StdDevV"); }
      }

      /// <summary>
      /// Counts the points in SeriesQ, which follows the window size. It has no backing field, so
      /// AddStokesVectortoChart and ClearAll queue "PlotCount" themselves.
      /// </summary>
      public int PlotCount
      {
         get { return SeriesQ.Points.Count; }
      }

      /// <summary>
      /// Total samples received since construction or the last ClearAll. Unlike PlotCount it is not
      /// capped by MaxPoints.
      /// </summary>
      private int _SampleCount = 0;
      public int SampleCount
      {
         get { return _SampleCount; }
         set
         {
            _SampleCount = value;
            OnPropertyChanged("SampleCount");
         }
      }

      public double MeanDOP
      {
         get { return _MeanDOP; }
         set { _MeanDOP = value; OnPropertyChanged("MeanDOP"); }
      }
      public double MeanDOLP
      {
         get { return _MeanDOLP; }
         set { _MeanDOLP = value; OnPropertyChanged("MeanDOLP"); }
      }
      public double MeanDOCP
      {
         get { return _MeanDOCP; }
         set { _MeanDOCP = value; OnPropertyChanged("MeanDOCP"); }
      }
      public double MeanEllipticity
      {
         get { return _MeanEllipticity; }
         set { _MeanEllipticity = value; OnPropertyChanged("MeanEllipticity"); }
      }
      public double MeanOrientation
      {
         get { return _MeanOrientation; }
         set { _MeanOrientation = value; OnPropertyChanged("MeanOrientation"); }
      }
      public double MeanEccentricity
      {
         get { return _MeanEccentricity; }
         set { _MeanEccentricity = value; OnPropertyChanged("MeanEccentricity"); }
      }

      public double CurrentDOP
      {
         get { return _CurrentDOP; }
         set { _CurrentDOP = value; OnPropertyChanged("CurrentDOP"); }
      }
      public double CurrentDOLP
      {
         get { return _CurrentDOLP; }
         set { _CurrentDOLP = value; OnPropertyChanged("CurrentDOLP"); }
      }
      public double CurrentDOCP
      {
         get { return _CurrentDOCP; }
         set { _CurrentDOCP = value; OnPropertyChanged("CurrentDOCP"); }
      }
      public double CurrentEllipticity
      {
         get { return _CurrentEllipticity; }
         set { _CurrentEllipticity = value; OnPropertyChanged("CurrentEllipticity"); }
      }
      public double CurrentOrientation
      {
         get { return _CurrentOrientation; }
         set { _CurrentOrientation = value; OnPropertyChanged("CurrentOrientation"); }
      }
      public double CurrentEccentricity
      {
         get { return _CurrentEccentricity; }
         set { _CurrentEccentricity = value; OnPropertyChanged("CurrentEccentricity"); }
      }

      public double StdDevDOP
      {
         get { return _StdDevDOP; }
         set { _StdDevDOP = value; OnPropertyChanged("StdDevDOP"); }
      }
      public double StdDevDOLP
      {
         get { return _StdDevDOLP; }
         set { _StdDevDOLP = value; OnPropertyChanged("StdDevDOLP"); }
      }
      public double StdDevDOCP
      {
         get { return _StdDevDOCP; }
         set { _StdDevDOCP = value; OnPropertyChanged("StdDevDOCP"); }
      }
      public double StdDevEllipticity
      {
         get { return _StdDevEllipticity; }
         set { _StdDevEllipticity = value; OnPropertyChanged("StdDevEllipticity"); }
      }
      public double StdDevOrientation
      {
         get { return _StdDevOrientation; }
         set { _StdDevOrientation = value; OnPropertyChanged("StdDevOrientation"); }
      }
      public double StdDevEccentricity
      {
         get { return _StdDevEccentricity; }
         set { _StdDevEccentricity = value; OnPropertyChanged("StdDevEccentricity"); }
      }

      /// <summary>
      /// Property names waiting to be raised. A name already waiting is not added again, so many
      /// changes in one interval become one event.
      /// </summary>
      private System.Collections.Concurrent.ConcurrentQueue<string> PropertiesChangedQueue = new System.Collections.Concurrent.ConcurrentQueue<string>();
      /// <summary>
      /// Minimum gap between immediate flushes of the notification queue.
      /// </summary>
      private TimeSpan PropertyUpdateRate = TimeSpan.FromSeconds(1.0 / 4);
      /// <summary>
      /// One-shot timer that flushes the queue when changes arrive faster than PropertyUpdateRate.
      /// </summary>
      private Timer PropertyUpdateTimer = new Timer();
      /// <summary>
      /// Minimum gap between immediate plot redraws; UpdateTimer takes over when redraw requests
      /// come sooner.
      /// </summary>
      private TimeSpan UpdateRate = TimeSpan.FromSeconds(1.0 / 4);
      private Timer UpdateTimer = new Timer();

      /// <summary>
      /// Plot models and series must exist before anything else touches the view model, because
      /// most members dereference Model or the series.
      /// </summary>
      public StokesViewModel()
      {
         InitialSetup();
         Controller = new CustomPlotController();
         ControllerEllipse = new CustomPlotController();
      }

      private void InitialSetup()
      {
         // Starting the clock at construction means any redraw asked for in the first quarter
         // second is deferred to the timer.
         LastUpdateTime = DateTime.Now;
         // AutoReset false makes both timers one-shot. The Elapsed handlers turn them off again,
         // and the next request that needs a delay turns them back on.
         UpdateTimer.AutoReset = false;
         UpdateTimer.Interval = UpdateRate.TotalMilliseconds;

         PropertyLastUpdateTime = DateTime.Now;
         PropertyUpdateTimer.AutoReset = false;
         // This interval also comes from UpdateRate; both rates are a quarter second, so the
         // values match.
         PropertyUpdateTimer.Interval = UpdateRate.TotalMilliseconds;

         SeriesI = new LineSeries();
         SeriesQ = new LineSeries();
         SeriesU = new LineSeries();
         SeriesV = new LineSeries();
         SeriesQNorm = new LineSeries();
         SeriesUNorm = new LineSeries();
         SeriesVNorm = new LineSeries();
         SeriesEllipse = new LineSeries();
         StokesVectorList = new List<StokesVector>();
         // Goes through the property, so "SampleCount" is queued at construction.
         SampleCount = 0;

         var plotmodel1 = new PlotModel
         {
            Title = "Stokes Vectors",
            PlotType = PlotType.XY,
            Background = OxyColors.White
         };
         // Cartesian plot type keeps equal scaling on both axes, so the ellipse is not stretched
         // by the control's shape.
         var plotmodel2 = new PlotModel // plotmodel2 is the polarization ellipse
         {
            PlotType = PlotType.Cartesian,
            Background = OxyColors.White
         };

         var xAxis = new LinearAxis { Position = AxisPosition.Bottom, Title = "Samples", MajorGridlineStyle = LineStyle.Solid, MinorGridlineStyle = LineStyle.Dash };
         var V = new LinearAxis { Position = AxisPosition.Left, EndPosition = .25, StartPosition = .0, Minimum = -1.1, Maximum = 1.1, Key = "axisY1", Title = "V", TitleFontWeight = 700, MajorGridlineStyle = LineStyle.Solid, MinorGridlineStyle = LineStyle.Dash };
         var U = new LinearAxis { Position = AxisPosition.Left, EndPosition = .5, StartPosition = .25, Minimum = -1.1, Maximum = 1.1, Key = "axisY2", Title = "U", TitleFontWeight = 700, MajorGridlineStyle = LineStyle.Solid, MinorGridlineStyle = LineStyle.Dash };
         var Q = new LinearAxis { Position = AxisPosition.Left, EndPosition = .75, StartPosition = .5, Minimum = -1.1, Maximum = 1.1, Key = "axisY3", Title = "Q", TitleFontWeight = 700, MajorGridlineStyle = LineStyle.Solid, MinorGridlineStyle = LineStyle.Dash };
         var I = new LinearAxis { Position = AxisPosition.Left, EndPosition = 1, StartPosition = .75, Minimum = -.1, Maximum = 1.1, Key = "axisY4", Title = "I", TitleFontWeight = 700, MajorGridlineStyle = LineStyle.Solid, MinorGridlineStyle = LineStyle.Dash };

         // Fixed range with panning off keeps the ellipse frame steady between samples.
         var xAxis_ellipse = new LinearAxis { Position = AxisPosition.Bottom, Minimum = -1.0, Maximum = 1.0, Key = "axisXE", Title = "X", MajorGridlineStyle = LineStyle.Solid, MinorGridlineStyle = LineStyle.Dash, IsPanEnabled = false };
         var yAxis_ellipse = new LinearAxis { Position = AxisPosition.Left, Minimum = -1.0, Maximum = 1.0, Key = "axisYE", Title = "Y", MajorGridlineStyle = LineStyle.Solid, MinorGridlineStyle = LineStyle.Dash, IsPanEnabled = false };

         // The order of addition matters: ToggleIntensityAxis reaches the axes by index, with 0
         // for X, 1 for V, 2 for U, 3 for Q and 4 for I.
         plotmodel1.Axes.Add(xAxis);
         plotmodel1.Axes.Add(V);
         plotmodel1.Axes.Add(U);
         plotmodel1.Axes.Add(Q);
         plotmodel1.Axes.Add(I);

         plotmodel2.Axes.Add(xAxis_ellipse);
         plotmodel2.Axes.Add(yAxis_ellipse);

         // The keys tie each series to its stacked axis; a normalized series shares the axis of
         // its raw component.
         SeriesI.YAxisKey = "axisY4";
         SeriesQ.YAxisKey = "axisY3";
         SeriesU.YAxisKey = "axisY2";
         SeriesV.YAxisKey = "axisY1";
         SeriesQNorm.YAxisKey = "axisY3";
         SeriesUNorm.YAxisKey = "axisY2";
         SeriesVNorm.YAxisKey = "axisY1";
         SeriesEllipse.XAxisKey = "axisXE";
         SeriesEllipse.YAxisKey = "axisYE";

         SeriesI.Color = OxyColors.Magenta;
         SeriesQ.Color = OxyColors.Blue;
         SeriesU.Color = OxyColors.Green;
         SeriesV.Color = OxyColors.OrangeRed;
         SeriesQNorm.Color = OxyColors.Blue;
         SeriesUNorm.Color = OxyColors.Green;
         SeriesVNorm.Color = OxyColors.OrangeRed;
         SeriesEllipse.Color = OxyColors.Crimson;

         SeriesI.Title = "I";
         SeriesQ.Title = "Q";
         SeriesU.Title = "U";
         SeriesV.Title = "V";
         // U+0302 is a combining circumflex, so these legend titles read as Q, U and V with a hat.
         SeriesQNorm.Title = "Q\u0302";
         SeriesUNorm.Title = "U\u0302";
         SeriesVNorm.Title = "V\u0302";

         SeriesQNorm.LineStyle = LineStyle.Dash;
         SeriesUNorm.LineStyle = LineStyle.Dash;
         SeriesVNorm.LineStyle = LineStyle.Dash;

         plotmodel1.Series.Add(SeriesI);
         plotmodel1.Series.Add(SeriesQ);
         plotmodel1.Series.Add(SeriesU);
         plotmodel1.Series.Add(SeriesV);
         plotmodel1.Series.Add(SeriesQNorm);
         plotmodel1.Series.Add(SeriesUNorm);
         plotmodel1.Series.Add(SeriesVNorm);
         plotmodel2.Series.Add(SeriesEllipse);

         plotmodel1.LegendTitle = "Legend";
         plotmodel1.LegendOrientation = LegendOrientation.Horizontal;
         plotmodel1.LegendPlacement = LegendPlacement.Outside;
         plotmodel1.LegendPosition = LegendPosition.BottomCenter;
         plotmodel1.LegendBackground = OxyColor.FromAColor(200, OxyColors.White);
         plotmodel1.LegendBorder = OxyColors.Black;
         // Hidden until ShowLegend is set.
         plotmodel1.IsLegendVisible = false;

         EllipseModel = plotmodel2;
         Model = plotmodel1;
      }

      /// <summary>
      /// Writes the window as FileHelpers records with a header row built from the StokesDataCSV
      /// field layout. File errors are not caught here, unlike in CreatePDF.
      /// </summary>
      internal void CreateCSV(string filename)
      {
         var fileHelperEngine = new FileHelperEngine<StokesDataCSV>();
         fileHelperEngine.HeaderText = fileHelperEngine.GetFileHeader();

         var stokesList = PullRecords();

         fileHelperEngine.WriteFile(filename, stokesList);
      }

      /// <summary>
      /// Concatenates each record's ToString in window order, adding no separator between records.
      /// </summary>
      public string RecordsToString()
      {
         var stokesList = PullRecords();

         string ans = "";
         foreach (var sv in stokesList)
         {
            ans += sv.ToString();
         }
         return ans;
      }

      /// <summary>
      /// Rebuilds export records from the plotted points rather than from StokesVectorList, so
      /// Index is the X value that was stored for each point.
      /// </summary>
      public List<StokesDataCSV> PullRecords()
      {
         var stokesList = new List<StokesDataCSV>();

         double I, Q, U, V;
         // Loops over SeriesI's count and indexes every other series at the same position, which
         // needs all seven series to have equal lengths. AddStokesVectortoChart and ClearAll keep
         // them equal.
         for (var i = 0; i < SeriesI.Points.Count; i++)
         {
            I = SeriesI.Points[i].Y;
            Q = SeriesQ.Points[i].Y;
            U = SeriesU.Points[i].Y;
            V = SeriesV.Points[i].Y;
            // Same formulas as the live values. Example: I = 1, Q = 0.6, U = 0, V = 0.8 gives DoP
            // 1, DoLP 0.6, DoCP 0.8, Orientation 0 rad, Ellipticity 0.8/1.6 = 0.5 and Eccentricity
            // sqrt(1 − 0.25) ≈ 0.866. With I = 0 the double divisions give infinity or NaN instead
            // of throwing.
            stokesList.Add(new StokesDataCSV()
            {
               Index = (int)SeriesI.Points[i].X,
               I = I, Q = Q, U = U, V = V,
               QNormalized = SeriesQNorm.Points[i].Y,
               UNormalized = SeriesUNorm.Points[i].Y,
               VNormalized = SeriesVNorm.Points[i].Y,
               DoP = Math.Pow((Math.Pow(Q, 2) + Math.Pow(U, 2) + Math.Pow(V, 2)), 0.5) / I,
               DoLP = Math.Pow((Math.Pow(Q, 2) + Math.Pow(U, 2)), 0.5) / I,
               DoCP = Math.Abs(V) / I,
               Orientation = 0.5 * Math.Atan2(U, Q),
               Ellipticity = V / (I + Math.Pow((Math.Pow(Q, 2) + Math.Pow(U, 2)), 0.5)),
               Eccentricity = Math.Pow((1 - Math.Pow((V / (I + Math.Pow((Math.Pow(Q, 2) + Math.Pow(U, 2)), 0.5))), 2)), 0.5)
            });
         }

         return stokesList;
      }


      /// <summary>
      /// Exports only the main chart, at 600 by 400, to a newly created file. Any failure is shown
      /// in a message box and is not passed to the caller.
      /// </summary>
      internal void CreatePDF(string filename)
      {
         try
         {
            using (Stream stream = File.Create(filename))
            {
               PdfExporter.Export(Model, stream, 600, 400);
            }
         }
         catch (Exception e)
         {
            MessageBox.Show(string.Format("error creating pdf, {0}", e.Message));
         }
      }

      /// <summary>
      /// Empties the window and every series, and zeroes all displayed values. Each assignment
      /// queues its notification, so the UI gets one batched update.
      /// </summary>
      internal void ClearAll()
      {
         StokesVectorList.Clear();
         SeriesI.Points.Clear();
         SeriesQ.Points.Clear();
         SeriesU.Points.Clear();
         SeriesV.Points.Clear();
         SeriesQNorm.Points.Clear();
         SeriesUNorm.Points.Clear();
         SeriesVNorm.Points.Clear();
         SeriesEllipse.Points.Clear();

         CurrentI = 0;
         CurrentQ = 0;
         CurrentU = 0;
         CurrentV = 0;
         MeanI = 0;
         MeanQ = 0;
         MeanU = 0;
         MeanV = 0;
         StdDevI = 0;
         StdDevQ = 0;
         StdDevU = 0;
         StdDevV = 0;

         CurrentDOP = 0;
         CurrentDOLP = 0;
         CurrentDOCP = 0;
         CurrentOrientation = 0;
         CurrentEllipticity = 0;
         CurrentEccentricity = 0;

         MeanDOP = 0;
         MeanDOLP = 0;
         MeanDOCP = 0;
         MeanOrientation = 0;
         MeanEllipticity = 0;
         MeanEccentricity = 0;

         StdDevDOP = 0;
         StdDevDOLP = 0;
         StdDevDOCP = 0;
         StdDevOrientation = 0;
         StdDevEllipticity = 0;
         StdDevEccentricity = 0;

         // Resetting Index also queues "HasData" when data was present, and the next sample is
         // plotted at X = 0 again.
         Index = 0;
         SampleCount = 0;

         OnPropertyChanged("PlotCount");
      }
      internal void ToggleIntensityAxis()
      {
         SeriesI.IsVisible = !SeriesI.IsVisible;

         // Axis visibility decides the layout, while the series visibility is flipped on its own,
         // so both start visible and change together.
         if (Model.Axes[4].IsAxisVisible)
         {
            Model.Axes[4].IsAxisVisible = false;

            Model.Axes[1].StartPosition = 0.0;
            Model.Axes[1].EndPosition = 0.33;

            Model.Axes[2].StartPosition = 0.33;
            Model.Axes[2].EndPosition = 0.66;

            Model.Axes[3].StartPosition = 0.66;
            Model.Axes[3].EndPosition = 1.0;
         }
         else
         {
            Model.Axes[4].IsAxisVisible = true;

            Model.Axes[1].StartPosition = 0.0;
            Model.Axes[1].EndPosition = 0.25;

            Model.Axes[2].StartPosition = 0.25;
            Model.Axes[2].EndPosition = 0.50;

            Model.Axes[3].StartPosition = 0.50;
            Model.Axes[3].EndPosition = 0.75;

            Model.Axes[4].StartPosition = 0.75;
            Model.Axes[4].EndPosition = 1.0;
         }

         UpdatePlot();
      }
      /// <summary>
      /// Redraws the ellipse for one sample as 101 points and adds two arrows showing its rotation
      /// sense.
      /// </summary>
      private void AddToEllipse(StokesVector s)
      {
         if (Normalize)
         {
            // A copy is scaled so the caller's vector and StokesVectorList keep raw values.
            s = new StokesVector { I = s.I, Q = s.Q, U = s.U, V = s.V };
            s.Q = s.Q / s.I;
            s.U = s.U / s.I;
            s.V = s.V / s.I;
            s.I = s.I / s.I;
         }

         // Only one ellipse is shown at a time, so the previous curve and its arrows are removed
         // first.
         SeriesEllipse.Points.Clear();
         EllipseModel.Annotations.Clear();

         
         int n = 100;
         // px05 is the linear polarized part L = sqrt(Q² + U²). pV is the total polarized part P =
         // sqrt(L² + V²).
         double px05 = Math.Pow(Math.Pow(s.Q, 2) + Math.Pow(s.U, 2), 0.5);
         double pV = Math.Pow(Math.Pow(px05, 2) + Math.Pow(s.V, 2), 0.5);
         // The semi-axes satisfy a² + b² = P and a² − b² = L. Example: Q = 0.6, U = 0, V = 0.8
         // gives L = 0.6 and P = 1, so a ≈ 0.894 and b ≈ 0.447.
         double a = Math.Pow(0.5 * (pV + px05), 0.5);
         double b = Math.Pow(0.5 * (pV - px05), 0.5);
         // Atan2 keeps the quadrant of (Q, U), so the tilt t covers −π/2..π/2, as Orientation
         // below does.
         double t = 0.5 * Math.Atan2(s.U, s.Q);
         DataPoint P;
         DataPoint P2 = new DataPoint(0.0, 0.0);

         // Runs from 0 to n inclusive, so the last point repeats the first and closes the curve.
         // Each point is the (a cos θ, b sin θ) ellipse rotated by t.
         for (int i = 0; i <= n; i++)
         {
            P = new DataPoint((a * Math.Cos(i * 2 * Math.PI / n) * Math.Cos(t) - b * Math.Sin(i * 2 * Math.PI / n) * Math.Sin(t)),
                              (a * Math.Cos(i * 2 * Math.PI / n) * Math.Sin(t) + b * Math.Sin(i * 2 * Math.PI / n) * Math.Cos(t)));
            SeriesEllipse.Points.Add(P);

            // Arrows are placed a quarter and three quarters of the way round, on opposite sides
            // of the ellipse.
            if (i == 25 || i == 75)
            {
               var arrow = new ArrowAnnotation
               {
                  Color = OxyColors.Black,
                  HeadLength = 4,
                  HeadWidth = 2
               };

               // The sign of V sets the arrow direction. Positive V points along increasing θ,
               // from the previous point to this one, and negative V points the other way.
               if (s.V > 0)
               {
                  arrow.StartPoint = P2;
                  arrow.EndPoint = P;
               }
               else if (s.V < 0)
               {
                  arrow.StartPoint = P;
                  arrow.EndPoint = P2;
               }
               EllipseModel.Annotations.Add(arrow);
            }
            // Remembers this point as the tail for the next arrow.
            P2 = P;
         }
      }
      /// <summary>
      /// Per-sample entry point. It trims and appends, updates the current values, redraws the
      /// ellipse, requests a redraw and then recomputes the statistics over the new window.
      /// </summary>
      public void AddStokesVectortoChart(StokesVector s)
      {
         // remove vectors and points from queue, respecting MaxPoints
         if (StokesVectorList.Count > MaxPoints)
         {
            StokesVectorList.RemoveAt(0);
         }
         // Each series is trimmed with the same rule as the list, at most one oldest entry per
         // call, so the lengths stay equal.
         if (SeriesI.Points.Count > MaxPoints)
         {
            SeriesI.Points.RemoveAt(0);
         }
         if (SeriesQ.Points.Count > MaxPoints)
         {
            SeriesQ.Points.RemoveAt(0);
         }
         if (SeriesU.Points.Count > MaxPoints)
         {
            SeriesU.Points.RemoveAt(0);
         }
         if (SeriesV.Points.Count > MaxPoints)
         {
            SeriesV.Points.RemoveAt(0);
         }
         if (SeriesQNorm.Points.Count > MaxPoints)
         {
            SeriesQNorm.Points.RemoveAt(0);
         }
         if (SeriesUNorm.Points.Count > MaxPoints)
         {
            SeriesUNorm.Points.RemoveAt(0);
         }
         if (SeriesVNorm.Points.Count > MaxPoints)
         {
            SeriesVNorm.Points.RemoveAt(0);
         }

         // All points take the current Index as X before it is incremented, so the first sample
         // after a reset sits at X = 0.
         StokesVectorList.Add(s);
         SeriesI.Points.Add(new DataPoint(Index, s.I));
         SeriesQ.Points.Add(new DataPoint(Index, s.Q));
         SeriesU.Points.Add(new DataPoint(Index, s.U));
         SeriesV.Points.Add(new DataPoint(Index, s.V));
         // Normalized points divide by this sample's I; I = 0 gives infinity or NaN points instead
         // of an exception.
         SeriesQNorm.Points.Add(new DataPoint(Index, s.Q / s.I));
         SeriesUNorm.Points.Add(new DataPoint(Index, s.U / s.I));
         SeriesVNorm.Points.Add(new DataPoint(Index, s.V / s.I));
         Index++;
         SampleCount++;

         CurrentI = s.I;
         CurrentQ = s.Q;
         CurrentU = s.U;
         CurrentV = s.V;

         // Derived values for this sample only, using the same formulas as PullRecords and
         // UpdateStats.
         CurrentDOP = Math.Pow((Math.Pow(s.Q, 2) + Math.Pow(s.U, 2) + Math.Pow(s.V, 2)), 0.5) / s.I;
         CurrentDOLP = Math.Pow((Math.Pow(s.Q, 2) + Math.Pow(s.U, 2)), 0.5) / s.I;
         CurrentDOCP = Math.Abs(s.V) / s.I;
         CurrentOrientation = s.Orientation;
         CurrentEllipticity = s.V / (s.I + Math.Pow((Math.Pow(s.Q, 2) + Math.Pow(s.U, 2)), 0.5));
         CurrentEccentricity = Math.Pow((1 - Math.Pow((s.V / (s.I + Math.Pow((Math.Pow(s.Q, 2) + Math.Pow(s.U, 2)), 0.5))), 2)), 0.5);

         // AddToEllipse rescales a copy when Normalize is on, so the stored vector stays raw.
         AddToEllipse(s);

         // PlotCount has no setter, so its change is queued here.
         OnPropertyChanged("PlotCount");

         UpdatePlot();

         // Runs last so the window already contains the new vector.
         UpdateStats();
      }

      /// <summary>
      /// Computed from Index; the Index setter queues its notification when Index leaves or returns
      /// to 0.
      /// </summary>
      public bool HasData
      {
         get { return Index != 0; }
      }

      /// <summary>
      /// Recomputes every mean and standard deviation from scratch over StokesVectorList, so the
      /// cost grows with the window size on each sample.
      /// </summary>
      private void UpdateStats()
      {
         var intensities = new List<double>();
         var intensities_Q = new List<double>();
         var intensities_U = new List<double>();
         var intensities_V = new List<double>();

         var DoP = new List<double>();
         var DoLP = new List<double>();
         var DoCP = new List<double>();
         var Orientation = new List<double>();
         var Ellipticity = new List<double>();
         var Eccentricity = new List<double>();

         foreach (var v in StokesVectorList)
         {
            intensities.Add(v.I);
            intensities_Q.Add(v.Q);
            intensities_U.Add(v.U);
            intensities_V.Add(v.V);

            // Per-vector derived values use the same formulas as the current values, so each mean
            // matches the shown current value when the window holds one sample.
            DoP.Add(Math.Pow((Math.Pow(v.Q, 2) + Math.Pow(v.U, 2) + Math.Pow(v.V, 2)), 0.5) / v.I);
            DoLP.Add(Math.Pow((Math.Pow(v.Q, 2) + Math.Pow(v.U, 2)), 0.5) / v.I);
            DoCP.Add(Math.Abs(v.V) / v.I);
            Orientation.Add(v.Orientation);
            Ellipticity.Add(v.V / (v.I + Math.Pow((Math.Pow(v.Q, 2) + Math.Pow(v.U, 2)), 0.5)));
            Eccentricity.Add(Math.Pow((1 - Math.Pow((v.V / (v.I + Math.Pow((Math.Pow(v.Q, 2) + Math.Pow(v.U, 2)), 0.5))), 2)), 0.5));
         }

         // Average throws on an empty list. This method is called only after a vector has been
         // added, so the list is never empty here.
         MeanI = intensities.Average();
         MeanQ = intensities_Q.Average();
         MeanU = intensities_U.Average();
         MeanV = intensities_V.Average();

         // With a single sample, Variance divides 0 by 0, so every standard deviation is NaN until
         // a second sample arrives.
         StdDevI = StandardDeviation(intensities);
         StdDevQ = StandardDeviation(intensities_Q);
         StdDevU = StandardDeviation(intensities_U);
         StdDevV = StandardDeviation(intensities_V);

         MeanDOP = DoP.Average();
         MeanDOLP = DoLP.Average();
         MeanDOCP = DoCP.Average();
         // A plain arithmetic mean of the angles in radians.
         MeanOrientation = Orientation.Average();
         MeanEllipticity = Ellipticity.Average();
         MeanEccentricity = Eccentricity.Average();

         StdDevDOP = StandardDeviation(DoP);
         StdDevDOLP = StandardDeviation(DoLP);
         StdDevDOCP = StandardDeviation(DoCP);
         StdDevOrientation = StandardDeviation(Orientation);
         StdDevEllipticity = StandardDeviation(Ellipticity);
         StdDevEccentricity = StandardDeviation(Eccentricity);
      }

      /// <summary>
      /// Single-pass running mean and sum of squared deviations (Welford's method). For 1, 2, 3 the
      /// mean goes 1, 1.5, 2 and M2 goes 0, 0.5, 2, giving a variance of 2/2 = 1.
      /// </summary>
      private double Variance(List<double> source)
      {
         int n = 0;
         double mean = 0;
         double M2 = 0;

         foreach (double x in source)
         {
            n++;
            double delta = x - mean;
            mean += delta / n;
            M2 += delta * (x - mean);
         }

         // Divides by n − 1 for the sample variance; one value gives NaN and an empty list gives
         // −0.
         return M2 / (n - 1);
      }
      private double StandardDeviation(List<double> source)
      {
         return Math.Sqrt(Variance(source));
      }

      public event PropertyChangedEventHandler PropertyChanged;
      /// <summary>
      /// Coalesces notifications. The name is queued, then the queue is flushed at once if no flush
      /// happened within PropertyUpdateRate; otherwise the one-shot timer is armed to flush later.
      /// </summary>
      private void OnPropertyChanged(string propName)
      {
         // Queue the PropertyChanged event so that when the update timer elapses,
         // all property queue'ed up since last update will be fired
         if (!PropertiesChangedQueue.Contains(propName))
         {
            PropertiesChangedQueue.Enqueue(propName);
         }

         // While the timer is armed, new names just join the queue and go out with its flush.
         if (!PropertyUpdateTimer.Enabled)
         {
            // An immediate flush raises the events on the caller's thread. Only this path moves
            // PropertyLastUpdateTime forward.
            if (DateTime.Now - PropertyLastUpdateTime > PropertyUpdateRate)
            {
               PropertyLastUpdateTime = DateTime.Now;
               PushPropertiesChangedQueue();
            }
            else
            {
               // Start the timer for the initial delay period
               PropertyUpdateTimer.Elapsed -= PropertyUpdateTimer_ElapsedRefresh;
               // Removing the handler before adding it keeps exactly one subscription, because
               // removing a handler that is not attached does nothing.
               PropertyUpdateTimer.Elapsed += PropertyUpdateTimer_ElapsedRefresh;
               PropertyUpdateTimer.Enabled = true;
            }
         }
      }
      /// <summary>
      /// Raises one event per queued name, including names added by other threads while it drains.
      /// </summary>
      private void PushPropertiesChangedQueue()
      {
         while (PropertiesChangedQueue.TryDequeue(out string Name))
         {
            FireOnPropertiesChanged(Name);
         }
      }
      /// <summary>
      /// Runs on a thread-pool thread, since the timer has no synchronizing object, so these events
      /// may not arrive on the UI thread.
      /// </summary>
      private void PropertyUpdateTimer_ElapsedRefresh(Object sender, ElapsedEventArgs e)
      {
         // Stop the timer first, the events we fire here
         // will anyway be the latest, and they should not cause
         // an overflow. (assuming event handlers are reliable)
         PropertyUpdateTimer.Enabled = false;
         // The handler is detached after each tick and added again when the timer is next armed.
         PropertyUpdateTimer.Elapsed -= PropertyUpdateTimer_ElapsedRefresh;
         PushPropertiesChangedQueue();
      }
      /// <summary>
      /// Copy-free null check; a handler removed between the check and the call is not guarded
      /// against here.
      /// </summary>
      private void FireOnPropertiesChanged(string propName)
      {
         if (PropertyChanged != null)
         {
            PropertyChanged(this, new PropertyChangedEventArgs(propName));
         }
      }

      /// <summary>
      /// Throttled redraw of both models. Calls from other threads are sent to the WPF dispatcher
      /// with a blocking Invoke, so the models are only invalidated on the UI thread.
      /// </summary>
      public void UpdatePlot()
      {
         if (!Application.Current.Dispatcher.CheckAccess())
         {
            Application.Current.Dispatcher.Invoke(() => UpdatePlot());
         }
         else
         {
            if (!UpdateTimer.Enabled)
            {
               // Redraws at once if the last redraw was more than a quarter second ago; otherwise
               // it arms the one-shot timer so bursts of samples collapse into one deferred
               // redraw.
               if (DateTime.Now - LastUpdateTime > UpdateRate)
               {
                  LastUpdateTime = DateTime.Now;

                  // Passing true makes OxyPlot re-read the series data, not only repaint.
                  EllipseModel.InvalidatePlot(true);
                  Model.InvalidatePlot(true);
               }
               else
               {
                  // Start the timer for the initial delay period
                  UpdateTimer.Elapsed -= UpdateTimer_ElapsedRefresh;
                  UpdateTimer.Elapsed += UpdateTimer_ElapsedRefresh;
                  UpdateTimer.Enabled = true;
               }
            }
         }
      }
      /// <summary>
      /// Called on a thread-pool thread. UpdatePlot then moves the work to the dispatcher.
      /// </summary>
      private void UpdateTimer_ElapsedRefresh(Object sender, ElapsedEventArgs e)
      {
         // Stop the timer first, the events we fire here
         // will anyway be the latest, and they should not cause
         // an overflow. (assuming event handlers are reliable)
         UpdateTimer.Enabled = false;
         // The timer is disabled before UpdatePlot runs so the Enabled check there lets the redraw
         // through. If the quarter second has still not quite passed, the timer is simply armed
         // again.
         UpdateTimer.Elapsed -= UpdateTimer_ElapsedRefresh;
         UpdatePlot();
      }
   }
}
