/*
 * Checks StokesVector's lab-frame corrections (mirroring the orientation, flipping the circular
 * sign, rotating Q and U) and the polarization figures derived from the result. These include the
 * quadrant handling of the orientation and what a zero intensity yields.
 */
using System;
using Xunit;

namespace StokesUI.Tests
{
    public class StokesVectorTests
    {
        /// <summary>
        /// The main window's lab frame: inverted direction and circular sign, reference angle 22.5
        /// degrees of orientation, so Q and U turn by 45 degrees. Inverting the direction mirrors
        /// the orientation and keeps DOLP.
        /// </summary>
        [Fact]
        public void LabFrameCorrectedVectorGivesItsPolarizationFigures()
        {
            // An unchanged copy, used as the reference for the mirrored orientation.
            StokesVector Received = new StokesVector { I = 1, Q = 0.36, U = 0.48, V = 0.8 };
            StokesVector Vector = new StokesVector { I = 1, Q = 0.36, U = 0.48, V = 0.8 };
            Vector.InvertAngle(true);
            Vector.InvertV(true);

            Assert.Equal(-Received.Orientation, Vector.Orientation, 12);
            Assert.Equal(Received.DOLP, Vector.DOLP, 12);

            Vector.Rotate(2 * 22.5 * Math.PI / 180);

            // These values match U being negated to −0.48 and (Q, U) then turned by π/4: Q = (0.36
            // + 0.48)/√2 and U = (0.36 − 0.48)/√2.
            Assert.Equal(0.84 / Math.Sqrt(2), Vector.Q, 12);
            Assert.Equal(-0.12 / Math.Sqrt(2), Vector.U, 12);
            Assert.Equal(-0.8, Vector.V, 12);
            // √(0.36² + 0.48² + 0.8²) = 1 and √(0.36² + 0.48²) = 0.6, and rotation leaves both
            // unchanged.
            Assert.Equal(1, Vector.DOP, 12);
            Assert.Equal(0.6, Vector.DOLP, 12);
            Assert.Equal(0.8, Vector.DOCP, 12);
            Assert.Equal(-Received.Orientation + Math.PI / 8, Vector.Orientation, 12);
            // The sign follows V, which InvertV made negative.
            Assert.Equal(-0.5, Vector.Ellipticity, 12);
            Assert.Equal(Math.Sqrt(0.75), Vector.Eccentricity, 12);
        }

        [Fact]
        public void FlagsOffLeaveTheVectorAsReceived()
        {
            StokesVector Vector = new StokesVector { I = 1, Q = 0.6, U = 0.2, V = 0.8 };
            Vector.InvertAngle(false);
            Vector.InvertV(false);

            Assert.Equal(0.6, Vector.Q);
            Assert.Equal(0.2, Vector.U);
            Assert.Equal(0.8, Vector.V);
        }

        /// <summary>
        /// Orientation takes Atan2 of U and Q: it keeps the quadrant within -pi/2..pi/2, and
        /// Q = U = 0 gives 0.
        /// </summary>
        [Theory]
        [InlineData(-1, 0, Math.PI / 2)]
        [InlineData(-1, -1, -3 * Math.PI / 8)]
        [InlineData(0, 1, Math.PI / 4)]
        [InlineData(0, 0, 0)]
        public void OrientationKeepsTheQuadrant(double Q, double U, double Expected)
        {
            StokesVector Vector = new StokesVector { I = 1, Q = Q, U = U, V = 0 };

            Assert.Equal(Expected, Vector.Orientation, 12);
        }

        [Fact]
        public void ZeroIntensityGivesInfinityOrNaNRatherThanAnException()
        {
            StokesVector Light = new StokesVector { I = 0, Q = 0.6, U = 0, V = 0.8 };
            StokesVector Dark = new StokesVector { I = 0, Q = 0, U = 0, V = 0 };

            // √(0.6² + 0.8²) / 0 gives +∞, while 0 / 0 gives NaN.
            Assert.Equal(double.PositiveInfinity, Light.DOP);
            Assert.Equal(double.PositiveInfinity, Light.DOCP);
            Assert.True(double.IsNaN(Dark.DOP));
            Assert.True(double.IsNaN(Dark.DOLP));
        }
    }
}
