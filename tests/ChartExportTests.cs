/*
 * Fills the IvP, Hall and Stokes view models with known samples and checks the chart points, the
 * running statistics, and the CSV and clipboard text that InterfaceViewModel exports for the
 * selected chart. Each test writes to its own temporary file, which is deleted in Dispose.
 */
using OxyPlot;
using OxyPlot.Series;
using StokesUI.viewModels;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace StokesUI.Tests
{
    public class ChartExportTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets a fresh file and fresh view
        /// models.
        /// </summary>
        private readonly string FileName = Path.GetTempFileName();
        private readonly StokesViewModel StokesView = new StokesViewModel();
        private readonly IvPViewModel IvPView = new IvPViewModel();
        private readonly HallViewModel HallView = new HallViewModel();
        private readonly InterfaceViewModel InterfaceView;

        public ChartExportTests()
        {
            InterfaceView = new InterfaceViewModel(StokesView, IvPView, HallView);
        }

        public void Dispose()
        {
            File.Delete(FileName);
        }

        [Fact]
        public void IvPSamplesAreChartedWithTheirStatisticsAndExported()
        {
            // P is charted as X = 2πP, so 0.25 gives π/2. The intensities 1000, 3000 and 2000 have
            // mean 2000; their squared deviations sum to 2,000,000, which divided by n − 1 = 2
            // gives a standard deviation of 1000.
            IvPView.AddIvPVectortoChart(new IvPVector { I = 1000, P = 0f });
            IvPView.AddIvPVectortoChart(new IvPVector { I = 3000, P = 0.25f });
            IvPView.AddIvPVectortoChart(new IvPVector { I = 2000, P = 0.5f });

            Assert.Equal(Math.PI / 2, IvPView.SeriesIntensity.Points[1].X, 12);
            Assert.Equal(1000, IvPView.Min);
            Assert.Equal(3000, IvPView.Max);
            Assert.Equal(2000, IvPView.Mean, 12);
            Assert.Equal(1000, IvPView.StdDev, 9);
            Assert.Equal(3, IvPView.Index);

            InterfaceView.ChartIndex = 1;
            InterfaceView.CreateCSV(FileName);

            // Each row holds the index, the intensity and the charted X, printed with '.' as the
            // decimal separator.
            string[] Expected = { "0,1000,0", "1,3000,1.5707963267948966", "2,2000,3.141592653589793" };
            Assert.Equal(Expected, File.ReadAllLines(FileName));
            // RecordsToString joins the same rows with "\n" and ends with one more "\n".
            Assert.Equal(string.Join("\n", Expected) + "\n", InterfaceView.RecordsToString());
        }

        [Fact]
        public void IvPTrimDropsTheOldestPointAndTheStatisticsFollowTheRest()
        {
            // With MaxPoints 2, four samples leave three points: 4000 is dropped as the oldest.
            IvPView.MaxPoints = 2;
            foreach (int Intensity in new[] { 4000, 100, 200, 300 })
            {
                IvPView.AddIvPVectortoChart(new IvPVector { I = Intensity, P = 0.1f });
            }

            Assert.Equal(new double[] { 100, 200, 300 }, IvPView.SeriesIntensity.Points.Select(p => p.Y));
            Assert.Equal(300, IvPView.Max);
            Assert.Equal(100, IvPView.Min);
            // The statistics cover only 100, 200 and 300: mean 200, sample deviation 100. Index
            // still counts all four samples.
            Assert.Equal(100, IvPView.StdDev, 9);
            Assert.Equal(4, IvPView.Index);
        }

        [Fact]
        public void HallSamplesAreExportedWithNegativeBeforePositiveColumns()
        {
            HallView.AddHallVectortoChart(new HallVector { H0 = 1.5f, H1 = 2.5f, H1_neg = 1, H0_neg = 2, H1_pos = 3, H0_pos = 4 });
            HallView.AddHallVectortoChart(new HallVector { H0 = 0.5f, H1 = 3f, H1_neg = 0, H0_neg = 1, H1_pos = 1, H0_pos = 0 });

            InterfaceView.ChartIndex = 2;
            InterfaceView.CreateCSV(FileName);

            // The columns are index, H0, H1, then H0_neg, H0_pos, H1_neg, H1_pos; the first row
            // reads H0_neg = 2, H0_pos = 4, H1_neg = 1, H1_pos = 3.
            string[] Expected = { "0,1.5,2.5,2,4,1,3", "1,0.5,3,1,0,0,1" };
            Assert.Equal(Expected, File.ReadAllLines(FileName));
            Assert.Equal(string.Join("\n", Expected) + "\n", InterfaceView.RecordsToString());
        }

        [Fact]
        public void HallTrimKeepsTheRunningXButExportIndexRestarts()
        {
            // With MaxPoints 1, three samples leave two: the one with H0 = 0 is dropped.
            HallView.MaxPoints = 1;
            for (int i = 0; i < 3; i++)
            {
                HallView.AddHallVectortoChart(new HallVector { H0 = i });
            }

            // The chart X keeps counting from the first sample, while the exported Index restarts
            // at 0.
            Assert.Equal(new double[] { 1, 2 }, HallView.SeriesH1_pos.Points.Select(p => p.X));
            Assert.Equal(new[] { 0, 1 }, HallView.PullRecords().Select(r => r.Index));
            Assert.Equal(new double[] { 1, 2 }, HallView.PullRecords().Select(r => r.H0));
        }

        /// <summary>
        /// AddStokesVectortoChart redraws through the WPF dispatcher, so the series are filled as
        /// that method fills them.
        /// </summary>
        [Fact]
        public void StokesSamplesAreExportedWithHeaderAndDerivedColumns()
        {
            StokesVector s = new StokesVector { I = 2, Q = 1.2, U = 0, V = 1.6 };
            StokesView.SeriesI.Points.Add(new DataPoint(7, s.I));
            StokesView.SeriesQ.Points.Add(new DataPoint(7, s.Q));
            StokesView.SeriesU.Points.Add(new DataPoint(7, s.U));
            StokesView.SeriesV.Points.Add(new DataPoint(7, s.V));
            StokesView.SeriesQNorm.Points.Add(new DataPoint(7, s.Q / s.I));
            StokesView.SeriesUNorm.Points.Add(new DataPoint(7, s.U / s.I));
            StokesView.SeriesVNorm.Points.Add(new DataPoint(7, s.V / s.I));

            InterfaceView.ChartIndex = 0;
            InterfaceView.CreateCSV(FileName);

            string[] Lines = File.ReadAllLines(FileName);
            Assert.Equal(2, Lines.Length);
            Assert.Equal("Index,I,Q,U,V,QNormalized,UNormalized,VNormalized,DoP,DoLP,DoCP,Orientation,Ellipticity,Eccentricity", Lines[0]);
            double[] Row = Lines[1].Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            // Index 7, then I, Q, U, V, then Q/I = 0.6, U/I = 0 and V/I = 0.8. DoP is √(1.2² +
            // 1.6²) / 2 = 1, DoLP is 0.6 and DoCP is 0.8. With U = 0 and Q > 0 the orientation is
            // 0, and the eccentricity is √(1 − 0.5²).
            double[] Expected = { 7, 2, 1.2, 0, 1.6, 0.6, 0, 0.8, 1, 0.6, 0.8, 0, 0.5, Math.Sqrt(0.75) };
            Assert.Equal(Expected.Length, Row.Length);
            for (int i = 0; i < Expected.Length; i++)
            {
                Assert.Equal(Expected[i], Row[i], 12);
            }
        }

        [Fact]
        public void NoChartSelectedCopiesNothing()
        {
            IvPView.AddIvPVectortoChart(new IvPVector { I = 1000, P = 0f });

            // ChartIndex keeps the value set by the constructor, which selects no chart, so there
            // is nothing to copy even though IvP data exist.
            Assert.Null(InterfaceView.RecordsToString());
        }
    }
}
