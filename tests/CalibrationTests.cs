/*
 * Checks the Nelder–Mead minimizer on a bowl, on a flat plateau and with extra fixed arguments
 * appended after the variables. Also checks that the parameter collection reads and writes values
 * by name and that an edited cell's text is parsed.
 */
using MathNet.Numerics.LinearAlgebra;
using StokesUI.Calibration;
using StokesUI.Utilities;
using System;
using Xunit;

namespace StokesUI.Tests
{
    public class OptimizerNelderMeadTests
    {
        [Fact]
        public void FminReachesTheMinimum()
        {
            // The minimum is 0 at (3, −1), and the search starts from the zero vector.
            Func<Vector<double>, double> Bowl = x => Math.Pow(x[0] - 3, 2) + 10 * Math.Pow(x[1] + 1, 2);

            OptimizerNelderMead.MinimizerResults Result = new OptimizerNelderMead().fmin(Bowl, Vector<double>.Build.Dense(2));

            Assert.Equal(3, Result.Result[0], 3);
            Assert.Equal(-1, Result.Result[1], 3);
            Assert.True(Result.FMin < 1e-6);
        }

        /// <summary>
        /// Away from its minimum the function is flat, so reflection and contraction fail and
        /// every step shrinks the simplex toward the best vertex.
        /// </summary>
        [Fact]
        public void ShrinkStepsKeepTheBestVertex()
        {
            // The start point is already the only point with value 0.
            Func<Vector<double>, double> Plateau = x => x[0] == 1 && x[1] == 2 ? 0 : 1;

            OptimizerNelderMead.MinimizerResults Result = new OptimizerNelderMead().fmin(Plateau, Vector<double>.Build.DenseOfArray(new double[] { 1, 2 }));

            Assert.Equal(new double[] { 1, 2 }, Result.Result.ToArray());
            Assert.Equal(0, Result.FMin);
        }

        [Fact]
        public void ExtraArgumentsReachTheFunctionAfterTheVariables()
        {
            // The function sees three components: the one variable x[0], then Args as x[1] = 5 and
            // x[2] = 0. Its minimum is therefore at x[0] = 5.
            Func<Vector<double>, double> Distance = x => Math.Pow(x[0] - x[1], 2) + Math.Pow(x[2], 2);
            Vector<double> Args = Vector<double>.Build.DenseOfArray(new double[] { 5, 0 });

            OptimizerNelderMead.MinimizerResults Result = new OptimizerNelderMead().fmin(Distance, Vector<double>.Build.Dense(1, 1), Args);

            // The result holds only the variables, so it has one element.
            Assert.Equal(5, Assert.Single(Result.Result), 3);
        }
    }

    public class ObservableKeyValueCollectionTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test starts from these two
        /// entries.
        /// </summary>
        private readonly ObservableKeyValueCollection Parameters = new ObservableKeyValueCollection
        {
            new OnPropertyChangeKeyValue("Wavelength", 630, "F0"),
            new OnPropertyChangeKeyValue("High setpoint", 2000, "F0"),
        };

        [Fact]
        public void ParametersAreReadAndSetByName()
        {
            Parameters["High setpoint"] = 3500;

            Assert.Equal(3500, Parameters["High setpoint"]);
            Assert.Equal(630, Parameters["Wavelength"]);
            // The "F0" format prints 3500 with no decimals.
            Assert.Equal("3500", Parameters[1].ValueString);
        }

        [Fact]
        public void MissingNameReadsNaNAndIsNotAdded()
        {
            // Setting an unknown name is ignored rather than adding an entry.
            Parameters["Samples"] = 16;

            Assert.True(double.IsNaN(Parameters["Samples"]));
            Assert.Equal(2, Parameters.Count);
        }

        /// <summary>
        /// ValueString is the editable cell of the calibration window: text that parses sets the
        /// value, other text leaves it.
        /// </summary>
        [Fact]
        public void EditedCellTextSetsTheValueOnlyWhenItParses()
        {
            Parameters[0].ValueString = "532";
            Parameters[1].ValueString = "high";

            Assert.Equal(532, Parameters["Wavelength"]);
            Assert.Equal(2000, Parameters["High setpoint"]);
        }
    }
}
