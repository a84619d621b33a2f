using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Threading;

using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;

using CsvHelper;

using StokesUI.Interface;
using StokesUI.DataConnection;

namespace StokesUI.Calibration
{
    public class CalibrationRoutineGainAmplitude : CalibrationRoutineBase
    {
        #region Static Variables
        /// <summary>
        /// A double is used so it can seed the parameter table. Collect truncates it to an integer.
        /// </summary>
        private static double DefaultSamplesToAverage = 16; // Sets the number of frequency component calculations (typically at 1Hz) to average over decreasing measurement uncertainty
        private static double DefaultLowSetPoint = 0.05;
        private static double DefaultHighSetPoint = 0.75;
        private static double DefaultDCOffset = 0.0008;
        #endregion

        #region Member Variables
        /// <summary>
        /// This flag selects which amplitude is fitted, plotted and written to the device.
        /// HarmonicString must stay consistent with it, because the output keys are built from it.
        /// </summary>
        bool HarmonicChoice = true; // True for 2F amplitude calculation
        string HarmonicString; // String variable to make use of 2F vs. 4F calculation concise

        List<double>        IntensityHighData = new List<double>();
        bool                InitialGainSetupUnderway = false;
        double              InitialIntensityHigh = 0.0;
        /// <summary>
        /// This is the gain change per iteration while searching for the starting gain. It is
        /// coarser than GainStep, which is used during collection.
        /// </summary>
        double              InitialGainStep = 5.0;

        double              LowLimit = 0.05;
        double              HighLimit = 0.8;

        int                 GainIndex = 0;
        List<int>           GainList = new List<int>();
        /// <summary>
        /// Gains are multiplied by this before being compared, so gains that differ by less than
        /// 0.01 count as the same entry.
        /// </summary>
        int                 GainListToDouble = 100;
        int                 IntensityIndex = 0;

        double              CurrentGain = 0.0;
        double              GainStep = 1.0;
        /// <summary>
        /// Collection pauses as soon as the next gain would exceed this value.
        /// </summary>
        double              GainLimit = 98.0;

        bool                SettingGainForFrequencyComponents = false;

        int                 SamplesToAverage = 16;
        int                 CurrentSamplesCollectedInRun = 0;
        List<FrequencyComponentVector> CurrentData = new List<FrequencyComponentVector>();

        // AllCollectedData contains information about each gain/intensity collection runs and
        // calculations of means and standard deviations
        List<GainPhaseDataSet>    AllCollectedData = new List<GainPhaseDataSet>();

        // Reference to PolSNAP Serial Communication handler used by calibration routines for
        // access the PolSNAP to collect needed data
        PolSNAPDataConnection            SerialCOM;

        CalibrationPlotModel             Plot;
        #endregion

        #region Constructor and Destructor
        public CalibrationRoutineGainAmplitude(PolSNAPDataConnection SerialCOM, bool HarmonicChoice)
        {
            // save amplitude type (2F or 4F) and serial device reference
            this.HarmonicChoice = HarmonicChoice;
            if (HarmonicChoice == true)
            {
                HarmonicString = "2F";
            }
            else
            {
                HarmonicString = "4F";
            }
            this.Name = HarmonicString + " amplitude with gain";
            this.Status = CalibrationStatus.Uncollected;
            this.SerialCOM = SerialCOM;

            // Set default input and output parameters as part of the initialization of this class
            // Input parameters - set when collecting, displayed in the GUI in table of collection parameters
            OnPropertyChangeKeyValue KeyValue1 = new OnPropertyChangeKeyValue("Average over", DefaultSamplesToAverage, "F0");
            OnPropertyChangeKeyValue KeyValue2 = new OnPropertyChangeKeyValue("High limit", DefaultHighSetPoint, "F4");
            OnPropertyChangeKeyValue KeyValue3 = new OnPropertyChangeKeyValue("Low limit", DefaultLowSetPoint, "F4");
            // The DC offset is added to the DC level before normalising, and it is also sent to
            // the device when the result is applied.
            OnPropertyChangeKeyValue KeyValue4 = new OnPropertyChangeKeyValue("DC offset", DefaultDCOffset, "F8");            
            this.InputParameterCollection.Add(KeyValue1);
            this.InputParameterCollection.Add(KeyValue2);
            this.InputParameterCollection.Add(KeyValue3);
            this.InputParameterCollection.Add(KeyValue4);

            // Output parameters - Calculated after collection displayed in results table
            OnPropertyChangeKeyValue KeyValue6 = new OnPropertyChangeKeyValue(HarmonicString + " slope", 0, "F6");
            OnPropertyChangeKeyValue KeyValue7 = new OnPropertyChangeKeyValue(HarmonicString + " nonlinear", 0, "F6");            
            OutputParameterCollection.Add(KeyValue6);
            OutputParameterCollection.Add(KeyValue7);

            // Setup the plot model for visualization
            Plot = new CalibrationPlotModel(1, 2, true, true);
            Plot.CreateWaveform("DC", 0, 0, true);
            Plot.CreateWaveform("Power2F", 0, 0, true);
            Plot.CreateWaveform("Power4F", 0, 0, true);
            Plot.CreateWaveform("PowerFit", 0, 0, false);

            Plot.CreateWaveform("Angle2F", 0, 1, true);
            Plot.CreateWaveform("Angle4F", 0, 1, true);

            // previous data
            Plot.CreateWaveform("DCPrevious", 0, 0, true);
            Plot.CreateWaveform("Power2FPrevious", 0, 0, true);
            Plot.CreateWaveform("Power4FPrevious", 0, 0, true);
            Plot.CreateWaveform("Angle2FPrevious", 0, 1, true);
            Plot.CreateWaveform("Angle4FPrevious", 0, 1, true);

            Plot.CreateWaveform("Angle2FFit", 0, 1, false);
            Plot.CreateWaveform("Angle4FFit", 0, 1, false);

            // The base class exposes this plot to the view.
            MainPlotModel = Plot;
        }
        #endregion

