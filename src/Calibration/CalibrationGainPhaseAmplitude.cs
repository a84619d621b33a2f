/*
 * Runs a detector-gain sweep on the PolSNAP connection, averages frequency-component readings at
 * each gain, and fits how the 2F and 4F phase and amplitude change with gain. Collect starts a
 * coarse search in steps of 5, driven by IntensityHigh notifications. CollectFrequencyComponents,
 * the DetectorGain notification, GainSetNowCollect and SerialCOM_NewFrequencyComponentReceived
 * then loop through gains in steps of 1 until NextGainStep halts the sweep. Summaries of accepted
 * gains accumulate in AllCollectedData, which Save writes and Load can replace. Apply fits
 * quadratics in gain to the unwrapped angles, runs a Nelder-Mead search for a shared DC offset and
 * amplitude terms, and can send both to the device.
 */
using CsvHelper;
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;
using StokesUI.DataConnection;
using StokesUI.Interface;
using StokesUI.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace StokesUI.Calibration
{
    public class CalibrationGainPhaseAmplitude : CalibrationRoutineBase
    {
        /// <summary>
        /// Starting values for the four input parameters. Collect and Apply read the edited values
        /// back by the same names, so a renamed parameter must be renamed there too.
        /// </summary>
        private static double DefaultSamplesToAverage = 16;
        private static double DefaultLowSetPoint = 0.05;
        private static double DefaultHighSetPoint = 0.75;
        private static double DefaultDCOffset = 0.0008;

        private CalibrationPlotModel Plot;
        private PolSNAPDataConnection SerialCOM;

        /// <summary>
        /// IntensityHigh reports received while a gain run is collecting. NextGainStep averages
        /// them into the run's intensity and clears the list, and the live plot checks their
        /// running average against LowLimit.
        /// </summary>
        List<double> IntensityHighData = new List<double>();

        /// <summary>
        /// True from SendInitialSetup until the coarse search picks a starting gain. While it is
        /// set, IntensityHigh reports go to InitialSetupIntensityReceived instead of
        /// IntensityHighData.
        /// </summary>
        bool InitialGainSetupUnderway = false;
        private double InitialIntensityHigh = 0.0;
        /// <summary>
        /// Coarse search step. The search never leaves CurrentGain above GainLimit, and the fine
        /// sweep stops once a step takes it past GainLimit, so no stored gain exceeds 98.
        /// </summary>
        private double InitialGainStep = 5;
        /// <summary>
        /// Collect overwrites both limits from the "Low limit" and "High limit" inputs.
        /// </summary>
        private double LowLimit = 0.05;
        private double HighLimit = 0.8;
        private double CurrentGain = 0.0;
        private double GainStep = 1.0;
        private double GainLimit = 98.0;
        /// <summary>
        /// Set just before a gain command whose DetectorGain notification should start sampling.
        /// The handler clears it, so only the first such notification triggers GainSetNowCollect.
        /// </summary>
        bool SettingGainForFrequencyComponents = false;

        /// <summary>
        /// Readings per gain run, read from the input and raised to at least 4 by Collect.
        /// CurrentSamplesCollectedInRun counts toward it and is reset after each run.
        /// </summary>
        int SamplesToAverage = 16;
        int CurrentSamplesCollectedInRun = 0;

        /// <summary>
        /// Raw readings of the current gain run, summarised and then cleared by NextGainStep.
        /// </summary>
        List<FrequencyComponentVector> CurrentData = new List<FrequencyComponentVector>();

        /// <summary>
        /// One summary per accepted gain, in collection order. Collect does not clear it, so a
        /// sweep after a light change appends to earlier sweeps until Reset or a successful Load
        /// replaces the list.
        /// </summary>
        List<GainPhaseDataSet> AllCollectedData = new List<GainPhaseDataSet>();
        
        /// <summary>
        /// Registers the input and output parameters and the plot traces. Nothing is subscribed on
        /// SerialCOM until Collect runs.
        /// </summary>
        public CalibrationGainPhaseAmplitude(PolSNAPDataConnection SerialCOM)
        {
            this.Name = "Phase lag and amplitude with gain";
            this.Status = CalibrationStatus.Uncollected;

            this.SerialCOM = SerialCOM;

            // setup parameters
            OnPropertyChangeKeyValue NewParameter;
            NewParameter = new OnPropertyChangeKeyValue("Average over", DefaultSamplesToAverage, "F0");
            InputParameterCollection.Add(NewParameter);
            NewParameter = new OnPropertyChangeKeyValue("High limit", DefaultHighSetPoint, "F4");
            InputParameterCollection.Add(NewParameter);
            NewParameter = new OnPropertyChangeKeyValue("Low limit", DefaultLowSetPoint, "F4");
            InputParameterCollection.Add(NewParameter);
            NewParameter = new OnPropertyChangeKeyValue("Starting DC offset", DefaultDCOffset, "F8");
            InputParameterCollection.Add(NewParameter);

            // Output names are the keys Apply writes to; all of them stay at zero until a fit
            // runs.
            OnPropertyChangeKeyValue Phase2FSlope = new OnPropertyChangeKeyValue("Phase 2F slope", 0, "F6");
            OnPropertyChangeKeyValue Phase2FQuadratic = new OnPropertyChangeKeyValue("Phase 2F nonlinear", 0, "F6");
            OnPropertyChangeKeyValue Phase4FSlope = new OnPropertyChangeKeyValue("Phase 4F slope", 0, "F6");
            OnPropertyChangeKeyValue Phase4FQuadratic = new OnPropertyChangeKeyValue("Phase 4F nonlinear", 0, "F6");
            OnPropertyChangeKeyValue DCOffset = new OnPropertyChangeKeyValue("DC offset", 0, "F6");
            OnPropertyChangeKeyValue Amplitude2FSlope = new OnPropertyChangeKeyValue("Amplitude 2F slope", 0, "F6");
            OnPropertyChangeKeyValue Amplitude2FQuadratic = new OnPropertyChangeKeyValue("Amplitude 2F nonlinear", 0, "F6");
            OnPropertyChangeKeyValue Amplitude4FSlope = new OnPropertyChangeKeyValue("Amplitude 4F slope", 0, "F6");
            OnPropertyChangeKeyValue Amplitude4FQuadratic = new OnPropertyChangeKeyValue("Amplitude 4F nonlinear", 0, "F6");
            OutputParameterCollection.Add(Phase2FSlope);
            OutputParameterCollection.Add(Phase2FQuadratic);
            OutputParameterCollection.Add(Phase4FSlope);
            OutputParameterCollection.Add(Phase4FQuadratic);
            OutputParameterCollection.Add(DCOffset);
            OutputParameterCollection.Add(Amplitude2FSlope);
            OutputParameterCollection.Add(Amplitude2FQuadratic);
            OutputParameterCollection.Add(Amplitude4FSlope);
            OutputParameterCollection.Add(Amplitude4FQuadratic);

            Plot = new CalibrationPlotModel(1, 2, true, true);

            // Trace names must match the names later passed to WaveformAdd. DC and power traces
            // use 0 as the third argument and angle traces use 1. The fit traces are the only ones
            // created with false as the last argument.
            Plot.CreateWaveform("DC", 0, 0, true);
            Plot.CreateWaveform("Power2F", 0, 0, true);
            Plot.CreateWaveform("Power4F", 0, 0, true);
            Plot.CreateWaveform("Power2FFit", 0, 0, false);
            Plot.CreateWaveform("Power4FFit", 0, 0, false);
            Plot.CreateWaveform("Angle2F", 0, 1, true);
            Plot.CreateWaveform("Angle4F", 0, 1, true);
            Plot.CreateWaveform("DCPrevious", 0, 0, true);
            Plot.CreateWaveform("Power2FPrevious", 0, 0, true);
            Plot.CreateWaveform("Power4FPrevious", 0, 0, true);
            Plot.CreateWaveform("Angle2FPrevious", 0, 1, true);
            Plot.CreateWaveform("Angle4FPrevious", 0, 1, true);
            Plot.CreateWaveform("Angle2FFit", 0, 1, false);
            Plot.CreateWaveform("Angle4FFit", 0, 1, false);

            MainPlotModel = Plot;
        }

        /// <summary>
        /// Handles SerialCOM.PropertyChanged, which Collect subscribes.
        /// </summary>
        void SerialCOM_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e != null)
            {
                // During the coarse search each IntensityHigh report drives the next search step;
                // otherwise the report is stored for the running gain's intensity average.
                if (e.PropertyName == "IntensityHigh")
                {
                    if (InitialGainSetupUnderway)
                    {
                        this.InitialSetupIntensityReceived(SerialCOM.IntensityHigh);
                    }
                    else
                    {
                        IntensityHighData.Add(SerialCOM.IntensityHigh);
                    }
                }
                if(e.PropertyName == "DetectorGain")
                {
                    if (SettingGainForFrequencyComponents)
                    {
                        // Clearing the flag before calling on means a repeated DetectorGain
                        // notification cannot request a second batch of readings.
                        SettingGainForFrequencyComponents = false;
                        GainSetNowCollect();
                    }
                }
            }
        }

        /// <summary>
        /// Corrects each measured harmonic power for gain and divides it by the offset DC, element
        /// by element: Power / (1 + p1*g + p2*g^2) / (DC + p0). Example: p = [0.001, 0.01, 0], g =
        /// 10, DC = 0.2 and Power = 0.1 give 1.1, then 0.0909, then about 0.452. Parameters must
        /// hold three elements.
        /// </summary>
        private Vector<double> CalculateTheoreticalDCRatio(Vector<double> Parameters, Vector<double> Gain, Vector<double> DC, Vector<double> Power)
        {
            Vector<double> RelPhase = 1 + Parameters[1] * Gain + Parameters[2] * Gain.PointwisePower(2);
            Vector<double> AmplitudePowerAdjusted = Power.PointwiseDivide(RelPhase);
            Vector<double> HypotheticalDCRatio = (AmplitudePowerAdjusted / (DC + Parameters[0]));
            return HypotheticalDCRatio;
        }

        /// <summary>
        /// Cost for the Nelder-Mead search. Parameters are [DC offset, 2F slope, 2F quadratic, 4F
        /// slope, 4F quadratic], with the offset shared by both harmonics. Each harmonic adds the
        /// square root of the summed squared deviations of its corrected ratio from that ratio's
        /// mean. The two terms are combined in quadrature, so the cost is zero only when both
        /// corrected ratios are constant across gain.
        /// </summary>
        private double ErrorFunctionAmplitude(Vector<double> Parameters, Vector<double> Gain, Vector<double> DC, Vector<double> Power2F, Vector<double> Power4F)
        {
            Vector<double> P2 = Vector<double>.Build.DenseOfArray(new double[] { Parameters[0], Parameters[1], Parameters[2] });
            Vector<double> P4 = Vector<double>.Build.DenseOfArray(new double[] { Parameters[0], Parameters[3], Parameters[4] });

            Vector<double> TheoreticalDCRatio2F = CalculateTheoreticalDCRatio(P2, Gain, DC, Power2F);
            Vector<double> TheoreticalDCRatio4F = CalculateTheoreticalDCRatio(P4, Gain, DC, Power4F);

            // There is no division by the point count. Example: ratios 0.4 and 0.6 give sqrt(0.01
            // + 0.01), about 0.141.
            double RMS2F = Math.Sqrt((TheoreticalDCRatio2F - TheoreticalDCRatio2F.Average()).PointwisePower(2).Sum());
            double RMS4F = Math.Sqrt((TheoreticalDCRatio4F - TheoreticalDCRatio4F.Average()).PointwisePower(2).Sum());

            double TotalRMS = Math.Sqrt(Math.Pow(RMS2F,2) + Math.Pow(RMS4F,2));

            return TotalRMS;
        }

        /// <summary>
        /// Needs more than 10 summaries, so at least 11; with fewer it only shows a message. It
        /// unwraps the angles in collection order and fits a quadratic in gain to each. Quadratics
        /// fitted to the raw amplitude ratios only seed the optimizer. After Nelder-Mead it
        /// publishes the outputs, replots, and asks before sending anything to the device.
        /// </summary>
        public override void Apply()
        {
            if (AllCollectedData.Count > 10)
            {
                double[] GainArray = new double[AllCollectedData.Count];
                double[] Angle2FArray = new double[AllCollectedData.Count];
                double[] Angle4FArray = new double[AllCollectedData.Count];
                double[] DCMeanArray = new double[AllCollectedData.Count];
                double[] Power2FMeanArray = new double[AllCollectedData.Count];
                double[] Power4FMeanArray = new double[AllCollectedData.Count];
                double[] Amp2FMeanArray = new double[AllCollectedData.Count];
                double[] Amp4FMeanArray = new double[AllCollectedData.Count];
                // Used both to form the raw amplitude ratios and as the optimizer's starting DC
                // offset.
                double StartingDCOffset = InputParameterCollection["Starting DC offset"];

                // Count of 2π turns added to keep each angle series continuous. The count persists
                // across iterations, so one correction carries to every later point.
                int Angle2FModulos = 0;
                int Angle4FModulos = 0;
                for (int i = 0; i < AllCollectedData.Count; i++)
                {
                    GainPhaseDataSet data = AllCollectedData[i];
                    GainArray[i] = data.Gain;
                    Angle2FArray[i] = (Angle2FModulos * 2.0 * Math.PI) + data.Angle2FMean;
                    Angle4FArray[i] = (Angle4FModulos * 2.0 * Math.PI) + data.Angle4FMean;
                    if(i > 0)
                    {
                        // A jump larger than 1.5π between consecutive entries is taken as a wrap
                        // of Atan2, and the first assignment above is only a provisional value for
                        // this test. Example: previous 3.0 rad and raw -3.1 rad with count 0 give
                        // a diff of -6.1, below -4.71. The count becomes 1 and the point is stored
                        // as -3.1 + 2π, about 3.18. Entries are compared in list order, not gain
                        // order, so an appended sweep is unwrapped against the last point of the
                        // sweep before it.
                        double diff = Angle2FArray[i] - Angle2FArray[i - 1];
                        if(diff > (Math.PI * 1.5))
                        {
                            Angle2FModulos--;
                        }else if(diff  < -(Math.PI * 1.5))
                        {
                            Angle2FModulos++;
                        }
                        Angle2FArray[i] = (Angle2FModulos * 2.0 * Math.PI) + data.Angle2FMean;
                        double diff4F = Angle4FArray[i] - Angle4FArray[i - 1];
                        if(diff4F > (Math.PI * 1.5))
                        {
                            Angle4FModulos--;
                        }
                        else if(diff4F < -(Math.PI * 1.5))
                        {
                            Angle4FModulos++;
                        }
                        Angle4FArray[i] = (Angle4FModulos * 2.0 * Math.PI) + data.Angle4FMean;
                    }
                    DCMeanArray[i] = data.DCMean;
                    Power2FMeanArray[i] = data.Power2FMean;
                    Power4FMeanArray[i] = data.Power4FMean;
                    // Example: Power 0.1, DC 0.2 and offset 0.0008 give 0.1 / 0.2008, about 0.498.
                    Amp2FMeanArray[i] = Power2FMeanArray[i] / (DCMeanArray[i] + StartingDCOffset);
                    Amp4FMeanArray[i] = Power4FMeanArray[i] / (DCMeanArray[i] + StartingDCOffset);
                }

                // Fit.Polynomial returns coefficients lowest order first, so index 1 is the slope
                // and index 2 the quadratic term. The constant term of the angle fits is never
                // sent to the device.
                double[] P2Angle = Fit.Polynomial(GainArray, Angle2FArray, 2);
                double[] P4Angle = Fit.Polynomial(GainArray, Angle4FArray, 2);
                double[] P2Amp = Fit.Polynomial(GainArray, Amp2FMeanArray, 2);
                double[] P4Amp = Fit.Polynomial(GainArray, Amp4FMeanArray, 2);

                OptimizerNelderMead NM = new OptimizerNelderMead();

                // Seeds the five-element vector in the order ErrorFunctionAmplitude expects,
                // taking the slope and quadratic terms from the amplitude-ratio fits.
                Vector<double> InitialGuess = Vector<double>.Build.DenseOfArray(new double[] { StartingDCOffset, P2Amp[1], P2Amp[2], P4Amp[1], P4Amp[2] });

                Vector<double> GainVector = Vector<double>.Build.DenseOfArray(GainArray);
                Vector<double> DCVector = Vector<double>.Build.DenseOfArray(DCMeanArray);
                Vector<double> Power2FVector = Vector<double>.Build.DenseOfArray(Power2FMeanArray);
                Vector<double> Power4FVector = Vector<double>.Build.DenseOfArray(Power4FMeanArray);

                // The lambda captures the measured vectors, so fmin varies only the parameter
                // vector.
                Func<Vector<double>,double> myFunc = new Func<Vector<double>, double>(s => ErrorFunctionAmplitude(s, GainVector, DCVector, Power2FVector, Power4FVector));

                OptimizerNelderMead.MinimizerResults Result = NM.fmin(myFunc, InitialGuess);

                // Splits the optimum into the two three-element vectors
                // CalculateTheoreticalDCRatio takes; both share element 0.
                Vector<double> FitP2 = Vector<double>.Build.DenseOfArray(new double[] { Result.Result[0], Result.Result[1], Result.Result[2] });
                Vector<double> FitP4 = Vector<double>.Build.DenseOfArray(new double[] { Result.Result[0], Result.Result[3], Result.Result[4] });

                // These hold the gain-corrected power-to-DC ratios at each measured gain and are
                // drawn as the Power2FFit and Power4FFit traces; they are not angles.
                Vector<double> Angle2FFitResult = CalculateTheoreticalDCRatio(FitP2, GainVector, DCVector, Power2FVector);
                Vector<double> Angle4FFitResult = CalculateTheoreticalDCRatio(FitP4, GainVector, DCVector, Power4FVector);

                OutputParameterCollection["Phase 2F slope"] = P2Angle[1];
                OutputParameterCollection["Phase 2F nonlinear"] = P2Angle[2];
                OutputParameterCollection["Phase 4F slope"] = P4Angle[1];
                OutputParameterCollection["Phase 4F nonlinear"] = P4Angle[2];
                OutputParameterCollection["DC offset"] = Result.Result[0];
                OutputParameterCollection["Amplitude 2F slope"] = Result.Result[1];
                OutputParameterCollection["Amplitude 2F nonlinear"] = Result.Result[2];
                OutputParameterCollection["Amplitude 4F slope"] = Result.Result[3];
                OutputParameterCollection["Amplitude 4F nonlinear"] = Result.Result[4];

                // Live and previous traces are removed; only the unwrapped angles, their quadratic
                // fits and the corrected ratios are redrawn.
                Plot.Clear();
                for(int i = 0; i < GainArray.Length; i++)
                {
                    Plot.WaveformAdd("Angle2F", GainArray[i], Angle2FArray[i]);
                    Plot.WaveformAdd("Angle4F", GainArray[i], Angle4FArray[i]);
                    Plot.WaveformAdd("Angle2FFit", GainArray[i], Evaluate.Polynomial(GainArray[i], P2Angle));
                    Plot.WaveformAdd("Angle4FFit", GainArray[i], Evaluate.Polynomial(GainArray[i], P4Angle));
                    Plot.WaveformAdd("Power2FFit", GainArray[i], Angle2FFitResult[i]);
                    Plot.WaveformAdd("Power4FFit", GainArray[i], Angle4FFitResult[i]);
                }

                // The status becomes Collected whether or not the user applies, and Cancel leaves
                // this status unchanged.
                Status = CalibrationStatus.Collected;

                MessageBoxResult result = MessageBox.Show("Apply calibration?", "Apply", MessageBoxButton.YesNo, MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    // Angle corrections go with a constant term of 0 and amplitude corrections
                    // with 1, matching the 1 + slope*g + quad*g^2 form used in the fit. The DC
                    // adjustment takes the shared offset from FitP2, which equals FitP4[0].
                    SerialCOM.SetAdjustment2F(0, P2Angle[1], P2Angle[2]);
                    SerialCOM.SetAdjustment4F(0, P4Angle[1], P4Angle[2]);
                    SerialCOM.SetGainAdjustment2F(1, FitP2[1], FitP2[2]);
                    SerialCOM.SetGainAdjustment4F(1, FitP4[1], FitP4[2]);
                    SerialCOM.SetGainAdjustmentDC(FitP2[0], 0, 0);
                }

            }
            else
            {
                MessageBox.Show("Too few datapoints, please collect additional data.", "Error");
            }
        }

        /// <summary>
        /// Both handlers are detached before sampling stops, so notifications that still arrive no
        /// longer drive the sweep.
        /// </summary>
        public override void Cancel()
        {
            SerialCOM.PropertyChanged -= SerialCOM_PropertyChanged;
            SerialCOM.NewFrequencyComponentReceived -= SerialCOM_NewFrequencyComponentReceived;
            // The motor is refused while sampling, so a running sweep is stopped first.
            if (SerialCOM.IsSampling)
            {
                SerialCOM.StopSamples();
            }
            SerialCOM.SetMotorOff();
            // A finished calibration stays Collected after a cancel; any other state returns to
            // Uncollected.
            if (Status != CalibrationStatus.Collected)
            {
                Status = CalibrationStatus.Uncollected;
            }
        }

        /// <summary>
        /// Clears the accumulated summaries and the plot without detaching handlers or sending
        /// anything to the device.
        /// </summary>
        public override void Reset()
        {
            CurrentSamplesCollectedInRun = 0;
            CurrentGain = 0.0;
            CurrentData.Clear();
            Plot.Clear();
            AllCollectedData.Clear();
            Status = CalibrationStatus.Uncollected;
        }

        /// <summary>
        /// Starts a sweep, and is also how a sweep continues after a "Change light intensity."
        /// halt. The coarse gain search restarts from 0 each time, while AllCollectedData is kept.
        /// </summary>
        public override void Collect()
        {
            Status = CalibrationStatus.Collecting;
            LowLimit = InputParameterCollection["Low limit"];
            HighLimit = InputParameterCollection["High limit"];
            SamplesToAverage = (int)InputParameterCollection["Average over"];

            // Fewer than 4 readings per gain are raised to 4. The cast above truncates, so 7.9
            // becomes 7.
            if(SamplesToAverage < 4)
            {
                SamplesToAverage = 4;
            }

            CurrentSamplesCollectedInRun = 0;
            IntensityHighData.Clear();
            CurrentData.Clear();
            CurrentGain = 0.0;

            // Removing the handler before adding it keeps exactly one subscription when Collect
            // runs repeatedly.
            SerialCOM.PropertyChanged -= SerialCOM_PropertyChanged;
            SerialCOM.PropertyChanged += SerialCOM_PropertyChanged;

            SerialCOM.MotorSpeed = 255;

            SendInitialSetup();
        }

        /// <summary>
        /// Begins the coarse search. It enables hi/low reports, sets the current gain and requests
        /// a single reading, and the next IntensityHigh notification continues in
        /// InitialSetupIntensityReceived.
        /// </summary>
        private void SendInitialSetup()
        {
            // Detaching here keeps readings taken during the search from counting toward a gain
            // run.
            SerialCOM.NewFrequencyComponentReceived -= SerialCOM_NewFrequencyComponentReceived;
            InitialGainSetupUnderway = true;
            SerialCOM.SetHiLowReport(true);
            // Pauses 10 ms between consecutive commands on the connection.
            System.Threading.Thread.Sleep(10);
            SerialCOM.SetGetDetectorGain((float)CurrentGain);
            System.Threading.Thread.Sleep(10);
            SerialCOM.GetFrequencyComponent(1);
        }

        /// <summary>
        /// One coarse-search step, where OldGain is the gain the reported intensity belongs to.
        /// Once intensity exceeds LowLimit, the gain is stepped back by 5 and the fine sweep starts
        /// there; otherwise the gain rises by 5 and another reading is requested. Example with
        /// LowLimit 0.05: 0.01 at gain 0 up to 0.06 at gain 20 starts the sweep at 15. If the next
        /// step would pass 98, the sweep starts at 93 without further search.
        /// </summary>
        private void InitialSetupIntensityReceived(double InputIntensityHigh)
        {
            this.InitialIntensityHigh = InputIntensityHigh;
            double OldGain = CurrentGain;
            if (this.InitialIntensityHigh > LowLimit)
            {
                this.CurrentGain -= InitialGainStep;
                if(this.CurrentGain > GainLimit)
                {
                    this.CurrentGain = GainLimit;
                }
                if(this.CurrentGain < 0)
                {
                    this.CurrentGain = 0;
                }

                // CollectFrequencyComponents below sends the gain again, this time with the flag
                // set.
                SerialCOM.SetGetDetectorGain((float)CurrentGain);
                System.Threading.Thread.Sleep(10);
                this.StatusText = "Initial setup complete.\nGain: " + OldGain.ToString("F1") + " Intensity: " + this.InitialIntensityHigh.ToString("F4") + "\n";

                InitialGainSetupUnderway = false;
                CollectFrequencyComponents(CurrentGain);
            }
            else
            {
                this.CurrentGain += InitialGainStep;
                if (this.CurrentGain > GainLimit)
                {
                    // The gain is not sent in this branch; CollectFrequencyComponents sends it.
                    this.CurrentGain = GainLimit - InitialGainStep;
                    if (this.CurrentGain < 0)
                    {
                        this.CurrentGain = 0;
                    }
                    this.StatusText = "Initial setup complete.\nGain: " + OldGain.ToString("F1") + " Intensity: " + this.InitialIntensityHigh.ToString("F4") + "\n";
                    InitialGainSetupUnderway = false;
                    CollectFrequencyComponents(CurrentGain);
                }
                else
                {
                    SerialCOM.SetGetDetectorGain((float)CurrentGain);
                    System.Threading.Thread.Sleep(10);

                    this.StatusText = "Initial setup running.\nGain: " + OldGain.ToString("F1") + " Intensity: " + this.InitialIntensityHigh.ToString("F4") + "\n";

                    SerialCOM.GetFrequencyComponent(1);
                }
            }
        }

        /// <summary>
        /// Starts a fine run. It drops queued readings so the run averages only readings queued
        /// after this point, sets the flag, then sends the gain. The DetectorGain notification
        /// continues in GainSetNowCollect.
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
        /// Re-attaches the reading handler, removing it first to keep one subscription, and asks
        /// for SamplesToAverage readings.
        /// </summary>
        private void GainSetNowCollect()
        {
            SerialCOM.NewFrequencyComponentReceived -= SerialCOM_NewFrequencyComponentReceived;
            SerialCOM.NewFrequencyComponentReceived += SerialCOM_NewFrequencyComponentReceived;
            SerialCOM.GetFrequencyComponent(SamplesToAverage);
        }

        private void SerialCOM_NewFrequencyComponentReceived()
        {
            // Each notification takes one reading from the head of the queue.
            FrequencyComponentVector CurrentReading = SerialCOM.FreqCompQueue.Dequeue();
            CurrentData.Add(CurrentReading);
            // Live traces are drawn only while the run's average intensity so far exceeds
            // LowLimit, but readings are stored for averaging either way.
            if (IntensityHighData.Count > 0 && IntensityHighData.Average() > LowLimit)
            {
                Plot.WaveformAdd("DC", CurrentGain, CurrentReading.DC);
                Plot.WaveformAdd("Power2F", CurrentGain, CurrentReading.Power2F);
                Plot.WaveformAdd("Power4F", CurrentGain, CurrentReading.Power4F);
                Plot.WaveformAdd("Angle2F", CurrentGain, CurrentReading.Angle2F);
                Plot.WaveformAdd("Angle4F", CurrentGain, CurrentReading.Angle4F);
            }

            // After SamplesToAverage readings the run is summarised. NextGainStep detaches this
            // handler first, so later readings are not counted.
            CurrentSamplesCollectedInRun++;
            if (CurrentSamplesCollectedInRun >= SamplesToAverage)
            {
                NextGainStep();
            }
        }

        /// <summary>
        /// Summarises the run and picks the next gain. Below LowLimit the gain rises by 1 and
        /// nothing is stored; between the limits the summary is stored and the gain rises by 1. At
        /// or above HighLimit, or with the gain past 98, the sweep halts with status
        /// WaitingDuringCollecting. Example: Cos2FMean 0.03 and Sin2FMean 0.04 give Power2FMean
        /// 0.05 and Angle2FMean about 0.927 rad.
        /// </summary>
        private void NextGainStep()
        {
            int DataPoints = this.CurrentData.Count;
            SerialCOM.NewFrequencyComponentReceived -= SerialCOM_NewFrequencyComponentReceived;

            Vector<double> DCArray = Vector<double>.Build.Dense(DataPoints, 0);
            Vector<double> Cos2FArray = Vector<double>.Build.Dense(DataPoints, 0);
            Vector<double> Sin2FArray = Vector<double>.Build.Dense(DataPoints, 0);
            Vector<double> Cos4FArray = Vector<double>.Build.Dense(DataPoints, 0);
            Vector<double> Sin4FArray = Vector<double>.Build.Dense(DataPoints, 0);

            for (int i = 0; i < DataPoints; i++)
            {
                DCArray[i] = CurrentData[i].DC;
                Cos2FArray[i] = CurrentData[i].Cos2F;
                Sin2FArray[i] = CurrentData[i].Sin2F;
                Cos4FArray[i] = CurrentData[i].Cos4F;
                Sin4FArray[i] = CurrentData[i].Sin4F;
            }

            double DCMean = DCArray.Average();
            // Each STD value is the square root of the summed squared deviations, with no division
            // by the count, and Save writes this value.
            double DCSTD = (DCArray - DCMean).L2Norm();

            double Cos2FMean = Cos2FArray.Average();
            double Cos2FSTD = (Cos2FArray - Cos2FMean).L2Norm();

            double Sin2FMean = Sin2FArray.Average();
            double Sin2FSTD = (Sin2FArray - Sin2FMean).L2Norm();

            double Cos4FMean = Cos4FArray.Average();
            double Cos4FSTD = (Cos4FArray - Cos4FMean).L2Norm();

            double Sin4FMean = Sin4FArray.Average();
            double Sin4FSTD = (Sin4FArray - Sin4FMean).L2Norm();

            // Magnitude and angle come from the mean cosine and sine, not from per-reading values.
            // Atan2 gives angles in (-π, π], which Apply later unwraps.
            double Power2FMean = Math.Sqrt((Cos2FMean * Cos2FMean) + (Sin2FMean * Sin2FMean));
            double Power2FSTD = Math.Sqrt((Cos2FSTD * Cos2FSTD) + (Sin2FSTD * Sin2FSTD));
            double Angle2FMean = Math.Atan2(Sin2FMean, Cos2FMean);

            double Power4FMean = Math.Sqrt((Cos4FMean * Cos4FMean) + (Sin4FMean * Sin4FMean));
            double Power4FSTD = Math.Sqrt((Cos4FSTD * Cos4FSTD) + (Sin4FSTD * Sin4FSTD));
            double Angle4FMean = Math.Atan2(Sin4FMean, Cos4FMean);

            // Average of the intensity reports that arrived during this run. The list needs at
            // least one report, because Enumerable.Average throws on an empty sequence.
            double IntensityHigh = IntensityHighData.Average();

            GainPhaseDataSet NewData = new GainPhaseDataSet
            {
                Gain = CurrentGain,
                IntensityHigh = IntensityHigh,
                DCMean = DCMean, DCSTD = DCSTD,
                Cos2FMean = Cos2FMean, Cos2FSTD = Cos2FSTD,
                Sin2FMean = Sin2FMean, Sin2FSTD = Sin2FSTD,
                Power2FMean = Power2FMean, Power2FSTD = Power2FSTD, Angle2FMean = Angle2FMean,
                Cos4FMean = Cos4FMean, Cos4FSTD = Cos4FSTD,
                Sin4FMean = Sin4FMean, Sin4FSTD = Sin4FSTD,
                Power4FMean = Power4FMean, Power4FSTD = Power4FSTD, Angle4FMean = Angle4FMean
            };

            bool DoContinue = true;

            string AdaptationString = "";

            if (IntensityHigh < LowLimit)
            {
                CurrentGain += GainStep;
                AdaptationString = "Intensity too low.";
            }
            else if (IntensityHigh < HighLimit)
            {
                AllCollectedData.Add(NewData);
                CurrentGain += GainStep;
                AdaptationString = "Increasing gain.";
            }
            // An intensity at or above HighLimit halts the sweep without raising the gain, and
            // that run is not stored.
            if ((CurrentGain > GainLimit) || (IntensityHigh >= HighLimit))
            {
                AdaptationString = "Change light intensity.";
                DoContinue = false;
            }

            StatusText = "Gain:" + CurrentGain.ToString() + " Intensity high: " + IntensityHigh.ToString("F4") +
                "\nDC mean: " + DCMean.ToString("F4") + " STD: " + DCSTD.ToString("F4") +
                "\nPower 2F mean: " + Power2FMean.ToString("F4") + " STD: " + Power2FSTD.ToString("F4") +
                "\nAngle 2F mean: " + Angle2FMean.ToString("F4") + "rad" +
                "\nPower 4F mean: " + Power4FMean.ToString("F4") + " STD: " + Power4FSTD.ToString("F4") +
                "\nAngle 4F mean: " + Angle4FMean.ToString("F4") + "rad\n" + AdaptationString + "\n";

            // Run buffers are emptied before the next run can start.
            IntensityHighData.Clear();
            CurrentData.Clear();
            CurrentSamplesCollectedInRun = 0;

            if (DoContinue)
            {
                this.CollectFrequencyComponents(CurrentGain);
            }
            else
            {
                // The plot now shows every accumulated summary as Previous traces. Calling Collect
                // again runs a fresh coarse search and appends to these.
                ClearCurrentDataAndReplotPreviousData();
                Status = CalibrationStatus.WaitingDuringCollecting;
            }
        }

        /// <summary>
        /// Redraws every accumulated summary; used when a sweep halts and after Load.
        /// </summary>
        private void ClearCurrentDataAndReplotPreviousData()
        {
            Plot.Clear();
            for (int i = 0; i < AllCollectedData.Count; i++)
            {
                GainPhaseDataSet data = AllCollectedData[i];
                Plot.WaveformAdd("DCPrevious", data.Gain, data.DCMean);
                Plot.WaveformAdd("Power2FPrevious", data.Gain, data.Power2FMean);
                Plot.WaveformAdd("Power4FPrevious", data.Gain, data.Power4FMean);
                Plot.WaveformAdd("Angle2FPrevious", data.Gain, data.Angle2FMean);
                Plot.WaveformAdd("Angle4FPrevious", data.Gain, data.Angle4FMean);
            }
        }

        /// <summary>
        /// Writes one header-less CSV row of 18 values per summary, in the column order Load reads,
        /// overwriting any existing file. Any failure is logged to the console and reported in a
        /// message box.
        /// </summary>
        public override void Save(String Filename)
        {
            try
            {
                using (var writer = new System.IO.StreamWriter(Filename, false))
                using (var csvwriter = new CsvWriter(writer))
                {
                    for (int j = 0; j < AllCollectedData.Count; j++)
                    {
                        GainPhaseDataSet data = AllCollectedData[j];
                        csvwriter.WriteField(data.Gain);
                        csvwriter.WriteField(data.IntensityHigh);
                        csvwriter.WriteField(data.DCMean);
                        csvwriter.WriteField(data.DCSTD);
                        csvwriter.WriteField(data.Cos2FMean);
                        csvwriter.WriteField(data.Cos2FSTD);
                        csvwriter.WriteField(data.Sin2FMean);
                        csvwriter.WriteField(data.Sin2FSTD);
                        csvwriter.WriteField(data.Power2FMean);
                        csvwriter.WriteField(data.Power2FSTD);
                        csvwriter.WriteField(data.Angle2FMean);
                        csvwriter.WriteField(data.Cos4FMean);
                        csvwriter.WriteField(data.Cos4FSTD);
                        csvwriter.WriteField(data.Sin4FMean);
                        csvwriter.WriteField(data.Sin4FSTD);
                        csvwriter.WriteField(data.Power4FMean);
                        csvwriter.WriteField(data.Power4FSTD);
                        csvwriter.WriteField(data.Angle4FMean);
                        csvwriter.NextRecord();
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Calibration could not open file for saving: " + Filename);
                Console.WriteLine(e.ToString());
                MessageBox.Show("Calibration data could not be saved.", "Error saving calibration", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Reads rows in Save's column order. A row is kept only if all 18 fields parse as numbers:
        /// once a field fails, the &amp;&amp; chain skips the rest and the row is dropped, so a
        /// 17-field row is skipped. Loaded rows replace the accumulated data only when more than 10
        /// are valid; with 10 or fewer nothing changes and no message appears.
        /// </summary>
        public override void Load(String Filename)
        {
            try
            {
                using (var reader = new System.IO.StreamReader(Filename))
                {
                    var config = new CsvHelper.Configuration.Configuration
                    {
                        HasHeaderRecord = false
                    };
                    
                    using (var csv = new CsvReader(reader, config))
                    {
                        List<GainPhaseDataSet> LoadedData = new List<GainPhaseDataSet>();
                        while (csv.Read())
                        {
                            GainPhaseDataSet NewData = new GainPhaseDataSet();

                            double tmp = 0;
                            bool res = true;

                            res = res && csv.TryGetField(0, out tmp);
                            if (res)
                            {
                                NewData.Gain = tmp;
                            }
                            res = res && csv.TryGetField(1, out tmp);
                            if (res)
                            {
                                NewData.IntensityHigh = tmp;
                            }
                            res = res && csv.TryGetField(2, out tmp);
                            if (res)
                            {
                                NewData.DCMean = tmp;
                            }
                            res = res && csv.TryGetField(3, out tmp);
                            if (res)
                            {
                                NewData.DCSTD = tmp;
                            }
                            res = res && csv.TryGetField(4, out tmp);
                            if (res)
                            {
                                NewData.Cos2FMean = tmp;
                            }
                            res = res && csv.TryGetField(5, out tmp);
                            if (res)
                            {
                                NewData.Cos2FSTD = tmp;
                            }
                            res = res && csv.TryGetField(6, out tmp);
                            if (res)
                            {
                                NewData.Sin2FMean = tmp;
                            }
                            res = res && csv.TryGetField(7, out tmp);
                            if (res)
                            {
                                NewData.Sin2FSTD = tmp;
                            }
                            res = res && csv.TryGetField(8, out tmp);
                            if (res)
                            {
                                NewData.Power2FMean = tmp;
                            }
                            res = res && csv.TryGetField(9, out tmp);
                            if (res)
                            {
                                NewData.Power2FSTD = tmp;
                            }
                            res = res && csv.TryGetField(10, out tmp);
                            if (res)
                            {
                                NewData.Angle2FMean = tmp;
                            }
                            res = res && csv.TryGetField(11, out tmp);
                            if (res)
                            {
                                NewData.Cos4FMean = tmp;
                            }
                            res = res && csv.TryGetField(12, out tmp);
                            if (res)
                            {
                                NewData.Cos4FSTD = tmp;
                            }
                            res = res && csv.TryGetField(13, out tmp);
                            if (res)
                            {
                                NewData.Sin4FMean = tmp;
                            }
                            res = res && csv.TryGetField(14, out tmp);
                            if (res)
                            {
                                NewData.Sin4FSTD = tmp;
                            }
                            res = res && csv.TryGetField(15, out tmp);
                            if (res)
                            {
                                NewData.Power4FMean = tmp;
                            }
                            res = res && csv.TryGetField(16, out tmp);
                            if (res)
                            {
                                NewData.Power4FSTD = tmp;
                            }
                            res = res && csv.TryGetField(17, out tmp);
                            if (res)
                            {
                                NewData.Angle4FMean = tmp;
                            }

                            if (res)
                            {
                                LoadedData.Add(NewData);
                            }
                        }

                        if (LoadedData.Count > 10)
                        {
                            AllCollectedData = LoadedData;
                            // A loaded set is treated like a halted sweep, so Apply can fit it and
                            // Collect can append to it.
                            Status = CalibrationStatus.WaitingDuringCollecting;
                            ClearCurrentDataAndReplotPreviousData();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Calibration could not open file for loading: " + Filename);
                Console.WriteLine(e.ToString());
                MessageBox.Show("Calibration data could not be loaded.", "Error loading calibration", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

    }
}
