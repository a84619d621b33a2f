/*
 * Runs a waveplate calibration through the instrument connection. Collect first runs detector
 * auto-gain and plots intensity against phase, then fetches the gain and the 2F, 4F and DC
 * correction coefficients and requests a block of frequency-component samples. Each sample is
 * plotted as it arrives, and once the requested count is in, ProcessData averages that run,
 * derives retardance and angle, and marks the run acceptable when the 4F term is lost in its noise
 * and the 2F term is strong. Apply asks the connection for its wavelength table; when the table
 * arrives, a dialog opens with the new row added, and the dialog's Apply sends the table back.
 * Save and Load keep the samples with the gain and coefficients they were taken with, and every
 * event handler is removed before it is added so repeated calls leave no duplicate subscriptions.
 */
using MathNet.Numerics.LinearAlgebra;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using StokesUI.DataConnection;
using StokesUI.Interface;
using StokesUI.Utilities;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;

namespace StokesUI.Calibration
{
    public class CalibrationRoutineWaveplate : CalibrationRoutineBase
    {
        #region Waveplate Variables

        /// <summary>
        /// The same model is exposed as MainPlotModel, and waveforms are addressed by the names
        /// created in the constructor.
        /// </summary>
        CalibrationPlotModel Plot;

        PolSNAPDataConnection SerialCOM;

        /// <summary>
        /// Coefficient sets cached from the connection. Each is evaluated as a quadratic in the
        /// detector gain, c[0] + c[1]·g + c[2]·g², so it needs at least three entries. Example:
        /// [0.1, 0.01, 0.001] at gain 2 gives 0.1 + 0.02 + 0.004 = 0.124.
        /// </summary>
        double[] Current2FPhaseParameters;
        double[] Current4FPhaseParameters;
        double[] Current2FAmplitudeParameters;
        double[] Current4FAmplitudeParameters;
        double[] CurrentDCAmplitudeParameters;

        /// <summary>
        /// Stays NaN until the connection reports a gain. A NaN gain turns every coefficient
        /// polynomial, and so every derived angle and output, into NaN.
        /// </summary>
        double CurrentGain = double.NaN;
        /// <summary>
        /// True from Apply until the requested table arrives. A WavelengthCalibration change seen
        /// while this is false is ignored, so other table reads do not open the dialog.
        /// </summary>
        bool InApply = false;

        WavelengthCalibrationTable ReturnedCalibrationTable;
        /// <summary>
        /// Created on the first table and reused afterwards, so each apply adds one more row to the
        /// same dialog.
        /// </summary>
        WavelengthCalibrationDialog WavelengthCalibrationWindow;
        #endregion

        #region Configuration settings

        /// <summary>
        /// Set by ProcessData when a run passes the acceptance test, and cleared by Reset and Load;
        /// Apply refuses to continue without it. The retardance and angle are in radians and become
        /// the new table row.
        /// </summary>
        bool AcceptableFound = false;
        double AcceptableRetardance = 0;
        double AcceptableAngle = 0;
        /// <summary>
        /// The 4F mean power must stay below AcceptanceRange times its spread, and the 2F mean
        /// power must exceed the corrected DC divided by AcceptanceDCMultiplier. Example: a 4F
        /// spread of 0.5 allows 4F power under 1.5, and a DC of 4 needs 2F power above 2.
        /// </summary>
        double AcceptanceRange = 3;
        double AcceptanceDCMultiplier = 2;
        #endregion


        #region Data Collection

        /// <summary>
        /// Once true, later Collect calls skip auto-gain and request samples straight away; only
        /// Reset clears it.
        /// </summary>
        bool AutoGainComplete = false;
        int SamplesToAverage = (int)DefaultSamplesToAverage;
        /// <summary>
        /// Counts the samples of the current run only. CurrentData keeps every run's samples until
        /// Reset or Load replaces it, and ProcessData reads just this many from its end.
        /// </summary>
        int CurrentSamplesCollectedInRun = 0;

        List<FrequencyComponentVector> CurrentData = new List<FrequencyComponentVector>();

        #endregion

