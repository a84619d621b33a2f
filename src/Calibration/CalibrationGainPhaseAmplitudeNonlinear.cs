/*
 * Runs a gain-sweep calibration over the serial data connection and fits how phase and normalized
 * amplitude change with detector gain. Collect starts a coarse search from gain 0 in steps of 5
 * until the IntensityHigh report passes the low limit. It then backs off one step and walks the
 * gain up by 1. At each gain it averages a batch of frequency-component samples into one
 * GainPhaseDataSet, and stops when intensity reaches the high limit or gain passes the limit. The
 * event handlers and two flags carry the state machine from one instrument reply to the next.
 * Apply unwraps the angles, fits quadratics, runs two minimizations, and fills the outputs, the
 * plot and optionally the instrument; Save and Load keep the stored sets as a headerless CSV.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using StokesUI.Interface;
using StokesUI.DataConnection;
using StokesUI.Utilities;
using System.ComponentModel;
using System.Threading;
using System.IO;

using CsvHelper;
using CsvHelper.Configuration;

using System.Windows;
using MathNet.Numerics;
using MathNet.Numerics.LinearRegression;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.LinearAlgebra.Complex;
using MathNet.Numerics.LinearAlgebra.Factorization;


namespace StokesUI.Calibration
{
    public class CalibrationGainPhaseAmplitudeNonlinear : CalibrationRoutineBase
    {
        /// <summary>
        /// Seed values for the input parameters; Collect reads "Average over" back and casts it to
        /// int, so a fractional entry is truncated.
        /// </summary>
        static double DefaultSamplesToAverage = 16;
        static double DefaultLowSetPoint = 0.05;
        static double DefaultHighSetPoint = 0.75;
        /// <summary>
        /// Used in Apply both as the offset added to DC in the normalized amplitudes and as the
        /// starting value of fit parameter 0.
        /// </summary>
        static double DefaultDCOffset = 0.0008;
        CalibrationPlotModel Plot;
        PolSNAPDataConnection SerialCOM;
        /// <summary>
        /// IntensityHigh reports received outside the initial search; averaged per gain step in
        /// NextGainStep, also checked before live plotting, and cleared after every step.
        /// </summary>
        List<double> IntensityHighData = new List<double>();

        /// <summary>
        /// While true, IntensityHigh reports drive InitialSetupIntensityReceived instead of being
        /// accumulated.
        /// </summary>
        bool InitialGainSetupUnderway = false;
        double InitialIntensityHigh = 0;
        /// <summary>
        /// Coarse step for the initial search; the sweep itself uses GainStep.
        /// </summary>
        double InitialGainStep = 5;

        /// <summary>
        /// Overwritten from the input parameters on every Collect, so these initial values only
        /// matter before the first Collect.
        /// </summary>
        double LowLimit = 0.05;
        double HighLimit = 0.8;
        double CurrentGain = 0;
        double GainStep = 1;
        /// <summary>
        /// Upper bound for the gain; the sweep stops once CurrentGain exceeds it.
        /// </summary>
        double GainLimit = 98;

        /// <summary>
        /// Set just before a gain change is requested for sampling, so that only the resulting
        /// DetectorGain notification starts sample collection.
        /// </summary>
        bool SettingGainForFrequencyComponents = false;
        int SamplesToAverage = 16;
        /// <summary>
        /// Counts samples received at the current gain; NextGainStep runs once it reaches
        /// SamplesToAverage.
        /// </summary>
        int CurrentSamplesCollectedInRun = 0;

        /// <summary>
        /// Raw samples at the current gain, emptied after each step; AllCollectedData below holds
        /// one averaged set per accepted gain and is what Apply fits and Save writes.
        /// </summary>
        List<FrequencyComponentVector> CurrentData = new List<FrequencyComponentVector>();
        List<GainPhaseDataSet> AllCollectedData = new List<GainPhaseDataSet>();


        /// <summary>
        /// Registers the input and output parameters by name and builds the plot; event handlers
        /// are attached later, in Collect.
        /// </summary>
        public CalibrationGainPhaseAmplitudeNonlinear(PolSNAPDataConnection SerialCOM)
        {

            Name = "Phase lag and amplitude with gain";
            Status = CalibrationStatus.Uncollected;
            this.SerialCOM = SerialCOM;

            OnPropertyChangeKeyValue OnPropertyChangeKeyValueSamplesToAverage = new OnPropertyChangeKeyValue("Average over", DefaultSamplesToAverage, "F0");
            OnPropertyChangeKeyValue OnPropertyChangeKeyValueHighSetPoint = new OnPropertyChangeKeyValue("High limit", DefaultHighSetPoint, "F4");
            OnPropertyChangeKeyValue OnPropertyChangeKeyValueLowSetPoint = new OnPropertyChangeKeyValue("Low limit", DefaultLowSetPoint, "F4");
            OnPropertyChangeKeyValue OnPropertyChangeKeyValueDCOffset = new OnPropertyChangeKeyValue("Starting DC offset", DefaultDCOffset, "F8");
            InputParameterCollection.Add(OnPropertyChangeKeyValueSamplesToAverage);
            InputParameterCollection.Add(OnPropertyChangeKeyValueHighSetPoint);
            InputParameterCollection.Add(OnPropertyChangeKeyValueLowSetPoint);
            InputParameterCollection.Add(OnPropertyChangeKeyValueDCOffset);

            // Outputs start at zero and are filled by Apply through the same string keys, so a
            // renamed key here must be renamed there too.
            OnPropertyChangeKeyValue OnPropertyChangeKeyValuePhase2FSlope = new OnPropertyChangeKeyValue("Phase 2F slope", 0, "F6");
            OnPropertyChangeKeyValue OnPropertyChangeKeyValuePhase2FNonLinear = new OnPropertyChangeKeyValue("Phase 2F nonlinear", 0, "F6");
            OnPropertyChangeKeyValue OnPropertyChangeKeyValuePhase4FSlope = new OnPropertyChangeKeyValue("Phase 4F slope", 0, "F6");
            OnPropertyChangeKeyValue OnPropertyChangeKeyValuePhase4FNonLinear = new OnPropertyChangeKeyValue("Phase 4F nonlinear", 0, "F6");
            OnPropertyChangeKeyValue OnPropertyChangeKeyValueDCOffsetOutput = new OnPropertyChangeKeyValue("DC offset", 0, "F6");
            OnPropertyChangeKeyValue OnPropertyChangeKeyValueAmplitude2FSlope = new OnPropertyChangeKeyValue("Amplitude 2F slope", 0, "F6");
            OnPropertyChangeKeyValue OnPropertyChangeKeyValueAmplitude2FNonLinear = new OnPropertyChangeKeyValue("Amplitude 2F nonlinear", 0, "F6");
            OnPropertyChangeKeyValue OnPropertyChangeKeyValueAmplitude4FSlope = new OnPropertyChangeKeyValue("Amplitude 4F slope", 0, "F6");
            OnPropertyChangeKeyValue OnPropertyChangeKeyValueAmplitude4FNonLinear = new OnPropertyChangeKeyValue("Amplitude 4F nonlinear", 0, "F6");
            OnPropertyChangeKeyValue OnPropertyChangeKeyValueNonlinearAlpha = new OnPropertyChangeKeyValue("Nonlinear alpha", 0, "F6");
            OnPropertyChangeKeyValue OnPropertyChangeKeyValueNonlinearBeta = new OnPropertyChangeKeyValue("Nonlinear beta", 0, "F6");
            OutputParameterCollection.Add(OnPropertyChangeKeyValuePhase2FSlope);
            OutputParameterCollection.Add(OnPropertyChangeKeyValuePhase2FNonLinear);
            OutputParameterCollection.Add(OnPropertyChangeKeyValuePhase4FSlope);
            OutputParameterCollection.Add(OnPropertyChangeKeyValuePhase4FNonLinear);
            OutputParameterCollection.Add(OnPropertyChangeKeyValueDCOffsetOutput);
            OutputParameterCollection.Add(OnPropertyChangeKeyValueAmplitude2FSlope);
            OutputParameterCollection.Add(OnPropertyChangeKeyValueAmplitude2FNonLinear);
            OutputParameterCollection.Add(OnPropertyChangeKeyValueAmplitude4FSlope);
            OutputParameterCollection.Add(OnPropertyChangeKeyValueAmplitude4FNonLinear);
            OutputParameterCollection.Add(OnPropertyChangeKeyValueNonlinearAlpha);
            OutputParameterCollection.Add(OnPropertyChangeKeyValueNonlinearBeta);

            // Setup Plot
            Plot = new CalibrationPlotModel(1, 2, true, true);
            Plot.CreateWaveform("DC", 0, 0, true);
            Plot.CreateWaveform("Power2F", 0, 0, true);
            Plot.CreateWaveform("Power4F", 0, 0, true);
            Plot.CreateWaveform("Power2FFit", 0, 0, false);
            Plot.CreateWaveform("Power4FFit", 0, 0, false);
            Plot.CreateWaveform("Angle2F", 0, 1, true);
            Plot.CreateWaveform("Angle4F", 0, 1, true);
            // The "Previous" curves are filled only by ClearCurrentDataAndReplotPreviousData from
            // the stored data sets.
            Plot.CreateWaveform("DCPrevious", 0, 0, true);
            Plot.CreateWaveform("Power2FPrevious", 0, 0, true);
            Plot.CreateWaveform("Power4FPrevious", 0, 0, true);
            Plot.CreateWaveform("Angle2FPrevious", 0, 1, true);
            Plot.CreateWaveform("Angle4FPrevious", 0, 1, true);
            Plot.CreateWaveform("Angle2FFit", 0, 1, false);
            Plot.CreateWaveform("Angle4FFit", 0, 1, false);
            
            this.MainPlotModel = Plot;
        }

        /// <summary>
        /// Single PropertyChanged handler serving both the initial gain search and the sweep; which
        /// path runs depends on the two flags.
        /// </summary>
        void SerialCOM_PropertyChanged(object sender, PropertyChangedEventArgs e) {

            if(e != null) {
                if (e.PropertyName == "IntensityHigh")
                {
                    if (InitialGainSetupUnderway)
                    {
                        InitialSetupIntensityReceived(SerialCOM.IntensityHigh);
                    }
                    else
                    {
                        // Accumulated reports are averaged by NextGainStep, which needs at least
                        // one entry per step.
                        IntensityHighData.Add(SerialCOM.IntensityHigh);
                    }
                }
                // DetectorGain changes caused by the initial search are ignored here because
                // SettingGainForFrequencyComponents is still false then.
                if (e.PropertyName == "DetectorGain")
                {
                    if (SettingGainForFrequencyComponents)
                    {
                        // The flag is cleared before sampling starts, so a later DetectorGain
                        // notification cannot start a second batch of requests.
                        SettingGainForFrequencyComponents = false;
                        GainSetNowCollect();
                    }
                }
            }
        }

        /// <summary>
        /// Cubic correction x + a·x² + b·x³ applied element by element; with a = b = 0 the input
        /// passes through unchanged, e.g. x = 0.5, a = 0.1, b = 0 gives 0.525.
        /// </summary>
        private Vector<double> ApplyNonlinearAdjustment(Vector<double> Parameters, Vector<double> Power)
        {
            return Power + Parameters[0] * Power.PointwisePower(2) + Parameters[1] * Power.PointwisePower(3);
        }

        /// <summary>
        /// Model ratio = corrected power / (1 + p1·g + p2·g²) / (corrected DC + p0), element by
        /// element. Example: g = 10, p1 = 0.01, p2 = 0.001 gives a divisor of 1.2; power 0.6
        /// becomes 0.5; DC 0.5 with p0 = 0.0008 gives 0.5 / 0.5008 ≈ 0.9984.
        /// </summary>
        private Vector<double> CalculateTheoreticalDCRatio(Vector<double> Parameters, Vector<double> NonlinearParameters, Vector<double> Gain, Vector<double> DC, Vector<double> Power)
        {
            Vector<double> NonLinearCorrectedDC = ApplyNonlinearAdjustment(NonlinearParameters, DC);
            Vector<double> NonLinearCorrectedPower = ApplyNonlinearAdjustment(NonlinearParameters, Power);

            Vector<double> Numerator = 1.0 + Parameters[1] * Gain + Parameters[2] * Gain.PointwisePower(2);
            Vector<double> Fraction = NonLinearCorrectedPower.PointwiseDivide(Numerator);
            Vector<double> Result = Fraction / (NonLinearCorrectedDC + Parameters[0]);
            return Result;
        }

        /// <summary>
        /// Parameter layout: [0] shared DC offset, [1..2] 2F gain terms, [3..4] 4F gain terms,
        /// [5..6] shared nonlinear terms. A good fit makes the model ratio flat across gain, so the
        /// error is the relative spread about each mean. Ratios 1.0, 1.1, 0.9 give mean 1.0 and
        /// error sqrt(0.02) ≈ 0.141. The 2F and 4F errors are combined as a root sum of squares.
        /// </summary>
        double ErrorFunctionAmplitudeNonlinear(Vector<double> Parameters, Vector<double> Gain, Vector<double> DC, Vector<double> Power2F, Vector<double> Power4F)
        {

            Vector<double> NonLinearParameters = Vector<double>.Build.DenseOfArray(new double[] { Parameters[5], Parameters[6]});
            Vector<double> Parameters2F = Vector<double>.Build.DenseOfArray(new double[]{Parameters[0], Parameters[1], Parameters[2]});
            Vector<double> Parameters4F = Vector<double>.Build.DenseOfArray(new double[] { Parameters[0], Parameters[3], Parameters[4] });
            Vector<double> TheoreticalDCRatio2F = CalculateTheoreticalDCRatio(Parameters2F, NonLinearParameters, Gain, DC, Power2F);
            Vector<double> TheoreticalDCRatio4F = CalculateTheoreticalDCRatio(Parameters4F, NonLinearParameters, Gain, DC, Power4F);

            double Mean2F = TheoreticalDCRatio2F.Average();
            double Mean4F = TheoreticalDCRatio4F.Average();

            // A mean of zero makes this division produce an infinity or NaN, which the minimizer
            // then receives as the error value.
            double Error2F = Math.Sqrt(((TheoreticalDCRatio2F - Mean2F) / Mean2F).PointwisePower(2).Sum());
            double Error4F = Math.Sqrt(((TheoreticalDCRatio4F - Mean4F) / Mean4F).PointwisePower(2).Sum());
            double TotalError = Math.Sqrt(Math.Pow(Error2F, 2) + Math.Pow(Error4F, 2));
            return TotalError;
        }

        /// <summary>
        /// Same error as the nonlinear version, but the cubic terms are held at zero and only the
        /// first five parameters are read.
        /// </summary>
        double ErrorFunctionAmplitude(Vector<double> Parameters, Vector<double> Gain, Vector<double> DC, Vector<double> Power2F, Vector<double> Power4F)
        {

            Vector<double> NonLinearParameters = Vector<double>.Build.DenseOfArray(new double[2]);
            Vector<double> Parameters2F = Vector<double>.Build.DenseOfArray(new double[] { Parameters[0], Parameters[1], Parameters[2] });
            Vector<double> Parameters4F = Vector<double>.Build.DenseOfArray(new double[] { Parameters[0], Parameters[3], Parameters[4] });
            Vector<double> TheoreticalDCRatio2F = CalculateTheoreticalDCRatio(Parameters2F, NonLinearParameters, Gain, DC, Power2F);
            Vector<double> TheoreticalDCRatio4F = CalculateTheoreticalDCRatio(Parameters4F, NonLinearParameters, Gain, DC, Power4F);

            double Mean2F = TheoreticalDCRatio2F.Average();
            double Mean4F = TheoreticalDCRatio4F.Average();

            double Error2F = Math.Sqrt(((TheoreticalDCRatio2F - Mean2F) / Mean2F).PointwisePower(2).Sum());
            double Error4F = Math.Sqrt(((TheoreticalDCRatio4F - Mean4F) / Mean4F).PointwisePower(2).Sum());
            double TotalError = Math.Sqrt(Math.Pow(Error2F, 2) + Math.Pow(Error4F, 2));
            return TotalError;
        }
    

        /// <summary>
        /// Needs more than 10 stored data sets. Builds arrays from them, fits phase quadratics
        /// directly, and uses quadratic fits of the normalized amplitude only as a starting point
        /// for the minimizations.
        /// </summary>
        public override void Apply() // fitting plus send to instrument
        {
            // At least 11 sets are required; Load uses the same threshold before it replaces the
            // stored data.
            if (AllCollectedData.Count > 10)
            {
                double[] GainArray = new double[AllCollectedData.Count];
                double[] Angle2FArray = new double[AllCollectedData.Count];
                double[] Angle4FArray = new double[AllCollectedData.Count];

                double[] DCArray = new double[AllCollectedData.Count];
                double[] Power2FArray = new double[AllCollectedData.Count];
                double[] Power4FArray = new double[AllCollectedData.Count];

                double[] nAmplitude2F = new double[AllCollectedData.Count];
                double[] nAmplitude4F = new double[AllCollectedData.Count];

                double DCOffset = InputParameterCollection["Starting DC offset"];
                int n2F = 0; // Wrap counter for 2F angle
                int n4F = 0; // Wrap counter for 4F angle
                for (int i = 0; i < AllCollectedData.Count; i++)
                {
                    GainPhaseDataSet NewAngleResult = AllCollectedData[i];
                    
                    GainArray[i] = NewAngleResult.Gain;

                    // Each stored angle comes from Atan2 and lies in (-π, π]; it is first offset
                    // by the current wrap count, and then compared with the previous unwrapped
                    // value.
                    Angle2FArray[i] = n2F * 2 * Math.PI + NewAngleResult.Angle2FMean;
                    Angle4FArray[i] = n4F * 2 * Math.PI + NewAngleResult.Angle4FMean;
                    // Unwrap example: previous 3.0 and new raw -3.0 give d = -6.0 < -W90, so the
                    // count rises and the angle becomes 2π - 3.0 ≈ 3.283.
                    if (i > 0)
                    {
                        // 3π/2 ≈ 4.712; only jumps larger than this in magnitude change the wrap
                        // count.
                        double W90 = (Math.PI * 3) / 2;

                        double d = Angle2FArray[i] - Angle2FArray[i-1];
                        if (d > W90) n2F--;
                        else if (d < -W90) n2F++;
                        // Recomputed so the stored value reflects any change to the count made
                        // just above.
                        Angle2FArray[i] = n2F * 2 * Math.PI + NewAngleResult.Angle2FMean;

                        d = Angle4FArray[i] - Angle4FArray[i - 1]; 
                        if (d > W90) n4F--;
                        else if (d < -W90) n4F++;
                        Angle4FArray[i] = n4F * 2 * Math.PI + NewAngleResult.Angle4FMean;
                    }

                    DCArray[i] = NewAngleResult.DCMean;
                    Power2FArray[i] = NewAngleResult.Power2FMean;
                    Power4FArray[i] = NewAngleResult.Power4FMean;
                    // Normalized amplitude, power over offset DC; with DC = 0.5 and offset 0.0008,
                    // a power of 0.25 gives ≈ 0.4992.
                    nAmplitude2F[i] = Power2FArray[i] / (DCArray[i] + DCOffset);
                    nAmplitude4F[i] = Power4FArray[i] / (DCArray[i] + DCOffset);

                }

                
                // Fit angles to quadratic polynomial
                double[] Angle2FCoef = Fit.Polynomial(GainArray, Angle2FArray, 2, DirectRegressionMethod.QR);
                // Fit.Polynomial with order 2 returns coefficients lowest power first, [c0, c1,
                // c2], fitted by QR least squares; c1 and c2 become outputs and c0 only shapes the
                // plotted fit curve.
                double[] Angle4FCoef = Fit.Polynomial(GainArray, Angle4FArray, 2, DirectRegressionMethod.QR);
                // Fit amplitudes to quadratic polynomial
                double[] nAmplitude2FCoef = Fit.Polynomial(GainArray, nAmplitude2F, 2, DirectRegressionMethod.QR);
                // Of these amplitude fits, only c1 and c2 are used, as initial guesses for the
                // gain terms.
                double[] nAmplitude4FCoef = Fit.Polynomial(GainArray, nAmplitude4F, 2, DirectRegressionMethod.QR);


                // fmin takes an error function and a starting vector, and its Result is read back
                // as the parameter vector.
                OptimizerNelderMead OptSolver = new OptimizerNelderMead();

                // Five-element start in the layout of ErrorFunctionAmplitude: offset, then the 2F
                // and 4F linear and quadratic gain terms.
                Vector<double> InitialGuessLinear = Vector<double>.Build.DenseOfArray(new double[] { DCOffset, nAmplitude2FCoef[1], nAmplitude2FCoef[2], nAmplitude4FCoef[1], nAmplitude4FCoef[2] });

                Vector<double> GainVector = Vector<double>.Build.DenseOfArray(GainArray);
                Vector<double> DCVector = Vector<double>.Build.DenseOfArray(DCArray);
                Vector<double> Power2FVector = Vector<double>.Build.DenseOfArray(Power2FArray);
                Vector<double> Power4FVector = Vector<double>.Build.DenseOfArray(Power4FArray);

                // The lambda captures the data vectors so the minimizer only varies the
                // parameters.
                Func<Vector<double>, double> ErrorFunctionLinear = (Vector<double> Parameters) => ErrorFunctionAmplitude(Parameters, GainVector, DCVector, Power2FVector, Power4FVector);

                var MinimizerResultLinear = OptSolver.fmin(ErrorFunctionLinear, InitialGuessLinear);

                // A fresh optimizer instance is used for the seven-parameter solve.
                OptSolver = new OptimizerNelderMead();

                Vector<double> Parms2FLinear = Vector<double>.Build.DenseOfArray(new double[] { MinimizerResultLinear.Result[0], MinimizerResultLinear.Result[1], MinimizerResultLinear.Result[2] });
                Vector<double> Parms4FLinear = Vector<double>.Build.DenseOfArray(new double[] { MinimizerResultLinear.Result[0], MinimizerResultLinear.Result[3], MinimizerResultLinear.Result[4] });


                Vector<double> NonlinearParameters = Vector<double>.Build.DenseOfArray(new double[]{0, 0});

                // The seven-element start reuses the polynomial-fit guesses, with alpha and beta
                // starting at zero.
                Vector<double> InitialGuess = Vector<double>.Build.DenseOfArray(new double[] { DCOffset, nAmplitude2FCoef[1], nAmplitude2FCoef[2], nAmplitude4FCoef[1], nAmplitude4FCoef[2], NonlinearParameters[0], NonlinearParameters[1] });
                Func<Vector<double>, double> ErrorFunction = (Vector<double> Parameters) => ErrorFunctionAmplitudeNonlinear(Parameters, GainVector, DCVector, Power2FVector, Power4FVector);

                var MinimizerResult = OptSolver.fmin(ErrorFunction, InitialGuess);

                // Both harmonics share element 0, the DC offset, in the same way the error
                // function splits its parameters.
                Vector<double> Parms2F = Vector<double>.Build.DenseOfArray(new double[] { MinimizerResult.Result[0], MinimizerResult.Result[1], MinimizerResult.Result[2] });
                Vector<double> Parms4F = Vector<double>.Build.DenseOfArray(new double[] { MinimizerResult.Result[0], MinimizerResult.Result[3], MinimizerResult.Result[4] });

                Vector<double> NonLinearResult = Vector<double>.Build.DenseOfArray(new double[] { MinimizerResult.Result[5], MinimizerResult.Result[6] }); 

                // The fitted model ratios at each measured gain become the amplitude fit curves on
                // the plot.
                Vector<double> TheoreticalDCRatio2F = CalculateTheoreticalDCRatio(Parms2F, NonLinearResult, GainVector, DCVector, Power2FVector);

                Vector<double> TheoreticalDCRatio4F = CalculateTheoreticalDCRatio(Parms4F, NonLinearResult, GainVector, DCVector, Power4FVector);

                // Keys must match the constructor's names exactly; the constant terms c0 of the
                // phase fits are not output.
                OutputParameterCollection["Phase 2F slope"] = Angle2FCoef[1];
                OutputParameterCollection["Phase 2F nonlinear"] = Angle2FCoef[2];
                OutputParameterCollection["Phase 4F slope"] = Angle4FCoef[1];
                OutputParameterCollection["Phase 4F nonlinear"] = Angle4FCoef[2];
                OutputParameterCollection["DC offset"] = Parms2F[0];
                OutputParameterCollection["Amplitude 2F slope"] = Parms2F[1];
                OutputParameterCollection["Amplitude 2F nonlinear"] = Parms2F[2];
                OutputParameterCollection["Amplitude 4F slope"] = Parms4F[1];
                OutputParameterCollection["Amplitude 4F nonlinear"] = Parms4F[2];
                OutputParameterCollection["Nonlinear alpha"] = NonLinearResult[0];
                OutputParameterCollection["Nonlinear beta"] = NonLinearResult[1];

                // Clearing drops the live sweep points; only the angle data and the fitted curves
                // are redrawn.
                Plot.Clear();
                for (int i = 0; i < GainArray.Length; i++)
                {
                    Plot.WaveformAdd("Angle2F", GainArray[i], Angle2FArray[i]);
                    Plot.WaveformAdd("Angle4F", GainArray[i], Angle4FArray[i]);
                    Plot.WaveformAdd("Angle2FFit", GainArray[i], Evaluate.Polynomial(GainArray[i], Angle2FCoef));
                    Plot.WaveformAdd("Angle4FFit", GainArray[i], Evaluate.Polynomial(GainArray[i], Angle4FCoef));
                    Plot.WaveformAdd("Power2FFit", GainArray[i], TheoreticalDCRatio2F[i]);
                    Plot.WaveformAdd("Power4FFit", GainArray[i], TheoreticalDCRatio4F[i]);
                }

                
                // Marked Collected before the dialog, so declining still keeps the fitted outputs.
                Status = CalibrationStatus.Collected;

                // Modal prompt; the instrument is changed only on Yes. The constant terms are sent
                // as 0 for phase and 1.0 for gain, and the fitted DC offset goes through the DC
                // adjustment.
                if (MessageBox.Show("Apply calibration?", "Apply", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    SerialCOM.SetAdjustment2F(0.0, (Angle2FCoef[1]), (Angle2FCoef[2]));
                    SerialCOM.SetAdjustment4F(0.0, (Angle4FCoef[1]), (Angle4FCoef[2]));
                    SerialCOM.SetGainAdjustment2F(1.0, (Parms2F[1]), (Parms2F[2]));
                    SerialCOM.SetGainAdjustment4F(1.0, (Parms4F[1]), (Parms4F[2]));
                    SerialCOM.SetGainAdjustmentDC(Parms2F[0], 0, 0);
                    SerialCOM.SetAdjustmentNonlinear(NonLinearResult[0], NonLinearResult[1], 0);
                }
            }
            else
            {
                MessageBox.Show("Too few datapoints, please collect additional data.","Error");
            }
        }

        /// <summary>
        /// Detaches both handlers so late replies no longer change state, then stops any sampling
        /// and the motor. A Collected status survives so finished fit results are not marked lost.
        /// </summary>
        public override void Cancel()
        {
            SerialCOM.PropertyChanged -= new PropertyChangedEventHandler(SerialCOM_PropertyChanged);
            SerialCOM.NewFrequencyComponentReceived -= new PolSNAPDataConnection.NewFrequencyComponentEventHandler(SerialCOM_NewFrequencyComponentReceived);
            // The motor is refused while sampling, so a running sweep is stopped first.
            if (SerialCOM.IsSampling)
            {
                SerialCOM.StopSamples();
            }
            // Runs whether or not sampling was active.
            SerialCOM.SetMotorOff();
            if(Status != CalibrationStatus.Collected)
            {
                Status = CalibrationStatus.Uncollected;
            }
        }

        /// <summary>
        /// Discards all collected and in-progress data; event handlers attached by Collect stay
        /// attached.
        /// </summary>
        public override void Reset()
        {
            CurrentSamplesCollectedInRun = 0;
            CurrentGain = 0;
            CurrentData.Clear();
            Plot.Clear();
            AllCollectedData.Clear();
            Status = CalibrationStatus.Uncollected;
        }

        /// <summary>
        /// Starts a new sweep from gain 0; AllCollectedData is not cleared, so successive sweeps
        /// add to the same set of points.
        /// </summary>
        public override void Collect()
        {
            Status = CalibrationStatus.Collecting;
            LowLimit = InputParameterCollection["Low limit"];
            HighLimit = InputParameterCollection["High limit"];
            SamplesToAverage = (int)InputParameterCollection["Average over"];
            // Example: an entry of 2 is raised to 4.
            if (SamplesToAverage < 4) SamplesToAverage = 4;
            CurrentSamplesCollectedInRun = 0;
            IntensityHighData.Clear();
            CurrentData.Clear();
            CurrentGain = 0;
            // Removing before adding keeps exactly one subscription when Collect is called
            // repeatedly; removing a handler that is not attached does nothing.
            SerialCOM.PropertyChanged -= new PropertyChangedEventHandler(SerialCOM_PropertyChanged);
            SerialCOM.PropertyChanged += new PropertyChangedEventHandler(SerialCOM_PropertyChanged);
            SerialCOM.MotorSpeed = 255;
            SendInitialSetup();

        }

        /// <summary>
        /// Begins the coarse search. The sample handler is detached so search replies do not enter
        /// CurrentData, and the flag routes IntensityHigh reports to the search. One frequency
        /// component is requested at the current gain.
        /// </summary>
        private void SendInitialSetup()
        {
            SerialCOM.NewFrequencyComponentReceived -= new PolSNAPDataConnection.NewFrequencyComponentEventHandler(SerialCOM_NewFrequencyComponentReceived);
            InitialGainSetupUnderway = true;
            SerialCOM.SetHiLowReport(true);
            // Short pauses between successive commands; Thread.Sleep blocks the calling thread.
            Thread.Sleep(10);
            SerialCOM.SetGetDetectorGain((float)CurrentGain);
            Thread.Sleep(10);
            SerialCOM.GetFrequencyComponent(1);
        }

        /// <summary>
        /// One search step per IntensityHigh report. Example with LowLimit 0.05: gain 0 reads 0.01,
        /// so gain 5; 0.03 gives 10; 0.08 passes, so the gain backs off to 5 and sampling starts
        /// there. GainSetting keeps the pre-change gain for the status text.
        /// </summary>
        private void InitialSetupIntensityReceived(double InputIntensityHigh)
        {
            InitialIntensityHigh = InputIntensityHigh;
            double GainSetting = CurrentGain;
            if (InitialIntensityHigh > LowLimit) // Keep going until we are in a safe range. 
            {
                CurrentGain = CurrentGain - InitialGainStep;
                if (CurrentGain > GainLimit)
                {
                    CurrentGain = GainLimit;
                }
                // If the first reading already exceeds the limit, 0 - 5 is clamped back to 0.
                if (CurrentGain < 0)
                {
                    CurrentGain = 0;
                }
                SerialCOM.SetGetDetectorGain((float)CurrentGain);
                Thread.Sleep(10);
                StatusText = "Initial setup complete.\n" + "Gain: " + GainSetting.ToString("F1") + " Intensity: " + InitialIntensityHigh.ToString("F4") + "\n";
                // Cleared before sampling starts so further IntensityHigh reports are accumulated
                // rather than treated as search steps.
                InitialGainSetupUnderway = false;
                CollectFrequencyComponents(CurrentGain);
            }
            else
            {
                // Raising gain while intensity is still at or below the low limit.
                CurrentGain = CurrentGain + InitialGainStep;
                if (CurrentGain > GainLimit)
                {
                    // Example: at 95 the next step of 100 exceeds 98, so the sweep starts at 93
                    // without another search reading.
                    CurrentGain = GainLimit - InitialGainStep;
                    if (CurrentGain < 0)
                    {
                        CurrentGain = 0;
                    }
                    StatusText = "Initial setup complete.\n" + "Gain: " + GainSetting.ToString("F1") + " Intensity: " + InitialIntensityHigh.ToString("F4") + "\n";
                    InitialGainSetupUnderway = false;
                    CollectFrequencyComponents(CurrentGain);
                }
                else
                {
                    // Below the limit the loop continues: set the new gain and request another
                    // component to get the next report.
                    SerialCOM.SetGetDetectorGain((float)CurrentGain);
                    Thread.Sleep(10);
                    StatusText = "Initial setup running.\n" + "Gain: " + GainSetting.ToString("F1") + " Intensity: " + InitialIntensityHigh.ToString("F4") + "\n";
                    SerialCOM.GetFrequencyComponent(1);
                }
            }
        }

        /// <summary>
        /// Stale queued components are discarded so the samples dequeued next belong to the new
        /// gain. The flag is set before the gain request so the DetectorGain notification triggers
        /// GainSetNowCollect.
        /// </summary>
        private void CollectFrequencyComponents(double GainSetting)
        {
            if (SerialCOM.FreqCompQueue.Count > 0)
            {
                SerialCOM.FreqCompQueue.Clear();
            }
            SettingGainForFrequencyComponents = true;
            SerialCOM.SetGetDetectorGain((float)GainSetting);
            
        }

        /// <summary>
        /// Runs after the instrument reports the gain change; attaches the sample handler exactly
        /// once and requests a full batch.
        /// </summary>
        private void GainSetNowCollect()
        {

            SerialCOM.NewFrequencyComponentReceived -= new PolSNAPDataConnection.NewFrequencyComponentEventHandler(SerialCOM_NewFrequencyComponentReceived);
            SerialCOM.NewFrequencyComponentReceived += new PolSNAPDataConnection.NewFrequencyComponentEventHandler(SerialCOM_NewFrequencyComponentReceived);
            SerialCOM.GetFrequencyComponent(SamplesToAverage);
        }

        /// <summary>
        /// Called once per received component; each call dequeues one entry, so it relies on the
        /// queue holding one.
        /// </summary>
        void SerialCOM_NewFrequencyComponentReceived()
        {

            FrequencyComponentVector NewFreqComp = SerialCOM.FreqCompQueue.Dequeue();
            CurrentData.Add(NewFreqComp);
            // The Count check is needed because LINQ Average throws on an empty list; points are
            // plotted live only while the average intensity is above the low limit.
            if (IntensityHighData.Count > 0 && IntensityHighData.Average() > LowLimit)
            {
                Plot.WaveformAdd("DC", CurrentGain, NewFreqComp.DC);
                Plot.WaveformAdd("Power2F", CurrentGain, NewFreqComp.Power2F);
                Plot.WaveformAdd("Power4F", CurrentGain, NewFreqComp.Power4F);
                Plot.WaveformAdd("Angle2F", CurrentGain, NewFreqComp.Angle2F);
                Plot.WaveformAdd("Angle4F", CurrentGain, NewFreqComp.Angle4F);

            }
            CurrentSamplesCollectedInRun = CurrentSamplesCollectedInRun + 1;
            // Reaching the batch size hands the collected samples to NextGainStep.
            if (CurrentSamplesCollectedInRun >= SamplesToAverage)
            {
                NextGainStep();
            }

        }


        /// <summary>
        /// Reduces the batch to one data set, decides whether to keep it, and either steps the gain
        /// and samples again or stops the sweep.
        /// </summary>
        private void NextGainStep()
        {
            // Averages over however many samples are actually in CurrentData, which can differ
            // from SamplesToAverage.
            int TempNumberToAverageOver = CurrentData.Count;
            // Detached so no further samples enter CurrentData until the next gain has been
            // confirmed.
            SerialCOM.NewFrequencyComponentReceived -= new PolSNAPDataConnection.NewFrequencyComponentEventHandler(SerialCOM_NewFrequencyComponentReceived);

            Vector<double> Temp_DCVector = Vector<double>.Build.Dense(TempNumberToAverageOver, 0);
            Vector<double> Temp_Power2FCos = Vector<double>.Build.Dense(TempNumberToAverageOver, 0);
            Vector<double> Temp_Power2FSin = Vector<double>.Build.Dense(TempNumberToAverageOver, 0);
            Vector<double> Temp_Power4FCos = Vector<double>.Build.Dense(TempNumberToAverageOver, 0);
            Vector<double> Temp_Power4FSin = Vector<double>.Build.Dense(TempNumberToAverageOver, 0);


            for (int i = 0; i < TempNumberToAverageOver; i++)
            {
                Temp_DCVector[i] = CurrentData[i].DC;
                Temp_Power2FCos[i] = CurrentData[i].Cos2F;
                Temp_Power2FSin[i] = CurrentData[i].Sin2F;
                Temp_Power4FCos[i] = CurrentData[i].Cos4F;
                Temp_Power4FSin[i] = CurrentData[i].Sin4F;
            }
            double MeanDC = Temp_DCVector.Average();
            // Spread is the root of the summed squared deviations, not divided by the count;
            // samples 1 and 3 give mean 2 and sqrt(2) ≈ 1.414.
            double StdDC = (Temp_DCVector - MeanDC).L2Norm();

            double MeanPower2FCos = Temp_Power2FCos.Average();
            double StdPower2FCos = (Temp_Power2FCos - MeanPower2FCos).L2Norm();

            double MeanPower2FSin = Temp_Power2FSin.Average();
            double StdPower2FSin = (Temp_Power2FSin - MeanPower2FSin).L2Norm();

            double MeanPower4FCos = Temp_Power4FCos.Average();
            double StdPower4FCos = (Temp_Power4FCos - MeanPower4FCos).L2Norm();

            double MeanPower4FSin = Temp_Power4FSin.Average();
            double StdPower4FSin = (Temp_Power4FSin - MeanPower4FSin).L2Norm();

            // Magnitude and angle come from the averaged cos and sin parts; cos 0.3 and sin 0.4
            // give 0.5 and Atan2 ≈ 0.927 rad, in (-π, π], which is why Apply unwraps.
            double Power2F = Math.Sqrt(MeanPower2FCos * MeanPower2FCos + MeanPower2FSin * MeanPower2FSin);
            double Power2FSTD = Math.Sqrt(StdPower2FCos * StdPower2FCos + StdPower2FSin * StdPower2FSin);
            double Angle2F = Math.Atan2(MeanPower2FSin, MeanPower2FCos);

            double Power4F = Math.Sqrt(MeanPower4FCos * MeanPower4FCos + MeanPower4FSin * MeanPower4FSin);
            double Power4FSTD = Math.Sqrt(StdPower4FCos * StdPower4FCos + StdPower4FSin * StdPower4FSin);
            double Angle4F = Math.Atan2(MeanPower4FSin, MeanPower4FCos);

            


            // Requires at least one IntensityHigh report since the last clear; LINQ Average throws
            // on an empty sequence.
            double MeanIntensityHigh = IntensityHighData.Average();

            
            GainPhaseDataSet NewData = new GainPhaseDataSet
            {
                Gain = CurrentGain,
                IntensityHigh = MeanIntensityHigh,
                DCMean = MeanDC,
                DCSTD = StdDC,
                Cos2FMean = MeanPower2FCos,
                Cos2FSTD = StdPower2FCos,
                Sin2FMean = MeanPower2FSin,
                Sin2FSTD = StdPower2FSin,
                Power2FMean = Power2F,
                Power2FSTD = Power2FSTD,
                Angle2FMean = Angle2F,
                Cos4FMean = MeanPower4FCos,
                Cos4FSTD = StdPower4FCos,
                Sin4FMean = MeanPower4FSin,
                Sin4FSTD = StdPower4FSin,
                Power4FMean = Power4F,
                Power4FSTD = Power4FSTD,
                Angle4FMean = Angle4F
            };

            // Check intensity high to decide if we should collect or discard.
            bool DoCollect = true;
            string TextExtra = "";
            // Below the low limit, the set is discarded and gain rises by 1. Between the limits,
            // the set is stored and gain rises by 1. At or above the high limit, nothing is stored
            // and gain stays unchanged.
            if (MeanIntensityHigh < LowLimit)
            {
                CurrentGain = CurrentGain + GainStep;
                TextExtra = "Intensity too low.";
            }
            else
            {
                if (MeanIntensityHigh < HighLimit)
                {
                    AllCollectedData.Add(NewData);

                    CurrentGain = CurrentGain + GainStep;
                    TextExtra = "Increasing gain.";
                }
            }
            // Stops on reaching the high limit, or after the gain passes the limit; e.g. a stored
            // set at 98 moves gain to 99, which ends the sweep.
            if ((CurrentGain > GainLimit) || (MeanIntensityHigh >= HighLimit))
            {
                TextExtra = "Change light intensity.";
                DoCollect = false;
            }

            // Shows the gain after the step decision, together with the averages of the batch just
            // processed.
            StatusText = "Gain:" + CurrentGain.ToString()
                + " Intensity high: " + MeanIntensityHigh.ToString("F4")
                + "\nDC mean: " + MeanDC.ToString("F4") + " STD: " + StdDC.ToString("F4")
                + "\nPower 2F mean: " + Power2F.ToString("F4") + " STD: " + Power2FSTD.ToString("F4")
                + "\nAngle 2F mean: " + Angle2F.ToString("F4") + "rad"
                + "\nPower 4F mean: " + Power4F.ToString("F4") + " STD: " + Power4FSTD.ToString("F4")
                + "\nAngle 4F mean: " + Angle4F.ToString("F4") + "rad"
                + "\n" + TextExtra + "\n";
            // Per-step buffers are reset before the next batch so samples from two gains never
            // mix.
            IntensityHighData.Clear();
            CurrentData.Clear();
            CurrentSamplesCollectedInRun = 0;
            if (DoCollect)
            {
                CollectFrequencyComponents(CurrentGain);
            }
            else
            {
                // On stopping, the live points are replaced by the stored sets and the status
                // waits for another Collect or for Apply; the sample handler is already detached.
                ClearCurrentDataAndReplotPreviousData();
                Status = CalibrationStatus.WaitingDuringCollecting;
            }
        }

        /// <summary>
        /// Redraws only the stored averaged sets, one point per gain on each "Previous" curve.
        /// </summary>
        private void ClearCurrentDataAndReplotPreviousData()
        {
            Plot.Clear();
            for (int i = 0; i < AllCollectedData.Count; i++)
            {
                GainPhaseDataSet NewIntensityResult = AllCollectedData[i];

                Plot.WaveformAdd("DCPrevious", NewIntensityResult.Gain, NewIntensityResult.DCMean);
                Plot.WaveformAdd("Power2FPrevious", NewIntensityResult.Gain, NewIntensityResult.Power2FMean);
                Plot.WaveformAdd("Power4FPrevious", NewIntensityResult.Gain, NewIntensityResult.Power4FMean);
                Plot.WaveformAdd("Angle2FPrevious", NewIntensityResult.Gain, NewIntensityResult.Angle2FMean);
                Plot.WaveformAdd("Angle4FPrevious", NewIntensityResult.Gain, NewIntensityResult.Angle4FMean);

            }
        }

        /// <summary>
        /// Writes one headerless row of 18 numbers per stored set and overwrites any existing file;
        /// the column order must match the indices Load reads.
        /// </summary>
        public override void Save(string Filename)
        {
            try
            {
                using (StreamWriter sw = new StreamWriter(Filename, false))
                {
                    CsvHelper.CsvWriter DataWriter = new CsvWriter(sw);

                    // Iterate the collected data and write to CSV
                    for (int i = 0; i < AllCollectedData.Count; i++)
                    {

                        GainPhaseDataSet NewIntensityResult = AllCollectedData[i];

                        DataWriter.WriteField<double>(NewIntensityResult.Gain);
                        DataWriter.WriteField<double>(NewIntensityResult.IntensityHigh);
                        DataWriter.WriteField<double>(NewIntensityResult.DCMean);
                        DataWriter.WriteField<double>(NewIntensityResult.DCSTD);
                        DataWriter.WriteField<double>(NewIntensityResult.Cos2FMean);
                        DataWriter.WriteField<double>(NewIntensityResult.Cos2FSTD);
                        DataWriter.WriteField<double>(NewIntensityResult.Sin2FMean);
                        DataWriter.WriteField<double>(NewIntensityResult.Sin2FSTD);
                        DataWriter.WriteField<double>(NewIntensityResult.Power2FMean);
                        DataWriter.WriteField<double>(NewIntensityResult.Power2FSTD);
                        DataWriter.WriteField<double>(NewIntensityResult.Angle2FMean);
                        DataWriter.WriteField<double>(NewIntensityResult.Cos4FMean);
                        DataWriter.WriteField<double>(NewIntensityResult.Cos4FSTD);
                        DataWriter.WriteField<double>(NewIntensityResult.Sin4FMean);
                        DataWriter.WriteField<double>(NewIntensityResult.Sin4FSTD);
                        DataWriter.WriteField<double>(NewIntensityResult.Power4FMean);
                        DataWriter.WriteField<double>(NewIntensityResult.Power4FSTD);
                        DataWriter.WriteField<double>(NewIntensityResult.Angle4FMean);

                        DataWriter.NextRecord();
                    }

                    // The writer is disposed before the using block disposes the underlying
                    // stream.
                    DataWriter.Dispose();

                }
            }
            catch (Exception E)
            {
                System.Console.WriteLine("Calibration could not open file for saving: " + Filename);
                System.Console.WriteLine(E.ToString());
                MessageBox.Show("Calibration data could not be saved.", "Error saving calibration", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Reads rows in Save's 18-column order and keeps only complete rows. It replaces the
        /// stored data only when more than 10 rows are valid, and then redraws the plot.
        /// </summary>
        public override void Load(string Filename)
        {

            try
            {
                using (StreamReader sr = new StreamReader(Filename))
                {

                    CsvHelper.Configuration.Configuration CSVConfig = new CsvHelper.Configuration.Configuration();
                    // Save writes no header, so every row is read as data.
                    CSVConfig.HasHeaderRecord = false;
                    CsvHelper.CsvReader CSVreader = new CsvReader(sr, CSVConfig);

                    List<GainPhaseDataSet> TemporaryFreqComps = new List<GainPhaseDataSet>();

                    while (CSVreader.Read())
                    {
                            GainPhaseDataSet NewIntensityResult = new GainPhaseDataSet();
                            double CurrentDouble = 0;

                            // The && short-circuits, so after the first unreadable field no
                            // further fields are read and the whole row is dropped.
                            bool AllFieldsRead = true;
                            AllFieldsRead = AllFieldsRead && CSVreader.TryGetField<double>(0, out CurrentDouble);
                            if (AllFieldsRead)
                            {
                                NewIntensityResult.Gain = CurrentDouble;
                            }

                            AllFieldsRead = AllFieldsRead && CSVreader.TryGetField<double>(1, out CurrentDouble);
                            if (AllFieldsRead)
                            {
                                NewIntensityResult.IntensityHigh = CurrentDouble;
                            }

                            AllFieldsRead = AllFieldsRead && CSVreader.TryGetField<double>(2, out CurrentDouble);
                            if (AllFieldsRead)
                            {
                                NewIntensityResult.DCMean = CurrentDouble;
                            }

                            AllFieldsRead = AllFieldsRead && CSVreader.TryGetField<double>(3, out CurrentDouble);
                            if (AllFieldsRead)
                            {
                                NewIntensityResult.DCSTD = CurrentDouble;
                            }

                            AllFieldsRead = AllFieldsRead && CSVreader.TryGetField<double>(4, out CurrentDouble);
                            if (AllFieldsRead)
                            {
                                NewIntensityResult.Cos2FMean = CurrentDouble;
                            }

                            AllFieldsRead = AllFieldsRead && CSVreader.TryGetField<double>(5, out CurrentDouble);
                            if (AllFieldsRead)
                            {
                                NewIntensityResult.Cos2FSTD = CurrentDouble;
                            }

                            AllFieldsRead = AllFieldsRead && CSVreader.TryGetField<double>(6, out CurrentDouble);
                            if (AllFieldsRead)
                            {
                                NewIntensityResult.Sin2FMean = CurrentDouble;
                            }

                            AllFieldsRead = AllFieldsRead && CSVreader.TryGetField<double>(7, out CurrentDouble);
                            if (AllFieldsRead)
                            {
                                NewIntensityResult.Sin2FSTD = CurrentDouble;
                            }

                            AllFieldsRead = AllFieldsRead && CSVreader.TryGetField<double>(8, out CurrentDouble);
                            if (AllFieldsRead)
                            {
                                NewIntensityResult.Power2FMean = CurrentDouble;
                            }

                            AllFieldsRead = AllFieldsRead && CSVreader.TryGetField<double>(9, out CurrentDouble);
                            if (AllFieldsRead)
                            {
                                NewIntensityResult.Power2FSTD = CurrentDouble;
                            }

                            AllFieldsRead = AllFieldsRead && CSVreader.TryGetField<double>(10, out CurrentDouble);
                            if (AllFieldsRead)
                            {
                                NewIntensityResult.Angle2FMean = CurrentDouble;
                            }

                            AllFieldsRead = AllFieldsRead && CSVreader.TryGetField<double>(11, out CurrentDouble);
                            if (AllFieldsRead)
                            {
                                NewIntensityResult.Cos4FMean = CurrentDouble;
                            }

                            AllFieldsRead = AllFieldsRead && CSVreader.TryGetField<double>(12, out CurrentDouble);
                            if (AllFieldsRead)
                            {
                                NewIntensityResult.Cos4FSTD = CurrentDouble;
                            }

                            AllFieldsRead = AllFieldsRead && CSVreader.TryGetField<double>(13, out CurrentDouble);
                            if (AllFieldsRead)
                            {
                                NewIntensityResult.Sin4FMean = CurrentDouble;
                            }

                            AllFieldsRead = AllFieldsRead && CSVreader.TryGetField<double>(14, out CurrentDouble);
                            if (AllFieldsRead)
                            {
                                NewIntensityResult.Sin4FSTD = CurrentDouble;
                            }

                            AllFieldsRead = AllFieldsRead && CSVreader.TryGetField<double>(15, out CurrentDouble);
                            if (AllFieldsRead)
                            {
                                NewIntensityResult.Power4FMean = CurrentDouble;
                            }

                            AllFieldsRead = AllFieldsRead && CSVreader.TryGetField<double>(16, out CurrentDouble);
                            if (AllFieldsRead)
                            {
                                NewIntensityResult.Power4FSTD = CurrentDouble;
                            }

                            AllFieldsRead = AllFieldsRead && CSVreader.TryGetField<double>(17, out CurrentDouble);
                            if (AllFieldsRead)
                            {
                                NewIntensityResult.Angle4FMean = CurrentDouble;
                            }
                            

                            // Only rows with all 18 fields parsed as doubles are kept.
                            if (AllFieldsRead)
                            {
                                TemporaryFreqComps.Add(NewIntensityResult);
                            }
                    }

                    // With 10 or fewer valid rows, the current data and status stay unchanged and
                    // no message is shown.
                    if (TemporaryFreqComps.Count > 10)
                    {
                        AllCollectedData = TemporaryFreqComps;
                        // Loaded data can be fitted with Apply or extended with another Collect,
                        // which adds new points to it.
                        Status = CalibrationStatus.WaitingDuringCollecting;
                        ClearCurrentDataAndReplotPreviousData();
                    }
                    CSVreader.Dispose();
                }
            }
            catch (Exception E)
            {
                System.Console.WriteLine("Calibration could not open file for loading: " + Filename);
                System.Console.WriteLine(E.ToString());
                MessageBox.Show("Calibration data could not be loaded.", "Error loading calibration", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
