/*
 * Holds a Stokes vector (I, Q, U, V) and derives polarization values from it: total, linear and
 * circular degree of polarization, orientation, ellipticity and eccentricity. Rotate and the two
 * invert methods change Q, U or V in place, so any value read afterwards reflects them.
 * FrequencyComponentVector stores DC, 2F and 4F cosine and sine terms and gives the magnitude and
 * phase of each harmonic.
 */
using System;
using System.Collections.Generic;

namespace StokesUI
{
    public class StokesVector
    {
        public const int Count = 4;
        public double I;
        public double Q;
        public double U;
        public double V;

        public static int[] Order = new int[] { 0, 1, 2, 3 };

        public void Rotate(double Angle)
        {
            double Q0 = Q; double U0 = U;
            double S = Math.Sin(Angle);
            double C = Math.Cos(Angle);

            Q = C * Q0 - S * U0;
            U = S * Q0 + C * U0;
        }

        /// <summary>
        /// Negating U mirrors the angle: it flips the orientation sign while leaving DOLP unchanged.
        /// </summary>
        public void InvertAngle(bool Invert)
        {
            if (Invert)
            {
                U = -1 * U;
            }
        }

        public void InvertV(bool Invert)
        {
            if (Invert)
            {
                V = -1 * V;
            }
        }

        public double DOP
        {
            get
            {
                // Divides by I, so I = 0 yields infinity or NaN. Example: I=1, Q=0.6, U=0.8, V=0
                // gives 1.
                return Math.Pow(Math.Pow(Q,2) + Math.Pow(U,2) + Math.Pow(V,2), 0.5) / I;
            }
        }
        
        public double DOLP
        {
            get
            {
                return Math.Pow(Math.Pow(Q, 2) + Math.Pow(U, 2), 0.5) / I;
            }
        }

        public double DOCP
        {
            get
            {
                return Math.Abs(V) / I;
            }
        }

        /// <summary>
        /// Atan2 of U and Q keeps the quadrant, so the orientation covers -pi/2..pi/2; Q = U = 0
        /// gives 0.
        /// </summary>
        public double Orientation
        {
            get
            {
                return 0.5 * Math.Atan2(U, Q);
            }
        }


        public double Ellipticity
        {
            get
            {
                return (V) / (I + Math.Pow(Math.Pow(Q,2)+ Math.Pow(U,2), 0.5));
            }
        }

        public double Eccentricity
        {
            get
            {
                // Square root of one minus the ellipticity squared; with the example above, sqrt(1
                // - 0.25) ≈ 0.866.
                return Math.Pow(1 - Math.Pow((V) / (I + Math.Pow(
                                                       Math.Pow(Q, 2) + Math.Pow(U, 2), 0.5)), 2), 0.5);
            }
        }

    }


    public class FrequencyComponentVector
    {
        public const int Count = 5;
        public double DC;
        public double Cos2F;
        public double Sin2F;
        public double Cos4F;
        public double Sin4F;

        public static int[] Order = new int[] { 0, 1, 2, 3, 4 };
        /// <summary>
        /// Magnitude and Atan2 phase of each harmonic's cosine and sine pair. Example: Cos2F=3,
        /// Sin2F=4 gives Power2F 5.
        /// </summary>
        public double Power2F { get { return Math.Sqrt(Cos2F * Cos2F + Sin2F * Sin2F);} }
        public double Angle2F { get { return Math.Atan2(Sin2F, Cos2F);} }
        public double Power4F { get { return Math.Sqrt(Cos4F * Cos4F + Sin4F * Sin4F); } }
        public double Angle4F { get { return Math.Atan2(Sin4F, Cos4F); } }
    }

    public class WavelengthCalibrationTable : List<WavelengthCalibration>
    {
    }

}