        /// <summary>
        /// Inputs and outputs are keyed by the display names given here, and later code reads and
        /// writes them with these exact strings.
        /// </summary>
        public CalibrationRoutineWaveplate(PolSNAPDataConnection SerialCOM)
        {
            Name = "Waveplate calibration";
            // Collected samples can be saved at any stage, as in the polarizer waveplate routine.
            SaveAlwaysEnabled = true;

            Status = CalibrationStatus.Uncollected;

            this.SerialCOM = SerialCOM;

            OnPropertyChangeKeyValue InputParameter1 = new OnPropertyChangeKeyValue("Wavelength", DefaultWavelength, "F0");
            OnPropertyChangeKeyValue InputParameter2 = new OnPropertyChangeKeyValue("Average over", DefaultSamplesToAverage, "F0");
            OnPropertyChangeKeyValue InputParameter3 = new OnPropertyChangeKeyValue("High setpoint", DefaultHighSetPoint, "F0");

            InputParameterCollection.Add(InputParameter1);
            InputParameterCollection.Add(InputParameter2);
            InputParameterCollection.Add(InputParameter3);

            OnPropertyChangeKeyValue OutputParameter1 = new OnPropertyChangeKeyValue("Power DC", 0, "F6");
            OnPropertyChangeKeyValue OutputParameter2 = new OnPropertyChangeKeyValue("Power 2F", 0, "F6");
            OnPropertyChangeKeyValue OutputParameter3 = new OnPropertyChangeKeyValue("Power 4F", 0, "F6");

            OutputParameterCollection.Add(OutputParameter1);
            OutputParameterCollection.Add(OutputParameter2);
            OutputParameterCollection.Add(OutputParameter3);

            // Intensity, DC and the two powers share one position, and the two angles use the
            // other. Intensity carries the auto-gain trace, while the rest show per-sample values.
            Plot = new CalibrationPlotModel(1, 2);
            Plot.CreateWaveform("Intensity", 0, 0);

            Plot.CreateWaveform("DC", 0, 0);
            Plot.CreateWaveform("Power2F", 0, 0);
            Plot.CreateWaveform("Power4F", 0, 0);

            Plot.CreateWaveform("Angle2F", 0, 1);
            Plot.CreateWaveform("Angle4F", 0, 1);

            MainPlotModel = Plot;
        }

        /// <summary>
        /// Caches each value the connection reports, so the sample handler and ProcessData use the
        /// latest gain and coefficients. Collect and Apply attach it, and Cancel removes it.
        /// </summary>
        private void SerialCOM_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e == null)
            {
                return;
            }

            if (e.PropertyName == "DetectorGain")
            {
                CurrentGain = SerialCOM.DetectorGain;
            }

            if (e.PropertyName == "AdjustmentParameters2F")
            {
                Current2FPhaseParameters = SerialCOM.AdjustmentParameters2F;
            }

            if (e.PropertyName == "AdjustmentParameters4F")
            {
                Current4FPhaseParameters = SerialCOM.AdjustmentParameters4F;
            }


            if (e.PropertyName == "AmplitudeParameters2F")
            {
                Current2FAmplitudeParameters = SerialCOM.AmplitudeParameters2F;
            }

            if (e.PropertyName == "AmplitudeParameters4F")
            {
                Current4FAmplitudeParameters = SerialCOM.AmplitudeParameters4F;
            }

            if (e.PropertyName == "AmplitudeParametersDC")
            {
                CurrentDCAmplitudeParameters = SerialCOM.AmplitudeParametersDC;
            }

