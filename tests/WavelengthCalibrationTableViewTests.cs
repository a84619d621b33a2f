/*
 * Checks how WavelengthCalibrationTableView shows a device table and how it treats added or edited
 * rows. Rows are sorted by wavelength and capped at nine; a new entry within 1 nm of a kept row
 * replaces it; a changed wavelength resorts the rows. The casts copy the rows back to the plain
 * types.
 */
using StokesUI.Interface;
using System.Linq;
using Xunit;

namespace StokesUI.Tests
{
    public class WavelengthCalibrationTableViewTests
    {
        private static WavelengthCalibrationTable Table(params double[] Wavelengths)
        {
            WavelengthCalibrationTable Result = new WavelengthCalibrationTable();
            foreach (double Wavelength in Wavelengths)
            {
                // Angle is the wavelength divided by 1000, so each row's angle identifies it (630
                // gives 0.63).
                Result.Add(new WavelengthCalibration { Wavelength = Wavelength, Angle = Wavelength / 1000, Retardance = 1.5, PolarizationLeakage = 0.01, DCOffset = 0.002 });
            }
            return Result;
        }

        [Fact]
        public void TableFromTheDeviceIsShownSortedAndAtMostNineRows()
        {
            // From eleven entries the view keeps the lowest nine after sorting, so 900 and 1000
            // are left out.
            WavelengthCalibrationTableView View = new WavelengthCalibrationTableView(Table(900, 450, 1000, 500, 630, 400, 700, 800, 550, 600, 750));

            Assert.Equal(new double[] { 400, 450, 500, 550, 600, 630, 700, 750, 800 }, View.Select(Row => Row.Wavelength));
            Assert.Equal(0.63, View[5].Angle);
            Assert.All(View, Row => Assert.True(Row.Keep && Row.FromInstrument));
        }

        [Fact]
        public void AddedEntryWithin1nmReplacesTheKeptRowAndTakesItsPlace()
        {
            WavelengthCalibrationTableView View = new WavelengthCalibrationTableView(Table(700, 532, 630));

            // 630.5 lies within 1 nm of 630, so the 630 row loses Keep and the new row sits after
            // it. Three of the four rows stay kept.
            View.Add(new WavelengthCalibration { Wavelength = 630.5, Retardance = 1.6 });

            Assert.Equal(new double[] { 532, 630, 630.5, 700 }, View.Select(Row => Row.Wavelength));
            Assert.False(View[1].Keep);
            Assert.True(View[2].Keep);
            Assert.False(View[2].FromInstrument);
            Assert.Equal(3, View.KeepCount);
        }

        [Fact]
        public void EntryExactly1nmAwayLeavesTheRowKept()
        {
            WavelengthCalibrationTableView View = new WavelengthCalibrationTableView(Table(630));

            // A gap of exactly 1 nm does not count as a match, so both rows stay kept.
            View.Add(new WavelengthCalibration { Wavelength = 631 });

            Assert.Equal(2, View.KeepCount);
        }

        [Fact]
        public void EditedWavelengthResortsTheRows()
        {
            WavelengthCalibrationTableView View = new WavelengthCalibrationTableView(Table(532, 630));
            // A default entry has wavelength 0, so it sorts first and becomes View[0].
            View.Add(new WavelengthCalibration());

            View[0].Wavelength = 850;

            Assert.Equal(new double[] { 532, 630, 850 }, View.Select(Row => Row.Wavelength));
        }

        [Fact]
        public void CastsCopyEveryRowAndItsValuesBack()
        {
            WavelengthCalibrationTableView View = new WavelengthCalibrationTableView(Table(630, 532));
            // View[0] is the 532 row after sorting; clearing Keep does not remove it from the cast
            // below.
            View[0].Keep = false;

            WavelengthCalibrationTable Back = (WavelengthCalibrationTable)View;
            WavelengthCalibration Row = (WavelengthCalibration)View[1];

            Assert.Equal(new double[] { 532, 630 }, Back.Select(Entry => Entry.Wavelength));
            // Assert.Equal compares with Equals, so Back[1] must carry the same values as a fresh
            // 630 entry.
            Assert.Equal(Table(630)[0], Back[1]);
            Assert.Equal(Table(630)[0], Row);
        }
    }
}
