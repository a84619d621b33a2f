/*
 * Calibrates how the phase of the 2F and 4F frequency components changes with detector gain.
 * Collect starts an event-driven sequence on the serial connection. A coarse search steps the gain
 * in fives until the high-intensity reading passes the low limit. A sweep then raises the gain by
 * one, averaging a batch of frequency components at each step and keeping the statistics only
 * where intensity lies between the low and high limits. The sweep ends when intensity reaches the
 * high limit or the gain passes 98. Apply unwraps the stored angles, fits a quadratic in gain and
 * can send its linear and quadratic terms to the device, and Save and Load round-trip the stored
 * sets through a headerless CSV.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.IO;
using System.Windows;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics;
using CsvHelper;

namespace StokesUI.Calibration
{
    public class CalibrationRoutineGainPhase : CalibrationRoutineBase
    {
        //Calibrate the ADC phase returns with detector gain
        //apply a varying input signal to the ADC
        //  record two times the input frequency sine and cos
        //  record four times the input frequency sine and cos
        //  record the input signal power (combined)
        //  record the US module gain setting
        //uses an asynchronous state machine to reduce the number of blocking calls
        private static double DefaultSamplesToAverage = 16;
        /// <summary>
        /// These defaults fill the input grid. Collect reads the user's values back from the grid,
        /// so they replace the LowLimit and HighLimit initializers below before any comparison is
        /// made.
        /// </summary>
        private static double DefaultLowSetPoint = 0.01;
        private static double DefaultHighSetPoint = 0.5;

        /// <summary>
        /// This is the same object assigned to MainPlotModel, so series added to Plot appear in the
        /// bound view.
        /// </summary>
        private StokesUI.Interface.CalibrationPlotModel Plot;
        private DataConnection.PolSNAPDataConnection SerialCOM;

        /// <summary>
        /// Holds the high-intensity readings gathered since the last gain step. NextGainStep
        /// averages them to decide whether to keep the step, skip it or stop, then clears the list.
        /// </summary>
        private List<double> IntensityHighData = new List<double>();
        private bool InitialGainSetupUnderway = false; //turn off recording of data, just end user has correct light level
        private double InitialIntensityHigh = 0; //intensity at S_high , to compare with high and low setpoints
        private double InitialGainStep = 5; //starting gains for the gain loop, this applies to both initial gain setting and gain step settings
        private double LowLimit = 0.05; //initial low and high gain setpoints for intensity of S_high
        private double HighLimit = 0.8;
        /// <summary>
        /// The gain the device is set to during both the search and the sweep; it is stored with
        /// each data set as that set's x value.
        /// </summary>
        private double CurrentGain = 0; //gain during sweep
        /// <summary>
        /// The sweep increment per completed batch, finer than the five-unit step used while
        /// searching.
        /// </summary>
        private double GainStep = 1;
        private double GainLimit = 98; //gains valid to 99 but I don't trust the highest gain
        private bool SettingGainForFrequencyComponents = false;
        private int SamplesToAverage = 16; //if the user leaves this at 1 the variance will be zero and the calculation will fail
        /// <summary>
        /// Counts the frequency components received at the current gain; reaching SamplesToAverage
        /// closes the batch.
        /// </summary>
        private int CurrentSamplesCollectedInRun = 0;
        private List<FrequencyComponentVector> CurrentData = new List<FrequencyComponentVector>();
        /// <summary>
        /// Holds one entry per accepted gain step. Collect does not clear it, so several sweeps add
        /// up until Reset empties it or Load replaces it.
        /// </summary>
        private List<GainPhaseDataSet> AllCollectedData = new List<GainPhaseDataSet>();

        /// <summary>
        /// Builds the parameters and plot series only; the connection's events are not subscribed
        /// until Collect.
        /// </summary>
        public CalibrationRoutineGainPhase(DataConnection.PolSNAPDataConnection SerialCOM)
        {
            Name = "Phase lag with gain";
            Status = CalibrationStatus.Uncollected;
            this.SerialCOM = SerialCOM;

            // These key strings are the lookup keys that Collect and Apply read, so renaming one
            // means changing those reads too.
            OnPropertyChangeKeyValue Samples = new OnPropertyChangeKeyValue("Average over", DefaultSamplesToAverage, "F0");
            OnPropertyChangeKeyValue HighSetpoint = new OnPropertyChangeKeyValue("High limit", DefaultHighSetPoint, "F4");
            OnPropertyChangeKeyValue LowSetpoint = new OnPropertyChangeKeyValue("Low limit", DefaultLowSetPoint, "F4");

            InputParameterCollection.Add(Samples);
            InputParameterCollection.Add(HighSetpoint);
            InputParameterCollection.Add(LowSetpoint);

            OnPropertyChangeKeyValue Slope20 = new OnPropertyChangeKeyValue("2F slope", 0, "F6");
            OnPropertyChangeKeyValue NonLinear20 = new OnPropertyChangeKeyValue("2F nonlinear", 0, "F6");
            OnPropertyChangeKeyValue Slope40 = new OnPropertyChangeKeyValue("4F slope", 0, "F6");
            OnPropertyChangeKeyValue NonLinear40 = new OnPropertyChangeKeyValue("4F nonlinear", 0, "F6");

            OutputParameterCollection.Add(Slope20);
            OutputParameterCollection.Add(NonLinear20);
            OutputParameterCollection.Add(Slope40);
            OutputParameterCollection.Add(NonLinear40);

            // Every series name created here must match the strings later passed to WaveformAdd.
            // The angle series pass 1 as the third argument while DC and power pass 0, and the fit
            // series pass false as the last argument where the others pass true.
            Plot = new StokesUI.Interface.CalibrationPlotModel(1, 2, true, true);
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
        /// Runs for every property change on the connection but reacts to two names. IntensityHigh
        /// readings either drive the coarse search or are stored for the current batch, depending
        /// on InitialGainSetupUnderway. A DetectorGain change starts a batch only while
        /// CollectFrequencyComponents has armed SettingGainForFrequencyComponents, so gain changes
        /// made during the search are ignored here.
        /// </summary>
        private void SerialCOM_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e != null)
            {
                if (e.PropertyName == "IntensityHigh")
                {
                    if (InitialGainSetupUnderway)
                    {
                        InitialSetupIntensityReceived(SerialCOM.IntensityHigh);
                    }
                    else
                    {
                        // Outside the search, readings accumulate for the current batch and are
                        // averaged in NextGainStep.
                        IntensityHighData.Add(SerialCOM.IntensityHigh);
                    }
                }
                if (e.PropertyName == "DetectorGain")
                {
                    //we have just set the detector gain, also waits for a moment for the gain to take effect
                    //start gathering freq components
                    if (SettingGainForFrequencyComponents)
                    {
                        // The flag is cleared before collecting so a later gain notification does
                        // not start a second batch.
                        SettingGainForFrequencyComponents = false;
                        GainSetNowCollect();
                    }
                }
            }
        }

        /// <summary>
        /// Needs more than ten stored sets, so eleven is the minimum. Sets are processed in list
        /// order, which follows collection order and may span several sweeps.
        /// </summary>
        public override void Apply()
        {
            if (AllCollectedData.Count > 10)
            {
                double[] Gains = new double[AllCollectedData.Count];
                double[] Angle2F = new double[AllCollectedData.Count];
                double[] Angle4F = new double[AllCollectedData.Count];
                double[] MeanDCForUncorrectPhaseDelayFit = new double[AllCollectedData.Count];
                double[] MeanPower2FForUncorrectPhaseDelayFit = new double[AllCollectedData.Count];
                double[] MeanPower4FForUncorrectPhaseDelayFit = new double[AllCollectedData.Count];
                double[] PhaseDisplayVsSignal2F = new double[AllCollectedData.Count];
                double[] PhaseDisplayVsSignal4F = new double[AllCollectedData.Count];
                int unwrap2 = 0;
                int unwrap4 = 0;
                double[] ParameterFit2F, ParameterFit4F;

                //work through all data collected
                for (int i = 0; i < AllCollectedData.Count; i++)
                {
                    GainPhaseDataSet item = AllCollectedData[i];
                    Gains[i] = item.Gain;
                    Angle2F[i] = unwrap2 * 2 * Math.PI + item.Angle2FMean;
                    Angle4F[i] = unwrap4 * 2 * Math.PI + item.Angle4FMean;
                    // Each angle is first placed using the current offset. If the jump from the
                    // previous point exceeds 1.5π in either direction, the offset changes by one
                    // turn and the angle is recomputed. Example: previous 3.0 rad and new raw -3.0
                    // rad give a step of -6.0, which is below -4.71, so unwrap2 becomes 1 and the
                    // stored angle is -3.0 + 2π ≈ 3.28.
                    if (i > 0)
                    {
                        double Step2F = Angle2F[i] - Angle2F[i - 1];
                        if (Step2F > 1.5 * Math.PI)
                        {
                            unwrap2 -= 1;
                        }
                        else if (Step2F < -1.5 * Math.PI)
                        {
                            unwrap2 += 1;
                        }
                        Angle2F[i] = unwrap2 * 2 * Math.PI + item.Angle2FMean;
                        double Step4F = Angle4F[i] - Angle4F[i - 1];
                        if (Step4F > 1.5 * Math.PI)
                        {
                            unwrap4 -= 1;
                        }
                        else if (Step4F < -1.5 * Math.PI)
                        {
                            unwrap4 += 1;
                        }
                        Angle4F[i] = unwrap4 * 2 * Math.PI + item.Angle4FMean;
                    }
                    MeanDCForUncorrectPhaseDelayFit[i] = item.DCMean;
                    MeanPower2FForUncorrectPhaseDelayFit[i] = item.Power2FMean;
                    MeanPower4FForUncorrectPhaseDelayFit[i] = item.Power4FMean;
                    // Power is divided by DC for display only. A DC mean of zero gives an infinite
                    // or NaN point rather than an exception.
                    PhaseDisplayVsSignal2F[i] = MeanPower2FForUncorrectPhaseDelayFit[i] / MeanDCForUncorrectPhaseDelayFit[i];
                    PhaseDisplayVsSignal4F[i] = MeanPower4FForUncorrectPhaseDelayFit[i] / MeanDCForUncorrectPhaseDelayFit[i];
                }
                // A second-order least-squares fit solved by QR returns coefficients in ascending
                // order. Index 1 is the linear term reported as slope and index 2 is the quadratic
                // term; the constant at index 0 is neither shown nor sent.
                ParameterFit2F = Fit.Polynomial(Gains, Angle2F, 2, MathNet.Numerics.LinearRegression.DirectRegressionMethod.QR);
                ParameterFit4F = Fit.Polynomial(Gains, Angle4F, 2, MathNet.Numerics.LinearRegression.DirectRegressionMethod.QR);
                OutputParameterCollection["2F slope"] = ParameterFit2F[1];
                OutputParameterCollection["2F nonlinear"] = ParameterFit2F[2];
                OutputParameterCollection["4F slope"] = ParameterFit4F[1];
                OutputParameterCollection["4F nonlinear"] = ParameterFit4F[2];

                // The plot is rebuilt from the fitted data, replacing both the live series and the
                // previous series.
                Plot.Clear();
                for (int i = 0; i < Gains.Length; i++)
                {
                    Plot.WaveformAdd("DC", Gains[i], MeanDCForUncorrectPhaseDelayFit[i]);
                    Plot.WaveformAdd("Angle2F", Gains[i], Angle2F[i]);
                    Plot.WaveformAdd("Angle4F", Gains[i], Angle4F[i]);
                    Plot.WaveformAdd("Power2F", Gains[i], PhaseDisplayVsSignal2F[i]);
                    Plot.WaveformAdd("Power4F", Gains[i], PhaseDisplayVsSignal4F[i]);
                    Plot.WaveformAdd("Angle2FFit", Gains[i], Evaluate.Polynomial(Gains[i], ParameterFit2F));
                    Plot.WaveformAdd("Angle4FFit", Gains[i], Evaluate.Polynomial(Gains[i], ParameterFit4F));
                }
                // Status becomes Collected before the prompt, so answering No still leaves Save,
                // Reset and Apply enabled.
                Status = CalibrationStatus.Collected;
                if (MessageBox.Show("Apply calibration?", "Apply", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    // The first argument is passed as 0; only the linear and quadratic
                    // coefficients come from the fit.
                    SerialCOM.SetAdjustment2F(0, ParameterFit2F[1], ParameterFit2F[2]);
                    SerialCOM.SetAdjustment4F(0, ParameterFit4F[1], ParameterFit4F[2]);
                }
            }
            else
            {
                // With too few sets, nothing is fitted and the outputs and status stay unchanged.
                MessageBox.Show("Too few datapoints, please collect additional data.", "Error");
            }
        }
        public override void Cancel()
        {
            //turn off transmission to the US box, etc
            SerialCOM.PropertyChanged -= SerialCOM_PropertyChanged;
            SerialCOM.NewFrequencyComponentReceived -= SerialCOM_NewFrequencyComponentReceived;
            // The handler is detached first so readings arriving after cancel cannot restart the
            // gain loop. A completed calibration keeps its Collected state so Apply and Save stay
            // available. The motor is refused while sampling, so a running request is stopped.
            if (SerialCOM.IsSampling)
            {
                SerialCOM.StopSamples();
            }
            SerialCOM.SetMotorOff();
            // Cancelling from WaitingDuringCollecting returns to Uncollected but keeps
            // AllCollectedData, so a later Collect adds to it.
            if (Status != CalibrationStatus.Collected)
            {
                Status = CalibrationStatus.Uncollected;
            }
        }
        /// <summary>
        /// Empties the stored sets, the batch data and the plot. Event subscriptions and
        /// IntensityHighData are left as they are; Collect clears IntensityHighData when it starts.
        /// </summary>
        public override void Reset()
        {
            //clear out all the collected data
            CurrentSamplesCollectedInRun = 0;
            CurrentGain = 0;
            CurrentData.Clear();
            Plot.Clear();
            AllCollectedData.Clear();
            Status = CalibrationStatus.Uncollected;
        }
        public override void Collect()
        {
            //performs gain setup, begins sweeping up
            //stop when S_high goes above set limit
            //then read out freq components at each gain value
            Status = CalibrationStatus.Collecting;

            // These indexer lookups use the keys set in the constructor. "Average over" is cast to
            // int and then raised to at least 4.
            LowLimit = InputParameterCollection["Low limit"];
            HighLimit = InputParameterCollection["High limit"];
            SamplesToAverage = (int)InputParameterCollection["Average over"];
            if (SamplesToAverage < 4)
            {
                SamplesToAverage = 4; //we need at least a little data for statistics
            }
            CurrentSamplesCollectedInRun = 0;
            // Clears batch state but not AllCollectedData, so sets from an earlier sweep remain
            // and new ones are appended.
            IntensityHighData.Clear();
            CurrentData.Clear();
            CurrentGain = 0;
            // Removing before adding leaves a single subscription from this routine however many
            // times Collect runs.
            SerialCOM.PropertyChanged -= SerialCOM_PropertyChanged;
            SerialCOM.PropertyChanged += SerialCOM_PropertyChanged;
            SerialCOM.MotorSpeed = 255; //just want this thing to start moving right away
            SendInitialSetup();
        }

        private void SendInitialSetup()
        {
            //set to 0 gain, starts motor moving
            //need to set the Hi/Low intensity output on each sample message to true
            //get S_high and compare to low setpoint
            //adjust current gain for high intensity
            //then do initial gain step up
            SerialCOM.NewFrequencyComponentReceived -= SerialCOM_NewFrequencyComponentReceived;
            // Set before the gain command so the next IntensityHigh notification goes to
            // InitialSetupIntensityReceived instead of the batch list.
            InitialGainSetupUnderway = true;
            SerialCOM.SetHiLowReport(true);
            System.Threading.Thread.Sleep(10); //ensure at least one message comes in with Hi/Low included
            // Starts the search at CurrentGain, which Collect has just reset to 0.
            SerialCOM.SetGetDetectorGain((float)CurrentGain);
            System.Threading.Thread.Sleep(10); //apparently three consecutive commands overloads the serial-USB driver
            //queue up a request for a frequency component message
            SerialCOM.GetFrequencyComponent(1);
            //next packet received does next stage in this asynchronous machine, eventually determines the maximum gain such that S_high is below LowLimit
        }
        /// <summary>
        /// Handles one step of the coarse search per IntensityHigh reading. With InitialGainStep 5
        /// and LowLimit 0.01, readings at gains 0, 5 and 10 that are at or below the limit raise
        /// the gain each time. A reading of 0.02 at gain 15 then drops it back to 10, which becomes
        /// the sweep's starting gain. If a step would pass 98, for example 95 to 100, the search
        /// ends at 98 minus 5, which is 93.
        /// </summary>
        private void InitialSetupIntensityReceived(double InputIntensityHigh)
        {
            InitialIntensityHigh = InputIntensityHigh;
            // This is the gain in effect when the reading arrived; the status text reports it, not
            // the adjusted gain.
            double GainValue = CurrentGain;
            if (InitialIntensityHigh > LowLimit)
            {
                CurrentGain -= InitialGainStep;
                if (CurrentGain > GainLimit)
                {
                    CurrentGain = GainLimit;
                }
                if (CurrentGain < 0)
                {
                    CurrentGain = 0;
                }
                // The lowered gain is sent here and sent again by CollectFrequencyComponents; only
                // the second call is made with the batch-start flag set.
                SerialCOM.SetGetDetectorGain((float)CurrentGain);
                System.Threading.Thread.Sleep(10);  //some time for gain to settle
                StatusText = "Initial setup complete.\nGain: " + GainValue.ToString("F1") + " Intensity: " + InitialIntensityHigh.ToString("F4") + "\n";
                InitialGainSetupUnderway = false;
                CollectFrequencyComponents(CurrentGain);
            }
            else
            {
                CurrentGain += InitialGainStep;
                if (CurrentGain > GainLimit)
                {
                    //stop at the highest gain such that S_high is below the lower setpoint
                    CurrentGain = GainLimit - InitialGainStep;
                    if (CurrentGain < 0)
                    { 
                        CurrentGain = 0; 
                    }
                    StatusText = "Initial setup complete.\nGain: " + GainValue.ToString("F1") + " Intensity: " + InitialIntensityHigh.ToString("F4") + "\n";
                    InitialGainSetupUnderway = false;
                    CollectFrequencyComponents(CurrentGain);
                }
                else
                {
                    SerialCOM.SetGetDetectorGain((float)CurrentGain);
                    System.Threading.Thread.Sleep(10); //some time for gain to settle
                    StatusText = "Initial setup running.\nGain: " + GainValue.ToString("F1") + " Intensity: " + InitialIntensityHigh.ToString("F4") + "\n";
                    // Asks for one more component so another IntensityHigh reading arrives and the
                    // search continues.
                    SerialCOM.GetFrequencyComponent(1);
                }
            }
        }

        /// <summary>
        /// Drops stale queued components so the batch holds only readings taken at this gain, then
        /// arms the batch start and sets the gain. The resulting DetectorGain notification calls
        /// GainSetNowCollect.
        /// </summary>
        private void CollectFrequencyComponents(double GainSetting)
        {
            if (SerialCOM.FreqCompQueue.Count > 0)
            {
                SerialCOM.FreqCompQueue.Clear();    //delete old values
            }
            // The flag is set before the gain is sent, because the notification that the gain
            // change produces is what checks it.
            SettingGainForFrequencyComponents = true;
            SerialCOM.SetGetDetectorGain((float)GainSetting);
        }
        /// <summary>
        /// Subscribes to component arrivals, removing first to avoid a double handler, and requests
        /// the whole batch of SamplesToAverage components in one call.
        /// </summary>
        private void GainSetNowCollect()
        {
            SerialCOM.NewFrequencyComponentReceived -= SerialCOM_NewFrequencyComponentReceived;
            SerialCOM.NewFrequencyComponentReceived += SerialCOM_NewFrequencyComponentReceived;
            SerialCOM.GetFrequencyComponent(SamplesToAverage);
        }
        /// <summary>
        /// Consumes one queued component per event and keeps every component for the statistics.
        /// Live points are plotted only while the averaged intensity readings exceed LowLimit. The
        /// batch closes after SamplesToAverage components.
        /// </summary>
        private void SerialCOM_NewFrequencyComponentReceived()
        {
            // Expects the connection to have queued a component before raising this event.
            FrequencyComponentVector NewMessage = SerialCOM.FreqCompQueue.Dequeue();
            CurrentData.Add(NewMessage);
            if (IntensityHighData.Count > 0)
            {
                if (IntensityHighData.Average() > LowLimit)
                {
                    Plot.WaveformAdd("DC", CurrentGain, NewMessage.DC);
                    Plot.WaveformAdd("Power2F", CurrentGain, NewMessage.Power2F);
                    Plot.WaveformAdd("Power4F", CurrentGain, NewMessage.Power4F);
                    Plot.WaveformAdd("Angle2F", CurrentGain, NewMessage.Angle2F);
                    Plot.WaveformAdd("Angle4F", CurrentGain, NewMessage.Angle4F);
                }
            }
            CurrentSamplesCollectedInRun++;
            if (CurrentSamplesCollectedInRun >= SamplesToAverage)
            {
                NextGainStep();
            }
        }

        /// <summary>
        /// Unsubscribes first so late components do not join the next batch, then reduces the batch
        /// to means and spreads. Each spread is the square root of the sum of squared deviations
        /// from the mean. Power is the magnitude, and angle the Atan2, of the mean cosine and sine,
        /// so angles lie in (-π, π] and are unwrapped only in Apply.
        /// </summary>
        private void NextGainStep()
        {
            int DataLength = CurrentData.Count;
            SerialCOM.NewFrequencyComponentReceived -= SerialCOM_NewFrequencyComponentReceived;
            //compute statistics and save this data, increment gain, start the cycle again
            Vector<double> DCValues = Vector<double>.Build.Dense(DataLength, 0);
            Vector<double> Cos2FValues = Vector<double>.Build.Dense(DataLength, 0);
            Vector<double> Sin2FValues = Vector<double>.Build.Dense(DataLength, 0);
            Vector<double> Cos4FValues = Vector<double>.Build.Dense(DataLength, 0);
            Vector<double> Sin4FValues = Vector<double>.Build.Dense(DataLength, 0);
            for (int i = 0; i < DataLength; i++ )
            {
                DCValues[i] = CurrentData[i].DC;
                Cos2FValues[i] = CurrentData[i].Cos2F;
                Sin2FValues[i] = CurrentData[i].Sin2F;
                Cos4FValues[i] = CurrentData[i].Cos4F;
                Sin4FValues[i] = CurrentData[i].Sin4F;
            }
            double DCMean = DCValues.Average();
            double DCSTD = (DCValues - DCMean).L2Norm();
            double Cos2FMean = Cos2FValues.Average();
            double Cos2FSTD = (Cos2FValues - Cos2FMean).L2Norm();
            double Sin2FMean = Sin2FValues.Average();
            double Sin2FSTD = (Sin2FValues - Sin2FMean).L2Norm();
            double Cos4FMean = Cos4FValues.Average();
            double Cos4FSTD = (Cos4FValues - Cos4FMean).L2Norm();
            double Sin4FMean = Sin4FValues.Average();
            double Sin4FSTD = (Sin4FValues - Sin4FMean).L2Norm();
            double Power2FMean = Math.Sqrt(Cos2FMean * Cos2FMean + Sin2FMean * Sin2FMean);
            double Power2FSTD = Math.Sqrt(Cos2FSTD * Cos2FSTD + Sin2FSTD * Sin2FSTD);
            double Angle2FMean = Math.Atan2(Sin2FMean, Cos2FMean);
            double Power4FMean = Math.Sqrt(Cos4FMean * Cos4FMean + Sin4FMean * Sin4FMean);
            double Power4FSTD = Math.Sqrt(Cos4FSTD * Cos4FSTD + Sin4FSTD * Sin4FSTD);
            double Angle4FMean = Math.Atan2(Sin4FMean, Cos4FMean);
            // Needs at least one IntensityHigh reading since the last clear, because LINQ Average
            // throws on an empty list.
            double IntensityHigh = IntensityHighData.Average();
            GainPhaseDataSet data = new GainPhaseDataSet {
                Gain=CurrentGain,
                IntensityHigh = IntensityHigh,
                DCMean=DCMean, 
                DCSTD= DCSTD, 
                Cos2FMean = Cos2FMean,
                Cos2FSTD=Cos2FSTD,
                Sin2FMean=Sin2FMean,
                Sin2FSTD=Sin2FSTD,
                Power2FMean = Power2FMean,
                Power2FSTD = Power2FSTD,
                Angle2FMean = Angle2FMean,
                Cos4FMean = Cos4FMean,
                Cos4FSTD = Cos4FSTD,
                Sin4FMean = Sin4FMean,
                Sin4FSTD = Sin4FSTD,
                Power4FMean = Power4FMean,
                Power4FSTD = Power4FSTD,
                Angle4FMean = Angle4FMean
            };
            bool keepSweeping = true;
            string LightMessage = "";
            // The averaged intensity chooses one of three outcomes. Below LowLimit the set is
            // discarded and the gain rises by one. Between the limits the set is stored and the
            // gain rises. At or above HighLimit nothing is stored and the sweep stops; it also
            // stops once the gain passes 98. Example with limits 0.01 and 0.5: 0.3 at gain 40 is
            // stored and the gain becomes 41, and 0.55 at gain 41 ends the sweep.
            if (IntensityHigh < LowLimit)
            {
                CurrentGain += GainStep;
                LightMessage = "Intensity too low.";
            }
            else if (IntensityHigh < HighLimit)
            {
                AllCollectedData.Add(data);
                CurrentGain += GainStep;
                LightMessage = "Increasing gain.";
            }
            if ((CurrentGain > GainLimit) | (IntensityHigh >= HighLimit))
            {
                LightMessage = "Change light intensity.";
                keepSweeping = false;
            }
            StatusText = "Gain:" + CurrentGain.ToString() + " Intensity high: " + IntensityHigh.ToString("F4")
                + "\nDC mean: " + DCMean.ToString("F4") + " STD: " + DCSTD.ToString("F4")
                + "\nPower 2F mean: " + Power2FMean.ToString("F4") + " STD: " + Power2FSTD.ToString("F4")
                + "\nAngle 2F mean: " + Angle2FMean.ToString("F4") + "rad"
                + "\nPower 4F mean: " + Power4FMean.ToString("F4") + " STD: " + Power4FSTD.ToString("F4")
                + "\nAngle 4F mean: " + Angle4FMean.ToString("F4") + "rad\n"
                + LightMessage + "\n";
            // Batch state is reset before the next gain request so new readings start a fresh
            // average.
            IntensityHighData.Clear();
            CurrentData.Clear();
            CurrentSamplesCollectedInRun = 0;
            if (keepSweeping)
            {
                CollectFrequencyComponents(CurrentGain);
            }
            else
            {
                // On stop, the plot shows only the stored sets. The status then lets the user
                // Apply, Reset, Cancel or Collect again, for example after changing the light
                // level.
                ClearCurrentDataAndReplotPreviousData();
                Status = CalibrationStatus.WaitingDuringCollecting;
            }
        }

        /// <summary>
        /// Redraws the stored means on the Previous series; the angles are the raw Atan2 values,
        /// not unwrapped.
        /// </summary>
        private void ClearCurrentDataAndReplotPreviousData()
        {
            Plot.Clear();
            for (int i = 0; i < AllCollectedData.Count; i++)
            {
                GainPhaseDataSet item = AllCollectedData[i];
                Plot.WaveformAdd("DCPrevious", item.Gain, item.DCMean);
                Plot.WaveformAdd("Power2FPrevious", item.Gain, item.Power2FMean);
                Plot.WaveformAdd("Power4FPrevious", item.Gain, item.Power4FMean);
                Plot.WaveformAdd("Angle2FPrevious", item.Gain, item.Angle2FMean);
                Plot.WaveformAdd("Angle4FPrevious", item.Gain, item.Angle4FMean);

            }
        }

        /// <summary>
        /// Writes one headerless row of 18 fields per stored set, in the order Load reads them back
        /// by index; GainIndex and IntensityIndex are not written. An existing file is overwritten,
        /// and an empty list gives an empty file. Any exception is logged and reported in a message
        /// box.
        /// </summary>
        public override void Save(string Filename)
        {
            try
            {
                using (StreamWriter sw = new StreamWriter(Filename, false))
                {
                    CsvWriter csv = new CsvWriter(sw);
                    for(int i = 0; i < AllCollectedData.Count; i++)
                    {
                        GainPhaseDataSet item = AllCollectedData[i];
                        csv.WriteField<double>(item.Gain);
                        csv.WriteField<double>(item.IntensityHigh);
                        csv.WriteField<double>(item.DCMean);
                        csv.WriteField<double>(item.DCSTD);
                        csv.WriteField<double>(item.Cos2FMean);
                        csv.WriteField<double>(item.Cos2FSTD);
                        csv.WriteField<double>(item.Sin2FMean);
                        csv.WriteField<double>(item.Sin2FSTD);
                        csv.WriteField<double>(item.Power2FMean);
                        csv.WriteField<double>(item.Power2FSTD);
                        csv.WriteField<double>(item.Angle2FMean);
                        csv.WriteField<double>(item.Cos4FMean);
                        csv.WriteField<double>(item.Cos4FSTD);
                        csv.WriteField<double>(item.Sin4FMean);
                        csv.WriteField<double>(item.Sin4FSTD);
                        csv.WriteField<double>(item.Power4FMean);
                        csv.WriteField<double>(item.Power4FSTD);
                        csv.WriteField<double>(item.Angle4FMean);
                        csv.NextRecord();
                    }
                    csv.Dispose();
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
        /// Reads each row by column index 0 to 17. Because WasUpdated is chained, the first
        /// unreadable field skips the rest of that row and the row is dropped. Stored data is
        /// replaced only when more than ten rows load; otherwise the file is ignored with no
        /// message.
        /// </summary>
        public override void Load(string Filename)
        {
            try
            {
                using (StreamReader sr = new StreamReader(Filename))
                {
                    CsvHelper.Configuration.Configuration csvConfiguration = new CsvHelper.Configuration.Configuration();
                    csvConfiguration.HasHeaderRecord = false;
                    CsvReader csv = new CsvReader(sr, csvConfiguration);
                    List<GainPhaseDataSet> LoadFromFile = new List<GainPhaseDataSet>();
                    while (csv.Read())
                    {
                        GainPhaseDataSet OneRecord = new GainPhaseDataSet();
                        double TempField = 0;
                        bool WasUpdated = true;
                        WasUpdated = WasUpdated && csv.TryGetField(0, out TempField); if (WasUpdated) { OneRecord.Gain = TempField; }
                        WasUpdated = WasUpdated && csv.TryGetField(1, out TempField); if (WasUpdated) { OneRecord.IntensityHigh = TempField; }
                        WasUpdated = WasUpdated && csv.TryGetField(2, out TempField); if (WasUpdated) { OneRecord.DCMean = TempField; }
                        WasUpdated = WasUpdated && csv.TryGetField(3, out TempField); if (WasUpdated) { OneRecord.DCSTD = TempField; }
                        WasUpdated = WasUpdated && csv.TryGetField(4, out TempField); if (WasUpdated) { OneRecord.Cos2FMean = TempField; }
                        WasUpdated = WasUpdated && csv.TryGetField(5, out TempField); if (WasUpdated) { OneRecord.Cos2FSTD = TempField; }
                        WasUpdated = WasUpdated && csv.TryGetField(6, out TempField); if (WasUpdated) { OneRecord.Sin2FMean = TempField; }
                        WasUpdated = WasUpdated && csv.TryGetField(7, out TempField); if (WasUpdated) { OneRecord.Sin2FSTD = TempField; }
                        WasUpdated = WasUpdated && csv.TryGetField(8, out TempField); if (WasUpdated) { OneRecord.Power2FMean = TempField; }
                        WasUpdated = WasUpdated && csv.TryGetField(9, out TempField); if (WasUpdated) { OneRecord.Power2FSTD = TempField; }
                        WasUpdated = WasUpdated && csv.TryGetField(10, out TempField); if (WasUpdated) { OneRecord.Angle2FMean = TempField; }
                        WasUpdated = WasUpdated && csv.TryGetField(11, out TempField); if (WasUpdated) { OneRecord.Cos4FMean = TempField; }
                        WasUpdated = WasUpdated && csv.TryGetField(12, out TempField); if (WasUpdated) { OneRecord.Cos4FSTD = TempField; }
                        WasUpdated = WasUpdated && csv.TryGetField(13, out TempField); if (WasUpdated) { OneRecord.Sin4FMean = TempField; }
                        WasUpdated = WasUpdated && csv.TryGetField(14, out TempField); if (WasUpdated) { OneRecord.Sin4FSTD = TempField; }
                        WasUpdated = WasUpdated && csv.TryGetField(15, out TempField); if (WasUpdated) { OneRecord.Power4FMean = TempField; }
                        WasUpdated = WasUpdated && csv.TryGetField(16, out TempField); if (WasUpdated) { OneRecord.Power4FSTD = TempField; }
                        WasUpdated = WasUpdated && csv.TryGetField(17, out TempField); if (WasUpdated) { OneRecord.Angle4FMean = TempField; }
                        if (WasUpdated)
                        {
                            LoadFromFile.Add(OneRecord);
                        }
                    }
                    if (LoadFromFile.Count > 10)
                    {
                        AllCollectedData = LoadFromFile;
                        // WaitingDuringCollecting enables Apply, so the loaded sets can be fitted
                        // at once.
                        Status = CalibrationStatus.WaitingDuringCollecting;
                        ClearCurrentDataAndReplotPreviousData();
                    }
                    csv.Dispose();
                }
            }
            catch(Exception e)
            {
                Console.WriteLine("Calibration could not open file for loading: " + Filename);
                Console.WriteLine(e.ToString());
                MessageBox.Show("Calibration data could not be loaded.", "Error loading calibration", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
    /// <summary>
    /// Holds one averaged gain step: the gain, the mean high intensity, and the mean and spread of
    /// DC and of the 2F and 4F cosine and sine parts, plus the derived power and angle. GainIndex
    /// and IntensityIndex are never set or saved in this routine.
    /// </summary>
    public class GainPhaseDataSet
    {
        public double Gain;
        public int GainIndex;
        public int IntensityIndex;
        public double IntensityHigh;
        public double DCMean;
        public double DCSTD;
        public double Cos2FMean;
        public double Cos2FSTD;
        public double Sin2FMean;
        public double Sin2FSTD;
        public double Cos4FMean;
        public double Cos4FSTD;
        public double Sin4FMean;
        public double Sin4FSTD;
        public double Power2FMean;
        public double Power2FSTD;
        public double Angle2FMean;
        public double Power4FMean;
        public double Power4FSTD;
        public double Angle4FMean;
    }
}