            if (e.PropertyName == "WavelengthCalibration")
            {
                if (InApply)
                {
                    CalibrationTableReady();
                }
            }
        }

        /// <summary>
        /// Apply button -> apply calibration; open dialog
        /// </summary>
        public override void Apply()
        {
            if (AcceptableFound)
            {
                // Subscribed here too, so a loaded run hears the table it asks for.
                SerialCOM.PropertyChanged -= SerialCOM_PropertyChanged;
                SerialCOM.PropertyChanged += SerialCOM_PropertyChanged;
                InApply = true;
                // The reply comes later; CalibrationTableReady runs only when the connection
                // raises a WavelengthCalibration change.
                SerialCOM.GetWavelengthCalibration();
            }
            else
            {
                // AcceptanceRange is printed with one decimal, so the default reads 3.0.
                System.Windows.MessageBox.Show("Acceptance criteria not met. Please collect more data and reduce the 4F amplitude to less than " + AcceptanceRange.ToString("F1") + " STDs.", "Criteria not met.");
            }
        }

        /// <summary>
        /// Builds the dialog from the returned table and appends a row with the entered wavelength
        /// and the accepted retardance and angle. Nothing reaches the device until the dialog's own
        /// Apply.
        /// </summary>
        void CalibrationTableReady()
        {
            // The table this apply asked for has arrived; later table reads are not this apply's.
            InApply = false;
            // Show dialog
            ReturnedCalibrationTable = SerialCOM.WavelengthCalibration;

            if (WavelengthCalibrationWindow is null)
            {
                WavelengthCalibrationWindow = new WavelengthCalibrationDialog(ReturnedCalibrationTable);
            }
            else
            {
                WavelengthCalibrationWindow.SetCalibrationTable(ReturnedCalibrationTable);
            }

            // PolarizationLeakage and DCOffset are not set, so they stay zero in the added row.
            WavelengthCalibration NewValues = new WavelengthCalibration
            {
                Wavelength = InputParameterCollection["Wavelength"],
                Retardance = AcceptableRetardance,
                Angle = AcceptableAngle,
            };

            WavelengthCalibrationWindow.CalibrationList.Add(NewValues);

            // Removed before being added, so reopening the reused dialog never fires the handler
            // twice.
            WavelengthCalibrationWindow.ApplyClicked -= WavelengthCalibrationWindow_ApplyClicked;
            WavelengthCalibrationWindow.ApplyClicked += WavelengthCalibrationWindow_ApplyClicked;
            WavelengthCalibrationWindow.Show();
        }

        /// <summary>
        /// Apply specifically for the waveplate.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="ReturnTable"></param>
        private void WavelengthCalibrationWindow_ApplyClicked(object sender, WavelengthCalibrationTable ReturnTable)
        {
            // Send to set calibration table
            WavelengthCalibrationWindow.ApplyClicked -= WavelengthCalibrationWindow_ApplyClicked;
            // The handler has already removed itself, so each subscription made by
            // CalibrationTableReady sends at most one table.
            SerialCOM.SetWavelengthCalibrationTable(ReturnTable);
        }

        /// <summary>
        /// Detaches every connection handler this routine adds, so no later reply changes its
        /// state, then stops the motor. A Collected status is kept; any other status returns to
        /// Uncollected.
        /// </summary>
        public override void Cancel()
        {
            SerialCOM.PropertyChanged -= SerialCOM_PropertyChanged;
            SerialCOM.AutoGainCompleteReceived -= SerialCOM_AutoGainCompleteReceived;
            SerialCOM.NewIvPVectorReceived -= SerialCOM_NewIvPVectorReceivedAutoGain;
            SerialCOM.NewFrequencyComponentReceived -= SerialCOM_NewFrequencyComponentReceived;
            // The motor is refused while sampling, so a running collection is stopped first.
            if (SerialCOM.IsSampling)
            {
                SerialCOM.StopSamples();
            }

            SerialCOM.SetMotorOff();

            if (Status != CalibrationStatus.Collected)
            {
                Status = CalibrationStatus.Uncollected;
            }
        }

        public override void Reset()
        {
            // Clearing AutoGainComplete makes the next Collect run auto-gain again. The cached
            // gain and coefficients are kept.
            CurrentSamplesCollectedInRun = 0;
            LastPhase = -1;
            AutoGainComplete = false;
            AcceptableFound = false;

            CurrentData.Clear();
            Plot.Clear();

            Status = CalibrationStatus.Uncollected;
        }

        public override void Collect()
        {
            // Attached before SendInitialSetup, so the gain and coefficient replies requested
            // after auto-gain are cached.
            SerialCOM.PropertyChanged -= SerialCOM_PropertyChanged;
            SerialCOM.PropertyChanged += SerialCOM_PropertyChanged;

            Status = CalibrationStatus.Collecting;
            SendInitialSetup();
        }

        /// <summary>
        /// Reduces the run's samples to a mean and a spread per component and turns the 2F and 4F
        /// means into magnitude and phase. It then applies the gain-dependent corrections and tests
        /// acceptance; the status text shows the result either way.
        /// </summary>
        void ProcessData()
        {
            // Example: with 48 stored samples, 16 of them from this run, StartCounter is 32 and
            // MaxCounter is 16, so indices 32 to 47 are read.
            int StartCounter = CurrentData.Count - CurrentSamplesCollectedInRun;
            int Counter = CurrentData.Count; // Threshold to stop.
            int MaxCounter = Counter - StartCounter;

            // Detached here so samples arriving after the run is complete are not added; the next
            // Collect attaches it again.
            SerialCOM.NewFrequencyComponentReceived -= SerialCOM_NewFrequencyComponentReceived;

            // DC

            Vector<double> DC = Vector<double>.Build.Dense(MaxCounter, 0);
            Vector<double> Cos2F = Vector<double>.Build.Dense(MaxCounter, 0);
            Vector<double> Sin2F = Vector<double>.Build.Dense(MaxCounter, 0);
            Vector<double> Cos4F = Vector<double>.Build.Dense(MaxCounter, 0);
            Vector<double> Sin4F = Vector<double>.Build.Dense(MaxCounter, 0);

            for (int i = 0; i < MaxCounter; i++)
            {
                DC[i] = CurrentData[StartCounter + i].DC;
                Cos2F[i] = CurrentData[StartCounter + i].Cos2F;
                Sin2F[i] = CurrentData[StartCounter + i].Sin2F;
                Cos4F[i] = CurrentData[StartCounter + i].Cos4F;
                Sin4F[i] = CurrentData[StartCounter + i].Sin4F;
            }
            double DCMean = DC.Average();
            // Each spread is the square root of the summed squared deviations from the mean, with
            // no division by the sample count.
            double DCSTD = (DC - DCMean).L2Norm();

            double Cos2FMean = Cos2F.Average();
            double Cos2FSTD = (Cos2F - Cos2FMean).L2Norm();
            double Sin2FMean = Sin2F.Average();
            double Sin2FSTD = (Sin2F - Sin2FMean).L2Norm();

            double Cos4FMean = Cos4F.Average();
            double Cos4FSTD = (Cos4F - Cos4FMean).L2Norm();
            double Sin4FMean = Sin4F.Average();
            double Sin4FSTD = (Sin4F - Sin4FMean).L2Norm();

            // Powers are the magnitudes of the averaged cosine and sine pair, so averaging happens
            // before the magnitude is taken. Their spreads combine the two component spreads the
            // same way.
            double Power2FMean = Math.Sqrt(Cos2FMean * Cos2FMean + Sin2FMean * Sin2FMean);
            double Power2FSTD = Math.Sqrt(Cos2FSTD * Cos2FSTD + Sin2FSTD * Sin2FSTD);
            double Angle2F = Math.Atan2(Sin2FMean, Cos2FMean);

            double Power4FMean = Math.Sqrt(Cos4FMean * Cos4FMean + Sin4FMean * Sin4FMean);
            double Power4FSTD = Math.Sqrt(Cos4FSTD * Cos4FSTD + Sin4FSTD * Sin4FSTD);
            double Angle4F = Math.Atan2(Sin4FMean, Cos4FMean);

            // Every correction uses the gain quadratic described at the coefficient fields; a null
            // or shorter array throws here.
            double Need2F = Current2FPhaseParameters[0]
                + Current2FPhaseParameters[1] * CurrentGain
                + Current2FPhaseParameters[2] * Math.Pow(CurrentGain, 2.0);

            double Need4F = Current4FPhaseParameters[0]
                + Current4FPhaseParameters[1] * CurrentGain
                + Current4FPhaseParameters[2] * Math.Pow(CurrentGain, 2.0);

            double Amplitude2F = Current2FAmplitudeParameters[0]
                + Current2FAmplitudeParameters[1] * CurrentGain
                + Current2FAmplitudeParameters[2] * Math.Pow(CurrentGain, 2.0);

            double Amplitude4F = Current4FAmplitudeParameters[0]
                + Current4FAmplitudeParameters[1] * CurrentGain
                + Current4FAmplitudeParameters[2] * Math.Pow(CurrentGain, 2.0);

            double AmplitudeDC = CurrentDCAmplitudeParameters[0]
                + CurrentDCAmplitudeParameters[1] * CurrentGain
                + CurrentDCAmplitudeParameters[2] * Math.Pow(CurrentGain, 2.0);

            double Output2F = Amplitude2F * Power2FMean;
            double Output4F = Amplitude4F * Power4FMean;
            // The DC coefficient term is an offset added to the mean, while the 2F and 4F terms
            // scale the power.
            double OutputDC = DCMean + AmplitudeDC;

            // Example: Output2F 0.5 over OutputDC 1 gives asin(0.5) ≈ 0.5236 rad. A ratio outside
            // −1 to 1, such as 1.2, makes Asin return NaN, and the result is then set to π.
            double Ret = Math.Asin(Output2F / OutputDC); // 2A in Goldstein's book.
            if (double.IsNaN(Ret))
            {
                Ret = Math.PI;
            }

            // Rotating by minus the phase correction removes the gain-dependent offset before the
            // angle is taken. Example: a mean of (1, 0) with Need2F = π/2 becomes (0, −1), an
            // angle of −π/2.
            var Rot2F = Rotate(new Tuple<double, double>(Cos2FMean, Sin2FMean), -1 * Need2F);
            double Cosrot2F = Rot2F.Item1;
            double Sinrot2F = Rot2F.Item2;
            double Angle2FMean = Math.Atan2(Sinrot2F, Cosrot2F);

            var Rot4F = Rotate(new Tuple<double, double>(Cos4FMean, Sin4FMean), -1 * Need4F);
            double Cosrot4F = Rot4F.Item1;
            double Sinrot4F = Rot4F.Item2;
            double Angle4FMean = Math.Atan2(Sinrot4F, Cosrot4F);

            StatusText = $"DC mean: {OutputDC.ToString("F4")} STD: {DCSTD.ToString("F4")}\n" +
                $"Power 2F mean: {Output2F.ToString("F4")} STD: {Power2FSTD.ToString("F4")}\n" +
                $"Angle 2F: {Angle2FMean.ToString("F4")}rad\n" +
                $"Power 4F mean: {Output4F.ToString("F4")} STD: {Power4FSTD.ToString("F4")}\n" +
                $"Angle 4F: {Angle4FMean.ToString("F4")}rad\n";

            // The 2F side compares the uncorrected 2F mean power with the corrected DC.
            if (Power4FMean < Power4FSTD * AcceptanceRange && Power2FMean > OutputDC / AcceptanceDCMultiplier)
            {
                StatusText += $"Sample acceptable.\nRetardance: {Ret.ToString("F4")}rad Angle: {Angle2FMean.ToString("F4")}rad.\n";

                // A passing run overwrites earlier accepted values, and a failing run leaves them
                // in place.
                AcceptableFound = true;
                AcceptableRetardance = Ret;
                AcceptableAngle = Angle2FMean;
            }

            Status = CalibrationStatus.WaitingDuringCollecting;
        }
        /// <summary>
        /// Applies the standard 2×2 rotation, turning the (cosine, sine) pair counter-clockwise by
        /// Rotation radians without changing its magnitude.
        /// </summary>
        Tuple<double, double> Rotate(Tuple<double, double> CosineSine, double Rotation)
        {
            double co = Math.Cos(Rotation);
            double si = Math.Sin(Rotation);

            return new Tuple<double, double>(CosineSine.Item1 * co - CosineSine.Item2 * si, CosineSine.Item2 * co + CosineSine.Item1 * si);
        }

        /// <summary>
        /// Starts each run from a zero sample count and a reset phase tracker. It then runs
        /// auto-gain, or goes straight to sample collection if auto-gain already finished.
        /// </summary>
        void SendInitialSetup()
        {
            CurrentSamplesCollectedInRun = 0;
            LastPhase = -1;

            SerialCOM.MotorSpeed = 255;

            if (!AutoGainComplete)
            {
                SerialCOM.AutoGainCompleteReceived -= SerialCOM_AutoGainCompleteReceived;
                SerialCOM.AutoGainCompleteReceived += SerialCOM_AutoGainCompleteReceived;

                SerialCOM.NewIvPVectorReceived -= SerialCOM_NewIvPVectorReceivedAutoGain;
                SerialCOM.NewIvPVectorReceived += SerialCOM_NewIvPVectorReceivedAutoGain;

                // Clamped to 100–3500, and the clamped value is written back to the input, so 5000
                // becomes 3500 both on screen and in the request.
                int HighSetPoint = (int)InputParameterCollection["High setpoint"];
                if (HighSetPoint > 3500)
                {
                    HighSetPoint = 3500;
                    InputParameterCollection["High setpoint"] = HighSetPoint;
                }

                if (HighSetPoint < 100)
                {
                    HighSetPoint = 100;
                    InputParameterCollection["High setpoint"] = HighSetPoint;
                }

                // Progress arrives as intensity and phase vectors for the Intensity trace, and
                // completion arrives through SerialCOM_AutoGainCompleteReceived.
                SerialCOM.RunDetectorGainAuto(HighSetPoint);
            }
            else
            {
                CollectFrequencyComponents();
            }
        }

        void CollectFrequencyComponents()
        {
            Plot.ClearWaveform("Intensity");

            // The auto-gain handlers are detached before the sample handler is attached.
            SerialCOM.AutoGainCompleteReceived -= SerialCOM_AutoGainCompleteReceived;
            SerialCOM.NewIvPVectorReceived -= SerialCOM_NewIvPVectorReceivedAutoGain;
            SerialCOM.NewFrequencyComponentReceived -= SerialCOM_NewFrequencyComponentReceived;
            SerialCOM.NewFrequencyComponentReceived += SerialCOM_NewFrequencyComponentReceived;

            SamplesToAverage = (int)InputParameterCollection["Average over"];
            // Values below four are raised to four, so a collected run averages at least four
            // samples.
            if (SamplesToAverage < 4)
            {
                SamplesToAverage = 4;
            }

            SerialCOM.GetFrequencyComponent(SamplesToAverage);
        }

        /// <summary>
        /// Requests the gain and the five coefficient sets with a 10 ms pause between commands. The
        /// replies arrive later through SerialCOM_PropertyChanged, which fills the fields the
        /// sample handler reads.
        /// </summary>
        private void SerialCOM_AutoGainCompleteReceived()
        {
            AutoGainComplete = true;

            SerialCOM.GetDetectorGains();
            Thread.Sleep(10);
            SerialCOM.GetAdjustment2F();
            Thread.Sleep(10);
            SerialCOM.GetAdjustment4F();

            Thread.Sleep(10);
            SerialCOM.GetGainAdjustment2F();
            Thread.Sleep(10);
            SerialCOM.GetGainAdjustment4F();
            Thread.Sleep(10);
            SerialCOM.GetGainAdjustmentDC();

            Thread.Sleep(10);
            CollectFrequencyComponents();
        }

        /// <summary>
        /// Stores each sample and plots it against its position in CurrentData, so the x axis
        /// continues across runs until Reset. It calls ProcessData once the run reaches
        /// SamplesToAverage.
        /// </summary>
        private void SerialCOM_NewFrequencyComponentReceived()
        {
            // Each event takes exactly one vector from the connection's queue.
            FrequencyComponentVector NextVec = SerialCOM.FreqCompQueue.Dequeue();
            CurrentData.Add(NextVec);

            double Cos2F = NextVec.Cos2F;
            double Sin2F = NextVec.Sin2F;
            double Cos4F = NextVec.Cos4F;
            double Sin4F = NextVec.Sin4F;

            double Need2F = Current2FPhaseParameters[0]
                + Current2FPhaseParameters[1] * CurrentGain
                + Current2FPhaseParameters[2] * Math.Pow(CurrentGain, 2.0);

            double Need4F = Current4FPhaseParameters[0]
                + Current4FPhaseParameters[1] * CurrentGain
                + Current4FPhaseParameters[2] * Math.Pow(CurrentGain, 2.0);

            double AmplitudeDC = CurrentDCAmplitudeParameters[0]
                + CurrentDCAmplitudeParameters[1] * CurrentGain
                + CurrentDCAmplitudeParameters[2] * Math.Pow(CurrentGain, 2.0);

            var Rot2F = Rotate(new Tuple<double, double>(Cos2F, Sin2F), -1 * Need2F);
            double Cosrot2F = Rot2F.Item1;
            double Sinrot2F = Rot2F.Item2;
            double Angle2FMean = Math.Atan2(Sinrot2F, Cosrot2F);

            var Rot4F = Rotate(new Tuple<double, double>(Cos4F, Sin4F), -1 * Need4F);
            double Cosrot4F = Rot4F.Item1;
            double Sinrot4F = Rot4F.Item2;
            double Angle4FMean = Math.Atan2(Sinrot4F, Cosrot4F);

            // DC is shown with the DC offset added, matching OutputDC in ProcessData, while the
            // powers are shown without the amplitude coefficients.
            Plot.WaveformAdd("DC", CurrentData.Count, NextVec.DC + AmplitudeDC);
            Plot.WaveformAdd("Power2F", CurrentData.Count, NextVec.Power2F);
            Plot.WaveformAdd("Power4F", CurrentData.Count, NextVec.Power4F);
            Plot.WaveformAdd("Angle2F", CurrentData.Count, Angle2FMean);
            Plot.WaveformAdd("Angle4F", CurrentData.Count, Angle4FMean);

            OutputParameterCollection["Power DC"] = NextVec.DC + AmplitudeDC;
            OutputParameterCollection["Power 2F"] = NextVec.Power2F;
            OutputParameterCollection["Power 4F"] = NextVec.Power4F;

            CurrentSamplesCollectedInRun++;
            if (CurrentSamplesCollectedInRun >= SamplesToAverage)
            {
                ProcessData();
            }
        }

        /// <summary>
        /// Phase of the previous auto-gain vector. A lower phase marks a new sweep, so the trace is
        /// cleared; after a reset to −1, the first vector clears it only if its phase is below −1.
        /// </summary>
        double LastPhase = -1;
        private void SerialCOM_NewIvPVectorReceivedAutoGain()
        {
            IvPVector NewVector = SerialCOM.IvPQueue.Dequeue();

            if (NewVector.P < LastPhase)
            {
                Plot.ClearWaveform("Intensity");
            }
            LastPhase = NewVector.P;

            Plot.WaveformAdd("Intensity", NewVector.P, NewVector.I);

        }

        /// <summary>
        /// Overwrites the file with a Gain row, five named coefficient rows, a header row and one
        /// row per sample from every run in CurrentData. Failures are written to the console and
        /// shown in a message box, not rethrown.
        /// </summary>
        public override void Save(string Filename)
        {
            try
            {
                using (var FileStream = new StreamWriter(Filename, append: false))
                {
                    var csv = new CsvHelper.CsvWriter(FileStream);
                    // The detector gain and the five correction parameter sets the run used come
                    // first, one named row each, so Load evaluates the samples as they were taken.
                    csv.WriteField("Gain");
                    csv.WriteField<double>(CurrentGain);
                    csv.NextRecord();
                    WriteParameters(csv, "Phase 2F", Current2FPhaseParameters);
                    WriteParameters(csv, "Phase 4F", Current4FPhaseParameters);
                    WriteParameters(csv, "Amplitude 2F", Current2FAmplitudeParameters);
                    WriteParameters(csv, "Amplitude 4F", Current4FAmplitudeParameters);
                    WriteParameters(csv, "Amplitude DC", CurrentDCAmplitudeParameters);
                    // A header row, then one row per collected sample, as the polarizer waveplate
                    // routine saves them.
                    csv.WriteField("DC");
                    csv.WriteField("Sin2F");
                    csv.WriteField("Cos2F");
                    csv.WriteField("Sin4F");
                    csv.WriteField("Cos4F");
                    csv.NextRecord();
                    foreach (FrequencyComponentVector Sample in CurrentData)
                    {
                        csv.WriteField<double>(Sample.DC);
                        csv.WriteField<double>(Sample.Sin2F);
                        csv.WriteField<double>(Sample.Cos2F);
                        csv.WriteField<double>(Sample.Sin4F);
                        csv.WriteField<double>(Sample.Cos4F);
                        csv.NextRecord();
                    }
                    csv.Dispose();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Calibration could not open file for saving: " + Filename);
                Console.WriteLine(e.ToString());
                System.Windows.MessageBox.Show("Calibration data could not be saved.", "Error saving calibration", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// A null array writes a row holding only its name, which ReadParameters turns into an
        /// empty array.
        /// </summary>
        void WriteParameters(CsvHelper.CsvWriter csv, string Name, double[] Parameters)
        {
            csv.WriteField(Name);
            if (Parameters != null)
            {
                foreach (double Value in Parameters)
                {
                    csv.WriteField<double>(Value);
                }
            }
            csv.NextRecord();
        }

        /// <summary>
        /// The values that follow the name in a parameter row written by WriteParameters.
        /// </summary>
        double[] ReadParameters(CsvHelper.CsvReader csv)
        {
            // The record length includes the name field, so a name followed by three values gives
            // a three-element array.
            double[] Values = new double[csv.Context.Record.Length - 1];
            for (int i = 0; i < Values.Length; i++)
            {
                csv.TryGetField(i + 1, out Values[i]);
            }
            return Values;
        }

        public override void Load(string Filename)
        {
            try
            {
                using (var FileStream = new StreamReader(Filename))
                {
                    // The file mixes named rows and samples with no leading header, so the first
                    // row, Gain, must be read as data.
                    var csvConfig = new CsvHelper.Configuration.Configuration()
                    {
                        HasHeaderRecord = false
                    };
                    var csv = new CsvHelper.CsvReader(FileStream, csvConfig);
                    List<FrequencyComponentVector> LoadedData = new List<FrequencyComponentVector>();
                    // The gain and parameter sets saved with the samples replace these; a file
                    // without them is evaluated with the ones the connection last received.
                    double Gain = SerialCOM.DetectorGain;
                    double[] Phase2F = SerialCOM.AdjustmentParameters2F;
                    double[] Phase4F = SerialCOM.AdjustmentParameters4F;
                    double[] Amplitude2F = SerialCOM.AmplitudeParameters2F;
                    double[] Amplitude4F = SerialCOM.AmplitudeParameters4F;
                    double[] AmplitudeDC = SerialCOM.AmplitudeParametersDC;
                    while (csv.Read())
                    {
                        // The header row, and any row with a field that is not a number, is
                        // passed over.
                        double DC, Sin2F, Cos2F, Sin4F, Cos4F;
                        // A row counts as a sample only when its first five fields all parse as
                        // numbers. Named rows fail at field 0 and reach the switch, where unknown
                        // names, including the DC header, are ignored.
                        if (csv.TryGetField(0, out DC) && csv.TryGetField(1, out Sin2F) && csv.TryGetField(2, out Cos2F)
                            && csv.TryGetField(3, out Sin4F) && csv.TryGetField(4, out Cos4F))
                        {
                            LoadedData.Add(new FrequencyComponentVector { DC = DC, Sin2F = Sin2F, Cos2F = Cos2F, Sin4F = Sin4F, Cos4F = Cos4F });
                        }
                        else
                        {
                            switch (csv.GetField(0))
                            {
                                case "Gain": csv.TryGetField(1, out Gain); break;
                                case "Phase 2F": Phase2F = ReadParameters(csv); break;
                                case "Phase 4F": Phase4F = ReadParameters(csv); break;
                                case "Amplitude 2F": Amplitude2F = ReadParameters(csv); break;
                                case "Amplitude 4F": Amplitude4F = ReadParameters(csv); break;
                                case "Amplitude DC": AmplitudeDC = ReadParameters(csv); break;
                            }
                        }
                    }
                    csv.Dispose();

                    // A file without sample rows changes nothing, even if it holds gain and
                    // coefficient rows.
                    if (LoadedData.Count > 0)
                    {
                        // The loaded samples are processed as one finished run; without a full
                        // parameter set ProcessData throws and the load is reported below. An
                        // earlier run's result is dropped first, so only this file can be applied.
                        AcceptableFound = false;
                        CurrentGain = Gain;
                        Current2FPhaseParameters = Phase2F;
                        Current4FPhaseParameters = Phase4F;
                        Current2FAmplitudeParameters = Amplitude2F;
                        Current4FAmplitudeParameters = Amplitude4F;
                        CurrentDCAmplitudeParameters = AmplitudeDC;
                        CurrentData = LoadedData;
                        // Counting every loaded sample as this run makes ProcessData evaluate the
                        // whole file, which leaves the status at WaitingDuringCollecting.
                        CurrentSamplesCollectedInRun = CurrentData.Count;
                        ProcessData();
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Calibration could not open file for loading: " + Filename);
                Console.WriteLine(e.ToString());
                System.Windows.MessageBox.Show("Calibration data could not be loaded.", "Error loading calibration", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Defaults for the three inputs; SamplesToAverage also starts from DefaultSamplesToAverage
        /// until the input is read.
        /// </summary>
        static double DefaultWavelength = 630.0;

        static double DefaultSamplesToAverage = 16;

        static double DefaultHighSetPoint = 2000;
    }
}
