/*
 * Record shapes for FileHelpers delimited CSV files: Stokes measurements with their derived
 * polarization values, Hall sensor readings, intensity and phase pairs, and timestamped error
 * messages. The public fields of each record become comma-separated columns in declaration order.
 * Double fields are read and written with a dot as the decimal separator whatever the machine's
 * culture. Three of the records also build their own comma-joined line in ToString.
 */
using System;
using FileHelpers;
using System.Windows;
using System.IO.Ports;

namespace StokesUI
{
    [DelimitedRecord(",")]
    public class StokesDataCSV
    {
        public int Index;
        [FieldConverter(ConverterKind.Double, ".")]
        public double I;
        [FieldConverter(ConverterKind.Double, ".")]
        public double Q;
        [FieldConverter(ConverterKind.Double, ".")]
        public double U;
        [FieldConverter(ConverterKind.Double, ".")]
        public double V;
        [FieldConverter(ConverterKind.Double, ".")]
        public double QNormalized;
        [FieldConverter(ConverterKind.Double, ".")]
        public double UNormalized;
        [FieldConverter(ConverterKind.Double, ".")]
        public double VNormalized;
        [FieldConverter(ConverterKind.Double, ".")]
        public double DoP;
        [FieldConverter(ConverterKind.Double, ".")]
        public double DoLP;
        [FieldConverter(ConverterKind.Double, ".")]
        public double DoCP;
        [FieldConverter(ConverterKind.Double, ".")]
        public double Orientation;
        [FieldConverter(ConverterKind.Double, ".")]
        public double Ellipticity;
        [FieldConverter(ConverterKind.Double, ".")]
        public double Eccentricity;

        /// <summary>
        /// Joins the fields in column order and ends the line with a newline; the numbers are
        /// formatted by the current culture, not by the dot separator the converters fix for
        /// FileHelpers.
        /// </summary>
        public override string ToString()
        {
            return Index.ToString() + "," + I.ToString() + "," + Q.ToString() + "," + U.ToString() + "," + V.ToString()
                + "," + QNormalized.ToString() + "," + UNormalized.ToString() + "," + VNormalized.ToString()
                + "," + DoP.ToString() + "," + DoLP.ToString() + "," + DoCP.ToString()
                + "," + Orientation.ToString() + "," + Ellipticity.ToString() + "," + Eccentricity.ToString() + "\n";
        }
    }

    [DelimitedRecord(",")]
    public class HallDataCSV
    {
        public int Index;
        [FieldConverter(ConverterKind.Double, ".")]
        public double H0;
        [FieldConverter(ConverterKind.Double, ".")]
        public double H1;
        /// <summary>
        /// The four Hall counts are whole numbers, unlike the two double readings before them.
        /// </summary>
        [FieldConverter(ConverterKind.Int32)]
        public int H0_neg;
        [FieldConverter(ConverterKind.Int32)]
        public int H0_pos;
        [FieldConverter(ConverterKind.Int32)]
        public int H1_neg;
        [FieldConverter(ConverterKind.Int32)]
        public int H1_pos;

        public override string ToString()
        {
            return Index.ToString() + "," + H0.ToString() + "," + H1.ToString() + "," + H0_neg.ToString() + "," + H0_pos.ToString() + "," + H1_neg.ToString() + "," + H1_pos.ToString() + "\n";
        }
    }


    [DelimitedRecord(",")]
    public class IvPDataCSV
    {
        public int Index;
        [FieldConverter(ConverterKind.Int32)]
        public int Intensity;
        [FieldConverter(ConverterKind.Double, ".")]
        public double Phase;

        public override string ToString()
        {
            // Same hand-built line as the other records, in column order with a trailing newline.
            return Index.ToString() + "," + Intensity.ToString() + "," + Phase.ToString() +"\n";
        }
    }

    [DelimitedRecord(",")]
    public class ErrorLogCSV
    {
        /// <summary>
        /// "F" is the .NET full date and long time pattern, so the timestamp is read and written in
        /// that form.
        /// </summary>
        [FieldConverter(ConverterKind.Date, "F")]
        public DateTime Time;
        /// <summary>
        /// The error text has no converter and goes into its own column as plain text.
        /// </summary>
        public string Error;
    }

}