        #region Serial Received Data and the Handler Function to Register/Unregister
        private void SerialCOM_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e != null)
            {

                if (e.PropertyName == "IntensityHigh")
                {
                    // Check flag to see if this is a response to our query of the initial setup
                    // or if we need to store it for averaging with other measurements

                    if (InitialGainSetupUnderway)
                    {
                        InitialSetupIntensityReceived(SerialCOM.IntensityHigh);
                    }
                    else
                    {
                        IntensityHighData.Add(SerialCOM.IntensityHigh);
                    }
                }

                if(e.PropertyName == "DetectorGain")
                {
                    // A DetectorGain report only triggers sampling when it answers the gain set by
                    // CollectFrequencyComponents. The gain commands sent during initial setup
                    // leave the flag false.
                    if (SettingGainForFrequencyComponents)
                    {
                        // The flag is cleared before starting collection, so a later DetectorGain
                        // report does not start a second collection for the same step.
                        SettingGainForFrequencyComponents = false; // reset flag
                        GainSetNowCollect();
                    }
                }
            }
        }
        #endregion

        #region Calibration Routine Override Functions
        public override void Apply()
        {
            // More than 10 gain points are required, far above the 3 a quadratic fit needs. Load
            // uses the same threshold, so a loaded file can always be applied.
            if (AllCollectedData.Count > 10)
            {                
                // unpack data from main routine list and convert to an vector for easy math
                double[] GainSettings = new double[AllCollectedData.Count];
                double[] Angle2Fs = new double[AllCollectedData.Count];
                double[] Angle4Fs = new double[AllCollectedData.Count];
                double[] DCValues = new double[AllCollectedData.Count];                
                double[] Power2Fs = new double[AllCollectedData.Count];
                double[] Power4Fs = new double[AllCollectedData.Count];
                double[] DCAdjustedPower2Fs = new double[AllCollectedData.Count];
                double[] DCAdjustedPower4Fs = new double[AllCollectedData.Count];

                double Offset = InputParameterCollection["DC offset"];

                for (int i = 0; i < AllCollectedData.Count; i++)
                {
                    GainPhaseDataSet dataset = AllCollectedData[i];
                    GainSettings[i] = dataset.Gain;
                    
                    Angle2Fs[i] = dataset.Angle2FMean;
                    Angle4Fs[i] = dataset.Angle4FMean;

                    DCValues[i] = dataset.DCMean;
                    Power2Fs[i] = dataset.Power2FMean;
                    Power4Fs[i] = dataset.Power4FMean;                    
             
                    // Each mean amplitude is normalised by the DC level plus the user's DC offset.
                    // For example, Power2F 0.02 with DC 0.3998 and offset 0.0008 gives 0.02 /
                    // 0.4006 ≈ 0.0499. If DC plus offset is zero, the division yields infinity or
                    // NaN and that reaches the fit.
                    DCAdjustedPower2Fs[i] = Power2Fs[i] / (DCValues[i] + Offset);
                    DCAdjustedPower4Fs[i] = Power4Fs[i] / (DCValues[i] + Offset);
                }

                // Fit a 2nd order polynomial fit, trying to capture linear and quadratic terms
                double[] Result;
                if(HarmonicChoice == true)
                {
                    Result = Fit.Polynomial(GainSettings, DCAdjustedPower2Fs, 2, MathNet.Numerics.LinearRegression.DirectRegressionMethod.QR);
                }
                else
                {
                    Result = Fit.Polynomial(GainSettings, DCAdjustedPower4Fs, 2, MathNet.Numerics.LinearRegression.DirectRegressionMethod.QR);
                }
                OutputParameterCollection[HarmonicString + " slope"] = Result[1];
                OutputParameterCollection[HarmonicString + " nonlinear"] = Result[2];

                Plot.Clear();
                for (int i = 0; i < GainSettings.Length; i++)
                {
                    Plot.WaveformAdd("DC", GainSettings[i], DCValues[i]);
                    Plot.WaveformAdd("Angle2F", GainSettings[i], Angle2Fs[i]);
                    Plot.WaveformAdd("Angle4F", GainSettings[i], Angle4Fs[i]);
                    if (HarmonicChoice == true)
                    {
                        Plot.WaveformAdd("Power2F", GainSettings[i], DCAdjustedPower2Fs[i]);
                    }
                    else
                    {
                        Plot.WaveformAdd("Power4F", GainSettings[i], DCAdjustedPower4Fs[i]);
                    }

                    // The fit curve is evaluated only at the measured gains, so it is drawn with
                    // the same x values as the data.
                    Plot.WaveformAdd("PowerFit", GainSettings[i], Evaluate.Polynomial(GainSettings[i], Result));
                }

                Status = CalibrationStatus.Collected;

                // The fitted results are shown on the plot and marked Collected before the user
                // decides whether to write them to the device.
                MessageBoxResult Selection = MessageBox.Show("Apply calibration?", "Apply", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (Selection == MessageBoxResult.Yes)
                {
                    if (HarmonicChoice == true)
                    {
                        SerialCOM.SetGainAdjustment2F(1, Result[1], Result[2]);
                    }
                    else
                    {
                        SerialCOM.SetGainAdjustment4F(1, Result[1], Result[2]);
                    }
                    // A short pause separates the harmonic adjustment command from the DC
                    // adjustment command.
                    Thread.Sleep(10);

                    // Remove DC from the measurement as well
                    SerialCOM.SetGainAdjustmentDC(Offset, 0, 0);
                }
            }
            else
            {
                MessageBox.Show("Too few datapoints, please collect additional data.", "Error");
            }
        }

        public override void Cancel()
        {
            // Cleanup from collection
            SerialCOM.PropertyChanged -= new System.ComponentModel.PropertyChangedEventHandler(this.SerialCOM_PropertyChanged);
            SerialCOM.NewFrequencyComponentReceived -= new PolSNAPDataConnection.NewFrequencyComponentEventHandler(SerialCOM_NewFrequencyComponentReceived);
            // The motor is refused while sampling, so a running request is stopped first.
            if (SerialCOM.IsSampling)
            {
                SerialCOM.StopSamples();
            }
            SerialCOM.SetMotorOff();

            // A routine that already has a result keeps its Collected status when a collection is
            // cancelled.
            if (Status != CalibrationStatus.Collected)
            {
                Status = CalibrationStatus.Uncollected;
            }
        }

        public override void Reset()
        {
            // Delete all the data, reset to initial state
            CurrentSamplesCollectedInRun = 0;
            CurrentGain = 0;
            CurrentData.Clear();
            Plot.Clear();
            AllCollectedData.Clear();
            GainList.Clear();
            GainIndex = 0;
            IntensityIndex = 0;
            Status = CalibrationStatus.Uncollected;
        }

        public override void Collect()
        {
            // Start the process
            this.Status = CalibrationStatus.Collecting;
            
            // Save the input parameters that are needed repeatedly
            LowLimit = InputParameterCollection["Low limit"];
            HighLimit = InputParameterCollection["High limit"];
            // The cast truncates toward zero, so 16.7 becomes 16. Values below 4, including zero
            // or negative entries, are raised to 4.
            SamplesToAverage = (int)InputParameterCollection["Average over"];
            if (SamplesToAverage < 4)
            {
                SamplesToAverage = 4; // Min 4 samples
            }

            // Start from 0 gain
            CurrentSamplesCollectedInRun = 0;
            IntensityHighData.Clear();
            CurrentData.Clear();
            CurrentGain = 0; // Start the low
            GainIndex = 0; // this is the low end

            // Register to hear serial responses for this routine
            SerialCOM.PropertyChanged -= new System.ComponentModel.PropertyChangedEventHandler(this.SerialCOM_PropertyChanged);
            SerialCOM.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(this.SerialCOM_PropertyChanged);

            // Spin up the motor for some faster speed measurements
            SerialCOM.MotorSpeed = 255;

            // If needed set the gain lower by x steps until we get a satisfactory starting signal power
            SendInitialSetup();
        }

        private void SendInitialSetup()
        {
            // Frequency components must not be stored while the starting gain is being searched
            // for. The handler is detached here and attached again only in GainSetNowCollect.
            SerialCOM.NewFrequencyComponentReceived -= new PolSNAPDataConnection.NewFrequencyComponentEventHandler(SerialCOM_NewFrequencyComponentReceived);

            // This flag routes the first IntensityHigh reports to InitialSetupIntensityReceived.
            InitialGainSetupUnderway = true;
            SerialCOM.SetHiLowReport(true); // Enable the shared variable for intensity

            // Short pauses separate consecutive serial commands sent to the device.
            Thread.Sleep(10);
            SerialCOM.SetGetDetectorGain((float)CurrentGain); // always start at 0 gain --> CurrentGain

            // Get the initial intensity
            Thread.Sleep(10);
            SerialCOM.GetFrequencyComponent(1);
        }

        private void InitialSetupIntensityReceived(double InputIntensityHigh)
        {
            InitialIntensityHigh = InputIntensityHigh; // Save to our initial value

            // Check intensity for min end point
            double FirstIntensityHigh = CurrentGain;
            // Intensity is already above the low limit at the current gain, so the gain is stepped
            // back down once. For example, starting at 0, a step of 5 gives -5, which is clamped
            // to 0.
            if (InitialIntensityHigh > LowLimit) // we are just above low limit on first collection
            {
                // Signal is above the low limit
                // Step the gain back down once and start collecting

                CurrentGain -= InitialGainStep;
                if (CurrentGain > GainLimit)
                {
                    CurrentGain = GainLimit;
                }
                if (CurrentGain < 0)
                {
                    CurrentGain = 0;
                }

                SerialCOM.SetGetDetectorGain((float)CurrentGain);

                // Wait 10 ms for command to take
                Thread.Sleep(10);

                StatusText = "Initial setup complete.\nGain: "
                + FirstIntensityHigh.ToString("F1") + " Intensity: "
                + InitialIntensityHigh.ToString("F4") + "\n";

                // Start collection
                InitialGainSetupUnderway = false;
                CollectFrequencyComponents(CurrentGain);
            }
            else
            {
                // Too low a signal to collect, otherwise we would have seen above, increase signal slowly
                // until intensity rises just above lower threshold

                CurrentGain += InitialGainStep;
                if (CurrentGain > GainLimit)
                {
                    // We've gone too high, back down and start collecting from here on the step size
                    CurrentGain = GainLimit - InitialGainStep;
                    if (CurrentGain < 0)
                    {
                        CurrentGain = 0;
                    }

                    StatusText = "Initial setup complete.\nGain: "
                    + FirstIntensityHigh.ToString("F1") + " Intensity: "
                    + InitialIntensityHigh.ToString("F4") + "\n";

                    // Start collection
                    InitialGainSetupUnderway = false;
                    CollectFrequencyComponents(CurrentGain);
                }
                else
                {
                    // Loop and continue to increase gain until a limit is found
                    SerialCOM.SetGetDetectorGain((float)CurrentGain);

                    // Wait 10 ms for command to take
                    Thread.Sleep(10);

                    StatusText = "Initial setup running.\nGain: "
                    + FirstIntensityHigh.ToString("F1") + " Intensity: "
                    + InitialIntensityHigh.ToString("F4") + "\n";

                    SerialCOM.GetFrequencyComponent(1);
                }
            }
        }

        private void CollectFrequencyComponents(double GainSetting)
        {
            // Note that GetFrequencyComponents is asynchronous - returns immediately, but
            // sets a flag to say frequency component output is requested - our listener is
            // waiting for this form the PolSNAP serial communciation - when this is set the
            // listener adds the vector to FreqCompQueue - this is important because when we
            // create 2 events, it is a race to see which one gets the data, thsu the listener
            // needs to have already dequeued one
            if (SerialCOM.FreqCompQueue.Count > 0)
            {
                // Clear queue if stale measurements are still here
                SerialCOM.FreqCompQueue.Clear();
            }


            SettingGainForFrequencyComponents = true; // Flag on gain set
            SerialCOM.SetGetDetectorGain((float)GainSetting);
            // from here SerialCOM_PropertyChanged() handles future events
        }

        private void GainSetNowCollect()
        {
            // Removing the handler before adding it keeps exactly one subscription, so each sample
            // is dequeued and counted once.
            SerialCOM.NewFrequencyComponentReceived -= new PolSNAPDataConnection.NewFrequencyComponentEventHandler(SerialCOM_NewFrequencyComponentReceived);
            SerialCOM.NewFrequencyComponentReceived += new PolSNAPDataConnection.NewFrequencyComponentEventHandler(SerialCOM_NewFrequencyComponentReceived);

            SerialCOM.GetFrequencyComponent(SamplesToAverage);
        }

        private void SerialCOM_NewFrequencyComponentReceived()
        {
            // Unpack current frequency component vector
            FrequencyComponentVector Sample = SerialCOM.FreqCompQueue.Dequeue();

            // Store for future calculations        
            CurrentData.Add(Sample);

            // Plot the live data point when the average intensity is above the low limit
            if(IntensityHighData.Count > 0 && IntensityHighData.Average() > LowLimit)
            {
                // The previously collected data is replotted separately when collection pauses
                Plot.WaveformAdd("DC", CurrentGain, Sample.DC);
                Plot.WaveformAdd("Power2F", CurrentGain, Sample.Power2F);
                Plot.WaveformAdd("Power4F", CurrentGain, Sample.Power4F);
                Plot.WaveformAdd("Angle2F", CurrentGain, Sample.Angle2F);
                Plot.WaveformAdd("Angle4F", CurrentGain, Sample.Angle4F);
            }

            // Move on to the next gain step once the number of samples to average (as set in GUI) is reached
            CurrentSamplesCollectedInRun++;
            // Once SamplesToAverage events have been counted, the step is closed and the handler
            // is detached in NextGainStep. This prevents extra samples from spilling into the next
            // gain.
            if (CurrentSamplesCollectedInRun >= SamplesToAverage)
            {
                NextGainStep();
            }            
        }

        private void NextGainStep()
        {
            int NumberOfSamples = CurrentData.Count;

            // Clear event for now
            SerialCOM.NewFrequencyComponentReceived -= new PolSNAPDataConnection.NewFrequencyComponentEventHandler(SerialCOM_NewFrequencyComponentReceived);
            
            // ===== Store set gain value =====
            if (!GainList.Contains((int)(CurrentGain * GainListToDouble)))
            {
                GainList.Add((int)(CurrentGain * GainListToDouble));
            }
            // GainIndex is the position of this gain in GainList in first-seen order, not the gain
            // value itself.
            GainIndex = GainList.IndexOf((int)(CurrentGain * GainListToDouble));

            // ===== Convert to vectors for easier math =====            
            Vector<double> DCValues = Vector<double>.Build.Dense(NumberOfSamples, 0);
            Vector<double> Cos2Fs = Vector<double>.Build.Dense(NumberOfSamples, 0);
            Vector<double> Sin2Fs = Vector<double>.Build.Dense(NumberOfSamples, 0);
            Vector<double> Cos4Fs = Vector<double>.Build.Dense(NumberOfSamples, 0);
            Vector<double> Sin4Fs = Vector<double>.Build.Dense(NumberOfSamples, 0);            
            
            for (int i = 0; i < NumberOfSamples; i++)
            {
                DCValues[i] = CurrentData[i].DC;
                Cos2Fs[i] = CurrentData[i].Cos2F;
                Sin2Fs[i] = CurrentData[i].Sin2F;
                Cos4Fs[i] = CurrentData[i].Cos4F;
                Sin4Fs[i] = CurrentData[i].Sin4F;                
            }

            // Calculate the stats
            double DCMean = DCValues.Average();
            // This is the root of the summed squared deviations, not divided by the sample count.
            // For values 1 and 3, the mean is 2 and the result is sqrt(1 + 1) ≈ 1.414.
            double DCSTD = (DCValues - DCMean).L2Norm();

            double Cos2FMean = Cos2Fs.Average();
            double Cos2FSTD = (Cos2Fs - Cos2FMean).L2Norm();

            double Sin2FMean = Sin2Fs.Average();
            double Sin2FSTD = (Sin2Fs - Sin2FMean).L2Norm();

            double Cos4FMean = Cos4Fs.Average();
            double Cos4FSTD = (Cos4Fs - Cos4FMean).L2Norm();

            double Sin4FMean = Sin4Fs.Average();
            double Sin4FSTD = (Sin4Fs - Sin4FMean).L2Norm();

            // Convert to polar coordinates
            double Power2FMean = System.Math.Sqrt(Cos2FMean * Cos2FMean + Sin2FMean * Sin2FMean);
            // The spreads of the cosine and sine parts are combined in quadrature. For example,
            // 0.3 and 0.4 give 0.5.
            double Power2FSTD = System.Math.Sqrt(Cos2FSTD * Cos2FSTD + Sin2FSTD * Sin2FSTD);
            // Atan2 returns the angle in radians, within -π to π. It keeps the quadrant that a
            // plain arctangent of the ratio would lose.
            double Angle2FMean = System.Math.Atan2(Sin2FMean, Cos2FMean);

            double Power4FMean = System.Math.Sqrt(Cos4FMean * Cos4FMean + Sin4FMean * Sin4FMean);
            double Power4FSTD = System.Math.Sqrt(Cos4FSTD * Cos4FSTD + Sin4FSTD * Sin4FSTD);
            double Angle4FMean = System.Math.Atan2(Sin4FMean, Cos4FMean);

            // Store all the stats for further mean, STD and plotting
            double IntensityHigh = IntensityHighData.Average();
            GainPhaseDataSet NewDataObject = new GainPhaseDataSet
            {
                Gain = CurrentGain,
                IntensityHigh = IntensityHigh,
                DCMean = DCMean,
                DCSTD = DCSTD,
                Cos2FMean = Cos2FMean,
                Cos2FSTD = Cos2FSTD,
                Sin2FMean = Sin2FMean,
                Sin2FSTD = Sin2FSTD,
                Power2FMean = Power2FMean,
                Power2FSTD = Power2FSTD,
                Angle2FMean = Angle2FMean,
                Cos4FMean = Cos4FMean,
                Cos4FSTD = Cos4FSTD,
                Sin4FMean = Sin4FMean,
                Sin4FSTD = Sin4FSTD,
                Power4FMean = Power4FMean,
                Power4FSTD = Power4FSTD,
                Angle4FMean = Angle4FMean,
                GainIndex = GainIndex,
                IntensityIndex = IntensityIndex
            };

            // Examine intensity to see what to do next
            bool ContinueCollecting = true;
            string ExtraStatus = "";
            // This decides the fate of each gain step. Below LowLimit the step is measured but
            // discarded and the gain rises. Between the limits it is kept and the gain rises. At
            // or above HighLimit it is discarded and collection pauses.
            if (IntensityHigh < LowLimit)
            {
                // Increase gain to get "in measurement range" - below this power to noise is low
                // Calculate statistics anyway since we are measuring, just not collecting
                CurrentGain += GainStep;
                ExtraStatus = "Intensity too low.";
            }
            else if (IntensityHigh < HighLimit)
            {
                // In the correct range
                AllCollectedData.Add(NewDataObject);

                // Ramp
                CurrentGain += GainStep;

                ExtraStatus = "Increasing gain.";
            }

            // This check runs after the gain was incremented above. A step in range at gain 98
            // moves CurrentGain to 99, which exceeds GainLimit, so the kept point at 98 is the
            // last one before the pause.
            if (CurrentGain > GainLimit || IntensityHigh >= HighLimit)
            {
                // already too much signal, need to turn off some of the source to collect more data
                // pause the collection, but still complete the current measurement
                // a global mean/SDT will handle anything else and we will collect
                // through by adjusting intensity down
                ExtraStatus = "Change light intensity.";
                // IntensityIndex counts pauses for a light change. Only datasets created after the
                // increment carry the new value.
                IntensityIndex++;
                ContinueCollecting = false;
            }

            StatusText =
            "Gain:"
            + CurrentGain.ToString()
            + " Intensity high: "
            + IntensityHigh.ToString("F4")
            + "\nDC mean: "
            + DCMean.ToString("F4")
            + " STD: "
            + DCSTD.ToString("F4")
            + "\nPower 2F mean: "
            + Power2FMean.ToString("F4")
            + " STD: "
            + Power2FSTD.ToString("F4")
            + "\nAngle 2F mean: "
            + Angle2FMean.ToString("F4")
            + "rad\nPower 4F mean: "
            + Power4FMean.ToString("F4")
            + " STD: "
            + Power4FSTD.ToString("F4")
            + "\nAngle 4F mean: "
            + Angle4FMean.ToString("F4")
            + "rad\n"
            + ExtraStatus
            + "\n";

            // Reset flags
            IntensityHighData.Clear();
            CurrentData.Clear();

            CurrentSamplesCollectedInRun = 0; // Clear count for gain step

            if (ContinueCollecting == true)
            {
                // Loop back on ourself to collect now with no delay
                CollectFrequencyComponents(CurrentGain);                
            }
            else
            {                
                // On a pause, the plot is redrawn with only the kept points in the "Previous"
                // series. Live points from the next run then appear in the normal series beside
                // them.
                ClearCurrentDataAndReplotPreviousData();

                // pause for intensity change
                // Last User input will leave this state                
                this.Status = CalibrationStatus.WaitingDuringCollecting;
            }
        }

        private void ClearCurrentDataAndReplotPreviousData()
        {
            // Draw the same data again if we are pausing for intensity change, it is done here to
            // ensure the current data is drawn and the previous data is drawn in a different color
            Plot.Clear();
            for (int i = 0; i < AllCollectedData.Count; i++)
            {
                GainPhaseDataSet dataset = AllCollectedData[i];
                Plot.WaveformAdd("DCPrevious", dataset.Gain, dataset.DCMean);
                Plot.WaveformAdd("Power2FPrevious", dataset.Gain, dataset.Power2FMean);
                Plot.WaveformAdd("Power4FPrevious", dataset.Gain, dataset.Power4FMean);
                Plot.WaveformAdd("Angle2FPrevious", dataset.Gain, dataset.Angle2FMean);
                Plot.WaveformAdd("Angle4FPrevious", dataset.Gain, dataset.Angle4FMean);
            }
        }

        public override void Save(string Filename)
        {
            // Save the entire AllCollectedData collection to make it easier on the future analysis
            // The current file may add additional analysis, but it should always be possible to start
            // from the raw AllCollectedData file as well.
            try
            {
                using (System.IO.StreamWriter Writer = new System.IO.StreamWriter(Filename, false))
                {
                    // No header row is written. The column order here must match the field indices
                    // read in Load: 0 for gain through 17 for Angle4FMean.
                    CsvHelper.CsvWriter csv = new CsvHelper.CsvWriter(Writer);
                
                    // GainIndex and IntensityIndex are not written, so datasets loaded from a file
                    // keep their default values for these.
                    for (int i = 0; i < AllCollectedData.Count; i++)
                    {
                        GainPhaseDataSet dataset = AllCollectedData[i];
                        csv.WriteField(dataset.Gain);
                        csv.WriteField(dataset.IntensityHigh);
                        csv.WriteField(dataset.DCMean);
                        csv.WriteField(dataset.DCSTD);
                        csv.WriteField(dataset.Cos2FMean);
                        csv.WriteField(dataset.Cos2FSTD);
                        csv.WriteField(dataset.Sin2FMean);
                        csv.WriteField(dataset.Sin2FSTD);

                        csv.WriteField(dataset.Power2FMean);
                        csv.WriteField(dataset.Power2FSTD);
                        csv.WriteField(dataset.Angle2FMean);

                        csv.WriteField(dataset.Cos4FMean);
                        csv.WriteField(dataset.Cos4FSTD);
                        csv.WriteField(dataset.Sin4FMean);
                        csv.WriteField(dataset.Sin4FSTD);

                        csv.WriteField(dataset.Power4FMean);
                        csv.WriteField(dataset.Power4FSTD);
                        csv.WriteField(dataset.Angle4FMean);

                        csv.NextRecord();
                    }

                    csv.Dispose();
                }
            }
            catch (Exception Ex)
            {
                // Failures to open or write are shown to the user; any rows already written stay
                // in the file.
                Console.WriteLine("Calibration could not open file for saving: " + Filename);
                Console.WriteLine(Ex.ToString());
                MessageBox.Show("Calibration data could not be saved.", "Error saving calibration", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public override void Load(string Filename)
        {
             try
             {
                using (System.IO.StreamReader Reader = new System.IO.StreamReader(Filename))
                {
                    // The saved file has no header record
                    CsvHelper.Configuration.Configuration config = new CsvHelper.Configuration.Configuration();
                    config.HasHeaderRecord = false;
                    CsvHelper.CsvReader csv = new CsvReader(Reader, config);

                    // Read all records into list
                    List<GainPhaseDataSet> LoadedData = new List<GainPhaseDataSet>();

                    while (csv.Read())
                    {
                        GainPhaseDataSet NewDataSet = new GainPhaseDataSet();

                        double Value = 0.0;
                        bool AllGood = true;

                        // The short-circuit && stops reading at the first field that fails to
                        // parse. The whole record is then dropped rather than half filled.
                        AllGood = AllGood && csv.TryGetField<double>(0, out Value);
                        if(AllGood)
                        {
                            NewDataSet.Gain = Value;
                        }
                        AllGood = AllGood && csv.TryGetField<double>(1, out Value);
                        if (AllGood)
                        {
                            NewDataSet.IntensityHigh = Value;
                        }
                        AllGood = AllGood && csv.TryGetField<double>(2, out Value);
                        if (AllGood)
                        {
                            NewDataSet.DCMean = Value;
                        }
                        AllGood = AllGood && csv.TryGetField<double>(3, out Value);
                        if (AllGood)
                        {
                            NewDataSet.DCSTD = Value;
                        }

                        AllGood = AllGood && csv.TryGetField<double>(4, out Value);
                        if (AllGood)
                        {
                            NewDataSet.Cos2FMean = Value;
                        }
                        AllGood = AllGood && csv.TryGetField<double>(5, out Value);
                        if (AllGood)
                        {
                            NewDataSet.Cos2FSTD = Value;
                        }
                        AllGood = AllGood && csv.TryGetField<double>(6, out Value);
                        if (AllGood)
                        {
                            NewDataSet.Sin2FMean = Value;
                        }
                        AllGood = AllGood && csv.TryGetField<double>(7, out Value);
                        if (AllGood)
                        {
                            NewDataSet.Sin2FSTD = Value;
                        }

                        AllGood = AllGood && csv.TryGetField<double>(8, out Value);
                        if (AllGood)
                        {
                            NewDataSet.Power2FMean = Value;
                        }
                        AllGood = AllGood && csv.TryGetField<double>(9, out Value);
                        if (AllGood)
                        {
                            NewDataSet.Power2FSTD = Value;
                        }
                        AllGood = AllGood && csv.TryGetField<double>(10, out Value);
                        if (AllGood)
                        {
                            NewDataSet.Angle2FMean = Value;
                        }

                        AllGood = AllGood && csv.TryGetField<double>(11, out Value);
                        if (AllGood)
                        {
                            NewDataSet.Cos4FMean = Value;
                        }
                        AllGood = AllGood && csv.TryGetField<double>(12, out Value);
                        if (AllGood)
                        {
                            NewDataSet.Cos4FSTD = Value;
                        }
                        AllGood = AllGood && csv.TryGetField<double>(13, out Value);
                        if (AllGood)
                        {
                            NewDataSet.Sin4FMean = Value;
                        }
                        AllGood = AllGood && csv.TryGetField<double>(14, out Value);
                        if (AllGood)
                        {
                            NewDataSet.Sin4FSTD = Value;
                        }

                        AllGood = AllGood && csv.TryGetField<double>(15, out Value);
                        if (AllGood)
                        {
                            NewDataSet.Power4FMean = Value;
                        }
                        AllGood = AllGood && csv.TryGetField<double>(16, out Value);
                        if (AllGood)
                        {
                            NewDataSet.Power4FSTD = Value;
                        }
                        AllGood = AllGood && csv.TryGetField<double>(17, out Value);
                        if (AllGood)
                        {
                            NewDataSet.Angle4FMean = Value;
                        }

                        if (AllGood)
                        {
                            LoadedData.Add(NewDataSet);
                        }
                    }

                    // validate load by checking for all the data in the file and also more than 10 samples
                    if(LoadedData.Count > 10)
                    {
                        AllCollectedData = LoadedData;
                        // A loaded set is treated like a paused collection, so it can be extended
                        // by collecting more or fitted with Apply.
                        this.Status = CalibrationStatus.WaitingDuringCollecting;
                        ClearCurrentDataAndReplotPreviousData();
                    }

                    csv.Dispose();
                }
             }
            catch (Exception Ex)
            {
                // Load failures are shown to the user, and the current data is kept.
                Console.WriteLine("Calibration could not open file for loading: " + Filename);
                Console.WriteLine(Ex.ToString());
                MessageBox.Show("Calibration data could not be loaded.", "Error loading calibration", MessageBoxButton.OK, MessageBoxImage.Error);
            }            
        }

        #endregion
    }

    /// <summary>
    /// This lets the parameter tables be looked up by key, as in InputParameterCollection["DC
    /// offset"].
    /// </summary>
    public class ObservableKeyValueCollection : System.Collections.ObjectModel.ObservableCollection<OnPropertyChangeKeyValue>
    {
        public double this[string KeyToFind]
        {
            get
            {
                for (int i = 0; i < this.Count; i++)
                {
                    if (KeyToFind == this[i].Key)
                    {
                        return this[i].Value;
                    }
                }
                // A missing key reads as NaN. Callers using the result in arithmetic get NaN, and
                // the (int) cast in Collect turns it into an unspecified integer.
                return double.NaN;
            }
            set
            {
                // Setting a key that is not in the collection does nothing, and no entry is added.
                for (int i = 0; i < this.Count; i++)
                {
                    if (KeyToFind == this[i].Key)
                    {
                        this[i].Value = value;
                        return;
                    }
                }
            }
        }
    }

    // This indicates that each of the OnPropertyChangeKeyValue objects will notify on property (value) change - one of N approaches
    // for this kind of two-way view binding 
    public class OnPropertyChangeKeyValue : System.ComponentModel.INotifyPropertyChanged
    {
        private string key;
        private double _value;
        private string formatString;

        /// <summary>
        /// Without an explicit format, values are shown with six decimals.
        /// </summary>
        public OnPropertyChangeKeyValue(string Key, double Value)
        {
            this.Key = Key;
            this.Value = Value;
            this.FormatString = "F6";
        }
        public OnPropertyChangeKeyValue(string Key, double Value, string FormatString)
        {
            this.Key = Key;
            this.Value = Value;
            this.FormatString = FormatString;
        }

        public string Key
        {
            get { return this.key; }
            set
            {
                this.key = value;
                NotifyPropertyChanged("Key");
            }
        }

        public double Value
        {
            get { return this._value; }
            set
            {
                this._value = value;
                // NotifyPropertyChanged is given the name explicitly here, so it does not depend
                // on the caller name supplied by the compiler.
                NotifyPropertyChanged("Value");
                // Notify on the string value as well, used for editable GUI cells
                OnPropertyChanged("ValueString");
            }
        }

        private string FormatString
        {
            get { return formatString; }
            set
            {
                formatString = value;
                NotifyPropertyChanged("FormatString");
            }
        }

        public string ValueString
        {
            get
            {
                // The format is chosen per parameter at construction. For example, "F4" shows 0.75
                // as 0.7500 and "F0" shows 16 as 16.
                return this._value.ToString(this.FormatString);
            }
            set
            {
                double Result;
                // TryParse uses the current culture. Text that does not parse is ignored and the
                // previous value stays, so an invalid cell edit reverts on refresh.
                bool Valid = double.TryParse(value, out Result);
                if (Valid)
                {
                    this.Value = Result;
                }
            }
        }
    
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        // Attribute allows the compiler to fill in the name of the caller as we only want to bracket a call in this, not have to profuse the name each time
        protected void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] String propertyName = "")
        {
            this.OnPropertyChanged(propertyName);
        }


        // This is useful for notifying for related properties that are not simple set/get
        protected void OnPropertyChanged(string propertyName)
        {
            // The handler is checked for null because raising an event with no subscribers would
            // throw.
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }


}
