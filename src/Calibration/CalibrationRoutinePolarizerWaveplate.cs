/*
 * Calibrates a rotating-waveplate polarimeter by recording gain-corrected DC, 2F and 4F
 * sine/cosine components from a serial device connection and fitting four values to them:
 * waveplate retardance, waveplate angle, polarization leakage and DC offset. Collect first runs
 * automatic detector gain, plotting intensity against phase. Once gain completes, it reads back
 * gains and adjustments and requests runs of frequency components, keeping only the samples that
 * arrive while ToggleRecord has set the status to CollectingGood. Apply fits the kept samples with
 * Nelder-Mead, driving the degree of polarization toward 1, and asks the user whether to use the
 * result. If they agree, it requests the device's wavelength calibration table and shows it in a
 * dialog with the new entry appended; that dialog's Apply writes the table back. Device events are
 * attached with a remove-then-add pair so that each handler is subscribed once, and Cancel
 * detaches them.
 */
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using StokesUI.DataConnection;
using StokesUI.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using CsvHelper;
using CsvHelper.Configuration;

using StokesUI.Interface;

namespace StokesUI.Calibration
{
    /// <summary>
    /// Moves through the states Collecting, CollectingRough or CollectingGood,
    /// WaitingDuringCollecting and Collected. The fields below carry the sample counts and fit
    /// results between the device event handlers, the fit and the dialog.
    /// </summary>
    public class CalibrationRoutinePolarizerWaveplate : CalibrationRoutineBase
    {
        private static double DefaultWavelength = 630;
        private static double DefaultSamplesToAverage = 256;
        private static double DefaultHighSetPoint = 2000;
        /// <summary>
        /// Starting guess for the fit, in radians. π/2 corresponds to a quarter-wave retarder.
        /// </summary>
        private static double DefaultStartingRetardance = Math.PI * 0.5;
        /// <summary>
        /// Starting waveplate angle in radians. ConvertToStokesLeaking rotates the 4F components by
        /// twice this value.
        /// </summary>
        private static double DefaultStartingAngle = -0.5;
        private static double DefaultStartingLeak = 0;
        private static double DefaultStartingDCOffset = 0.0;

        /// <summary>
        /// Waveforms are created at plot positions (0,0) and (0,1). DOP and the two angle traces go
        /// to (0,1), and everything else goes to (0,0).
        /// </summary>
        private Interface.CalibrationPlotModel Plot;

        private PolSNAPDataConnection SerialCOM;

        /// <summary>
        /// Filled only by SerialCOM_PropertyChanged after the queries in
        /// SerialCOM_AutoGainCompleteReceived. NaN means no gain has been reported yet.
        /// </summary>
        private double CurrentGain = Double.NaN;
        private double[] Current2FPhaseParameters;
        private double[] Current4FPhaseParameters;
        private double[] Current2FAmplitudeParameters;
        private double[] Current4FAmplitudeParameters;
        private double[] CurrentDCAmplitudeParameters;

        /// <summary>
        /// Set once the user accepts a fit and the wavelength table has been requested. While it is
        /// false, a WavelengthCalibration change on the device does not open the dialog.
        /// </summary>
        private bool InApply = false;
        /// <summary>
        /// Gates the fit in Apply. More than 10 samples set it, and Cancel with any data or a
        /// successful Load also set it.
        /// </summary>
        private bool AcceptableFound = false;
        /// <summary>
        /// Once set, a later Collect skips the auto-gain step and goes straight to frequency
        /// collection. Only Reset clears it.
        /// </summary>
        private bool AutoGainComplete = false;

        /// <summary>
        /// The number of components requested per run, taken from the "Samples" input and clamped
        /// to 4–1024.
        /// </summary>
        private int SamplesToCollectPerBatch = 16;
        /// <summary>
        /// Counts every component received in the current run, whether or not it was recorded. It
        /// is compared with SamplesToCollectPerBatch to decide when the run ends.
        /// </summary>
        private int CurrentSamplesCollectedInRun = 0;

        private List<FrequencyComponentVector> CurrentData = new List<FrequencyComponentVector>();

        private double CurrentWaveplateAngle = 0;
        private double CurrentWaveplateRetardance = 0;
        private double CurrentPolarizationLeakage = 0;
        private double CurrentDCOffset = 0;

        /// <summary>
        /// Counts the recorded (CollectingGood) samples toward a target of
        /// NumberOfSamplesToCollectPerBatch. It resets to 0 whenever an unrecorded sample arrives.
        /// </summary>
        private int NumberOfSamplesCollectedInBatch = 0;
        private int NumberOfSamplesToCollectPerBatch = 16;

        /// <summary>
        /// The last phase plotted on the intensity trace. The trace is cleared when a new phase is
        /// lower than this one, and -1 marks the start of a run.
        /// </summary>
        private double LastPhase = -1;

        private WavelengthCalibrationTable ReturnedCalibrationTable;
        private WavelengthCalibrationDialog WavelengthCalibrationWindow;

        /// <summary>
        /// The input and output keys registered here are looked up by their exact strings elsewhere
        /// ("Wavelength", "Samples", "High setpoint", "Retardance", "Angle", "Leakage", "DC
        /// offset"). Renaming one breaks those lookups.
        /// </summary>
        public CalibrationRoutinePolarizerWaveplate(PolSNAPDataConnection SerialCOM)
        {
            Name = "Waveplate polarizer calibration";
            SaveAlwaysEnabled = true;
            Status = CalibrationStatus.Uncollected;


            this.SerialCOM = SerialCOM;

            OnPropertyChangeKeyValue Wavelength = new OnPropertyChangeKeyValue("Wavelength", DefaultWavelength, "F0");
            OnPropertyChangeKeyValue SampleMeanCount = new OnPropertyChangeKeyValue("Samples", DefaultSamplesToAverage, "F0");
            OnPropertyChangeKeyValue HighSetPoint = new OnPropertyChangeKeyValue("High setpoint", DefaultHighSetPoint, "F0");
            OnPropertyChangeKeyValue StartingRetardance = new OnPropertyChangeKeyValue("Retardance", DefaultStartingRetardance, "F5");
            OnPropertyChangeKeyValue StartingAngle = new OnPropertyChangeKeyValue("Angle", DefaultStartingAngle, "F5");
            OnPropertyChangeKeyValue StartingLeakage = new OnPropertyChangeKeyValue("Leakage", DefaultStartingLeak, "F5");
            OnPropertyChangeKeyValue StartingDCOffset = new OnPropertyChangeKeyValue("DC offset", DefaultStartingDCOffset, "F5");

            InputParameterCollection.Add(Wavelength);
            InputParameterCollection.Add(SampleMeanCount);
            InputParameterCollection.Add(HighSetPoint);
            InputParameterCollection.Add(StartingRetardance);
            InputParameterCollection.Add(StartingAngle);
            InputParameterCollection.Add(StartingLeakage);
            InputParameterCollection.Add(StartingDCOffset);

            OnPropertyChangeKeyValue DC = new OnPropertyChangeKeyValue("DC", 0, "F6");
            OnPropertyChangeKeyValue SIN2F = new OnPropertyChangeKeyValue("Sin2F", 0, "F6");
            OnPropertyChangeKeyValue COS2F = new OnPropertyChangeKeyValue("Cos2F", 0, "F6");
            OnPropertyChangeKeyValue SIN4F = new OnPropertyChangeKeyValue("Sin4F", 0, "F6");
            OnPropertyChangeKeyValue COS4F = new OnPropertyChangeKeyValue("Cos4F", 0, "F6");
            OnPropertyChangeKeyValue Power2F = new OnPropertyChangeKeyValue("Power2F", 0, "F6");
            OnPropertyChangeKeyValue Angle2F = new OnPropertyChangeKeyValue("Angle2F", 0, "F6");
            OnPropertyChangeKeyValue Power4F = new OnPropertyChangeKeyValue("Power4F", 0, "F6");
            OnPropertyChangeKeyValue Angle4F = new OnPropertyChangeKeyValue("Angle4F", 0, "F6");

            OutputParameterCollection.Add(DC);
            OutputParameterCollection.Add(SIN2F);
            OutputParameterCollection.Add(COS2F);
            OutputParameterCollection.Add(SIN4F);
            OutputParameterCollection.Add(COS4F);
            OutputParameterCollection.Add(Power2F);
            OutputParameterCollection.Add(Angle2F);
            OutputParameterCollection.Add(Power4F);
            OutputParameterCollection.Add(Angle4F);

            // Every waveform name passed later to WaveformAdd or ClearWaveform must be created
            // here first.
            Plot = new CalibrationPlotModel(1, 2);
            Plot.CreateWaveform("Intensity", 0, 0);
            Plot.CreateWaveform("DC", 0, 0);
            Plot.CreateWaveform("Sin2F", 0, 0);
            Plot.CreateWaveform("Cos2F", 0, 0);
            Plot.CreateWaveform("Sin4F", 0, 0);
            Plot.CreateWaveform("Cos4F", 0, 0);
            Plot.CreateWaveform("Angle2F", 0, 1);
            Plot.CreateWaveform("Angle4F", 0, 1);
            Plot.CreateWaveform("I", 0, 0);
            Plot.CreateWaveform("Q", 0, 0);
            Plot.CreateWaveform("U", 0, 0);
            Plot.CreateWaveform("V", 0, 0);
            Plot.CreateWaveform("DOP", 0, 1);
            MainPlotModel = Plot;
        }

        /// <summary>
        /// Copies device values into the local fields as the connection reports them. The
        /// wavelength table is the exception: it is handled only while an Apply is waiting for it.
        /// </summary>
        void SerialCOM_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e != null)
            {
                if (e.PropertyName == "DetectorGain")
                {
                    CurrentGain = SerialCOM.DetectorGain;
                }
                else if (e.PropertyName == "AdjustmentParameters2F")
                {
                    Current2FPhaseParameters = SerialCOM.AdjustmentParameters2F;
                }
                else if (e.PropertyName == "AdjustmentParameters4F")
                {
                    Current4FPhaseParameters = SerialCOM.AdjustmentParameters4F;
                }
                else if (e.PropertyName == "AmplitudeParameters2F")
                {
                    Current2FAmplitudeParameters = SerialCOM.AmplitudeParameters2F;
                }
                else if (e.PropertyName == "AmplitudeParameters4F")
                {
                    Current4FAmplitudeParameters = SerialCOM.AmplitudeParameters4F;
                }
                else if (e.PropertyName == "AmplitudeParametersDC")
                {
                    CurrentDCAmplitudeParameters = SerialCOM.AmplitudeParametersDC;
                }
                else if (e.PropertyName == "WavelengthCalibration")
                {
                    // Without this guard, any table read from the device would open the
                    // calibration dialog.
                    if(InApply)
                    {
                        CalibrationTableReady();
                    }
                }
            }
        }

        /// <summary>
        /// The sample-count check runs before the flag check. With 11 or more samples the fit runs
        /// even if the flag was previously false. With fewer samples it runs only if Cancel or Load
        /// already set the flag.
        /// </summary>
        public override void Apply()
        {
            if (CurrentData.Count > 10)
            {
                AcceptableFound = true;
            }
            if (AcceptableFound)
            {
                FitCalibrationData();
            }
            else
            {
                MessageBox.Show("Acceptance criteria not met. Please collect more data.", "Criteria not met.");
            }
        }

        /// <summary>
        /// Detaches itself so that the dialog, which is reused, does not write the table twice on a
        /// later Apply. It then pushes the edited table to the device.
        /// </summary>
        void WavelengthCalibrationWindow_ApplyClicked(object sender, WavelengthCalibrationTable ReturnTable)
        {
            WavelengthCalibrationWindow.ApplyClicked -= WavelengthCalibrationWindow_ApplyClicked;
            SerialCOM.SetWavelengthCalibrationTable(ReturnTable);
            if (InApply)
            {
                InApply = false;
            }
        }

        /// <summary>
        /// Detaches all four device handlers and stops sampling. Partial data is kept as Collected
        /// so that Apply can still fit it; with no data at all, the routine resets to Uncollected.
        /// </summary>
        public override void Cancel()
        {
            SerialCOM.PropertyChanged -= SerialCOM_PropertyChanged;
            SerialCOM.AutoGainCompleteReceived -= SerialCOM_AutoGainCompleteReceived;
            SerialCOM.NewIvPVectorReceived -= SerialCOM_NewIvPVectorReceivedAutoGain;
            SerialCOM.NewFrequencyGainCorrectedComponentReceived -= SerialCOM_NewFrequencyComponentReceived;
            if (SerialCOM.IsSampling)
            {
                SerialCOM.StopSamples();
            }
            if (!(Status == CalibrationStatus.Collected))
            {
                if (CurrentData.Count > 0)
                {
                    Status = CalibrationStatus.Collected;
                    AcceptableFound = true;
                }
                else
                {
                    Reset();
                }
            }
        }

        /// <summary>
        /// Clears the samples, counters and plot and forces the auto-gain step to run again. The
        /// last fit results and InApply are left as they are.
        /// </summary>
        public override void Reset()
        {
            NumberOfSamplesCollectedInBatch = 0;
            CurrentSamplesCollectedInRun = 0;
            LastPhase = -1;
            AutoGainComplete = false;
            AcceptableFound = false;
            CurrentData.Clear();
            Plot.Clear();
            Status = CalibrationStatus.Uncollected;
        }

        /// <summary>
        /// Removing before adding keeps exactly one PropertyChanged subscription however many times
        /// Collect is called.
        /// </summary>
        public override void Collect()
        {
            SerialCOM.PropertyChanged -= SerialCOM_PropertyChanged;
            SerialCOM.PropertyChanged += SerialCOM_PropertyChanged;
            Status = CalibrationStatus.Collecting;
            SendInitialSetup();
        }

        /// <summary>
        /// Switches recording on and off during collection. Other statuses, such as
        /// WaitingDuringCollecting after a run ends, are left unchanged, so toggling then does
        /// nothing.
        /// </summary>
        public override void ToggleRecord()
        {
            if (Status == CalibrationStatus.CollectingRough)
            {
                Status = CalibrationStatus.CollectingGood;
            }
            else if (Status == CalibrationStatus.CollectingGood)
            {
                Status = CalibrationStatus.CollectingRough;
            }
        }

        /// <summary>
        /// Called when a run ends without a pending top-up request. Only the status changes; the
        /// samples stay in CurrentData for Apply.
        /// </summary>
        private void ProcessData()
        {
            Status = CalibrationStatus.WaitingDuringCollecting;
        }

        /// <summary>
        /// Vectors indexed by sample, so each element holds one sample's value.
        /// </summary>
        public class SinCosData
        {
            public Vector<double> Sin;
            public Vector<double> Cos;
        }
        public class IQUVData
        {
            public Vector<double> I;
            public Vector<double> Q;
            public Vector<double> U;
            public Vector<double> V;
        }


        /// <summary>
        /// Rotates a (cosine, sine) pair by Rotation radians as a 2-D rotation. For example, (1, 0)
        /// rotated by π/2 gives (0, 1).
        /// </summary>
        private Tuple<double, double> Rotate(Tuple<double, double> CosineSine, double Rotation)
        {
            double CosRot = Math.Cos(Rotation);
            double SinRot = Math.Sin(Rotation);
            return new Tuple<double, double>(CosineSine.Item1 * CosRot - CosineSine.Item2 * SinRot, CosineSine.Item2*CosRot+CosineSine.Item1*SinRot);
        }

        /// <summary>
        /// This function can be used to rotate the 2F and 4F frequency components ie. to simulate rotation of a wave plate.
        /// </summary>
        /// <param name="Sin"></param>
        /// <param name="Cos"></param>
        /// <param name="Angle"></param>
        /// <returns></returns>
        private SinCosData RotateSinCos(Vector<double> Sin, Vector<double> Cos, double Angle)
        {
            double SinRot = Math.Sin(Angle);
            double CosRot = Math.Cos(Angle);

            //Thats all that you need to do to rotate.
            SinCosData ReturnData = new SinCosData();
            ReturnData.Sin = SinRot * Cos + CosRot * Sin;
            ReturnData.Cos = CosRot * Cos - SinRot * Sin;
            return ReturnData;
        }

        /// <summary>
        /// Parameters must be ordered [retardance, angle, leakage, DC offset], the same order as
        /// the fit's starting guess and result. All the vectors must have one entry per sample and
        /// the same length.
        /// </summary>
        private IQUVData ConvertToStokesLeaking(Vector<double> Parameters, Vector<double> DC, Vector<double> Sin2F, Vector<double> Cos2F, Vector<double> Sin4F, Vector<double> Cos4F)
        {
            //Unpack the parameters into local scope.
            double WaveplateRetardance = Parameters[0];
            // The angle rotates only the 4F pair, and by twice its value, because the 4F
            // components turn twice as fast as the 2F ones.
            double WaveplateAngle = Parameters[1];
            double PolarizationLeakage = Parameters[2];
            double DCOffset = Parameters[3];

            //Conversion from sin2F, cos2f to amplitude and phase
            Vector<double> Amp2F = (Sin2F.PointwisePower(2) + Cos2F.PointwisePower(2)).PointwiseSqrt();
            //This part of the code can be used to rotate your measured s1 and s2
            SinCosData R24F = RotateSinCos(Sin4F, Cos4F, 2 * WaveplateAngle);
            Vector<double> RSin4F = R24F.Sin;
            Vector<double> RCos4F = R24F.Cos;
            //The parameters below are in the order of Eq. 14 in RPXP paper.
            double Scal = Math.Cos(WaveplateRetardance);
            double S1cal = Math.Sin(WaveplateRetardance);
            double S2cal = 0.5 * (1 - Scal);
            double S3cal = S1cal;
            double S4cal = -0.5 * (1 + Scal);
            // S2cal is zero when the retardance is a multiple of 2π, and S3cal is zero at any
            // multiple of π. At those values the divisions give infinite or NaN Stokes values.
            Vector<double> S1meas = RCos4F / S2cal;
            Vector<double> S2meas = RSin4F / S2cal;
            Vector<double> S0meas = Amp2F / S3cal;

            //Removing polarization leakage
            Vector<double> Idcmea = (1 - PolarizationLeakage)*(DC + DCOffset) + S1meas * S4cal;
            IQUVData ReturnStructure = new IQUVData();

            //We can't use the sign of the Eqn 16, so we use output sin2F to decide the sign of V.
            for (int i=0;i<S0meas.Count;i++)
            {
                if (Sin2F[i]<0)
                {
                    S0meas[i] = -1.0*S0meas[i];
                }
            }

            ReturnStructure.I = Idcmea;
            ReturnStructure.Q = S1meas;
            ReturnStructure.U = S2meas;
            ReturnStructure.V = S0meas;
            return ReturnStructure;
        }

        private Vector<double> CalculateDOP(IQUVData Data)
        {
            return (Data.Q.PointwisePower(2) + Data.U.PointwisePower(2) + Data.V.PointwisePower(2)).PointwiseSqrt().PointwiseDivide(Data.I);
        }

        /// <summary>
        /// The cost the optimizer minimizes: the Euclidean norm of (1 − DOP) over all samples. For
        /// example, two samples with DOP 0.9 and 1.0 give sqrt(0.01 + 0) = 0.1.
        /// </summary>
        private double ErrorFunctionLeaking(Vector<double> Parameters, Vector<double> DC, Vector<double> Sin2F, Vector<double> Cos2F, Vector<double> Sin4F, Vector<double> Cos4F)
        {
            //The actual function.
            IQUVData ConvertedData = ConvertToStokesLeaking(Parameters, DC, Sin2F, Cos2F, Sin4F, Cos4F);

            Vector<double> DOP = CalculateDOP(ConvertedData);

            Vector<double> Error = 1.0 - DOP;
            return Error.L2Norm();
        }

        /// <summary>
        /// This function actually performs the calibration of the waveplate parameters.
        /// Includes phase offset of the waveplate, retardance, polarization leakage.
        /// </summary>
        private void FitCalibrationData()
        {

            // Runs the fit, plots the fitted Stokes values, judges the result against fixed limits
            // and, if the user confirms, requests the device's wavelength table so that
            // CalibrationTableReady can add the result.
            OptimizerNelderMead NM = new OptimizerNelderMead();

            //Set the starting values to User input rather than hard coded. 
            double StartingRetardance = InputParameterCollection["Retardance"];
            double StartingAngle = InputParameterCollection["Angle"];
            double StartingPolLeakage = InputParameterCollection["Leakage"];
            double StartingDCOffset = InputParameterCollection["DC offset"];

            Vector<double> StartingGuess = Vector<double>.Build.DenseOfArray(new double[]{StartingRetardance, StartingAngle, StartingPolLeakage,StartingDCOffset});

            // Copies the recorded samples into column vectors so that the cost function can work
            // on all samples at once.
            Vector<double> DC = Vector<double>.Build.Dense(CurrentData.Count);
            Vector<double> Sin2F = Vector<double>.Build.Dense(CurrentData.Count);
            Vector<double> Cos2F = Vector<double>.Build.Dense(CurrentData.Count);
            Vector<double> Sin4F = Vector<double>.Build.Dense(CurrentData.Count);
            Vector<double> Cos4F = Vector<double>.Build.Dense(CurrentData.Count);

            for (int i=0;i<CurrentData.Count;i++)
            {
                DC[i] = CurrentData[i].DC;
                Sin2F[i] = CurrentData[i].Sin2F;
                Cos2F[i] = CurrentData[i].Cos2F;
                Sin4F[i] = CurrentData[i].Sin4F;
                Cos4F[i] = CurrentData[i].Cos4F;
            }
            
            // The lambda captures the sample vectors, so each optimizer evaluation sees the same
            // data and only the parameters vary.
            Func<Vector<double>, double> ErrorFunctionLambda = (Vector<double> Parameters) => ErrorFunctionLeaking(Parameters, DC, Sin2F, Cos2F, Sin4F, Cos4F);

            //Implements the Nelder-Mead algorithm to minimize the Error
            OptimizerNelderMead.MinimizerResults NMResult = NM.fmin(ErrorFunctionLambda, StartingGuess);

            //Get the fit results
            CurrentWaveplateRetardance = NMResult.Result[0];
            CurrentWaveplateAngle = NMResult.Result[1];
            CurrentPolarizationLeakage = NMResult.Result[2];
            CurrentDCOffset = NMResult.Result[3];

            //Evaluated the fit results to produce I,Q,U,V,DOP plots.
            IQUVData FittedData = ConvertToStokesLeaking(NMResult.Result, DC, Sin2F, Cos2F, Sin4F, Cos4F);
            Vector<double> DOP = CalculateDOP(FittedData);

            //Display I,Q,U,V,DOP plots
            Plot.Clear();
            // LinearSpaced includes both ends, so the x values run evenly from 0 to Count. For
            // example, Count=3 gives 0, 1.5 and 3.
            double[] SampleIndex = Generate.LinearSpaced(DOP.Count, 0, DOP.Count);
            Plot.WaveformAdd("I", SampleIndex, FittedData.I.ToArray());
            Plot.WaveformAdd("Q", SampleIndex, FittedData.Q.ToArray());
            Plot.WaveformAdd("U", SampleIndex, FittedData.U.ToArray());
            Plot.WaveformAdd("V", SampleIndex, FittedData.V.ToArray());
            Plot.WaveformAdd("DOP", SampleIndex, DOP.ToArray());

            //Determine if the fit is acceptable by defining some criteria
            bool FitAcceptable = (NMResult.FMin / DOP.Count) < 0.01;
            bool RetardanceAcceptable = (CurrentWaveplateRetardance > 0.5) && (CurrentWaveplateRetardance < 2.5);
            bool PolarizationLeakageAcceptable = Math.Abs(CurrentPolarizationLeakage) <  0.1;
            bool DCOffsetAcceptable = Math.Abs(CurrentDCOffset) < 0.1;
            bool TotalAcceptable = FitAcceptable && RetardanceAcceptable && PolarizationLeakageAcceptable && DCOffsetAcceptable;
            string TotalMessage = "";
            // Failing the limits does not block the result. The message only lists the failures
            // and still lets the user choose to apply.
            if (TotalAcceptable)
            {
                TotalMessage = "These results look reasonable. Apply?";
            }
            else
            {
                List<string> OutputMessage = new List<string>();
                if (!FitAcceptable)
                {
                    OutputMessage.Add("The degree of polarization is not near unity.");
                }
                if (!RetardanceAcceptable)
                {
                    if (CurrentWaveplateRetardance < 0.5)
                    {
                        OutputMessage.Add("The retardance appears too low. Try modifying the starting angle of the waveplate.");
                    }
                    else
                    {
                        OutputMessage.Add("The retardance appears too high. Try modifying the starting angle of the waveplate.");
                    }
                }
                if (!PolarizationLeakageAcceptable)
                {
                    OutputMessage.Add("The polarization leakage is rather high. Try lowering the high set point limit.");
                }
                if (!DCOffsetAcceptable)
                {
                    OutputMessage.Add("The DC is rather high. Try lowering the high set point limit, or reduce stray light.");
                }
                TotalMessage = "These results have a few issues.\n";
                for(int i=0;i<OutputMessage.Count;i++)
                {
                    TotalMessage += OutputMessage[i] + "\n";
                }
                TotalMessage += "Still apply?";
            }
            MessageBoxResult Result = MessageBox.Show(TotalMessage, "Apply calibration?", MessageBoxButton.YesNo, MessageBoxImage.Question);


            // Re-subscribes because Cancel may have detached the handler. InApply must be set
            // before the request so that the table's PropertyChanged notification reaches
            // CalibrationTableReady.
            if (Result == MessageBoxResult.Yes)
            {
                SerialCOM.PropertyChanged -= SerialCOM_PropertyChanged;
                SerialCOM.PropertyChanged += SerialCOM_PropertyChanged;
                InApply = true;
                SerialCOM.GetWavelengthCalibration();
            }
        }

        /// <summary>
        /// Runs from the PropertyChanged handler when the requested table arrives. It reuses one
        /// dialog instance across applies and appends the latest fit, tagged with the input
        /// wavelength, to that dialog's list.
        /// </summary>
        private void CalibrationTableReady()
        {
            // The table this apply asked for has arrived; later table reads are not this apply's.
            InApply = false;
            ReturnedCalibrationTable = SerialCOM.WavelengthCalibration;
            if (WavelengthCalibrationWindow == null)
            {
                WavelengthCalibrationWindow = new WavelengthCalibrationDialog(ReturnedCalibrationTable);
            }
            else
            {
                WavelengthCalibrationWindow.SetCalibrationTable(ReturnedCalibrationTable);
            }
            WavelengthCalibration NewCal = new WavelengthCalibration();
            NewCal.Wavelength = InputParameterCollection["Wavelength"];
            NewCal.Retardance = CurrentWaveplateRetardance;
            NewCal.Angle = CurrentWaveplateAngle;
            NewCal.PolarizationLeakage = CurrentPolarizationLeakage;
            NewCal.DCOffset = CurrentDCOffset;
            WavelengthCalibrationWindow.CalibrationList.Add(NewCal);
            // Remove then add, because the handler detaches itself only once Apply is clicked. A
            // second Show without a click would otherwise subscribe it twice.
            WavelengthCalibrationWindow.ApplyClicked -= WavelengthCalibrationWindow_ApplyClicked;
            WavelengthCalibrationWindow.ApplyClicked += WavelengthCalibrationWindow_ApplyClicked;
            WavelengthCalibrationWindow.Show();
        }

        /// <summary>
        /// Starts a collection run. The first time, it starts auto-gain and waits for that to
        /// finish; after that, it requests frequency components directly.
        /// </summary>
        private void SendInitialSetup()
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
                // The setpoint is clamped to 100–3500 and the clamped value is written back to the
                // input. For example, 5000 becomes 3500.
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

                SerialCOM.RunDetectorGainAuto(HighSetPoint);
            }
            else
            {
                CollectFrequencyComponents();
            }
        }

        /// <summary>
        /// Swaps the auto-gain handlers for the frequency-component handler, then asks for one run
        /// of components, starting in CollectingRough so that nothing is recorded until
        /// ToggleRecord.
        /// </summary>
        private void CollectFrequencyComponents()
        {
            Plot.ClearWaveform("Intensity");

            SerialCOM.AutoGainCompleteReceived -= SerialCOM_AutoGainCompleteReceived;
            SerialCOM.NewIvPVectorReceived -= SerialCOM_NewIvPVectorReceivedAutoGain;
            SerialCOM.NewFrequencyGainCorrectedComponentReceived -= SerialCOM_NewFrequencyComponentReceived;
            SerialCOM.NewFrequencyGainCorrectedComponentReceived += SerialCOM_NewFrequencyComponentReceived;
            // For example, a "Samples" value of 2 becomes 4, and 5000 becomes 1024.
            SamplesToCollectPerBatch = (int)InputParameterCollection["Samples"];
            if (SamplesToCollectPerBatch<4)
            {
                SamplesToCollectPerBatch = 4;
            }
            if(SamplesToCollectPerBatch>1024)
            {
                SamplesToCollectPerBatch = 1024;
            }
            Status = CalibrationStatus.CollectingRough;
            SerialCOM.GetFrequencyGainCorrectedComponent(SamplesToCollectPerBatch);
        }

        /// <summary>
        /// Marks auto-gain done, queries the detector gains and the phase and amplitude
        /// adjustments, which come back through SerialCOM_PropertyChanged into the Current* fields,
        /// and then starts frequency collection. Each request is followed by a 10 ms pause.
        /// </summary>
        void SerialCOM_AutoGainCompleteReceived()
        {
            AutoGainComplete = true;
            SerialCOM.GetDetectorGains();
            System.Threading.Thread.Sleep(10);
            SerialCOM.GetAdjustment2F();
            System.Threading.Thread.Sleep(10);
            SerialCOM.GetAdjustment4F();
            System.Threading.Thread.Sleep(10);
            SerialCOM.GetGainAdjustment2F();
            System.Threading.Thread.Sleep(10);
            SerialCOM.GetGainAdjustment4F();
            System.Threading.Thread.Sleep(10);
            SerialCOM.GetGainAdjustmentDC();
            System.Threading.Thread.Sleep(10);
            CollectFrequencyComponents();
        }

        /// <summary>
        /// Handles one component per event by taking it from the device queue. The component always
        /// updates the live output values, but it is plotted and stored only while recording.
        /// </summary>
        void SerialCOM_NewFrequencyComponentReceived()
        {

            FrequencyComponentVector FreqComp = SerialCOM.FreqCompCorrQueue.Dequeue();
            OutputParameterCollection["DC"] = FreqComp.DC;
            OutputParameterCollection["Sin2F"] = FreqComp.Sin2F;
            OutputParameterCollection["Cos2F"] = FreqComp.Cos2F;
            OutputParameterCollection["Sin4F"] = FreqComp.Sin4F;
            OutputParameterCollection["Cos4F"] = FreqComp.Cos4F;
            OutputParameterCollection["Power2F"] = FreqComp.Power2F;
            OutputParameterCollection["Angle2F"] = FreqComp.Angle2F;
            OutputParameterCollection["Power4F"] = FreqComp.Power4F;
            OutputParameterCollection["Angle4F"] = FreqComp.Angle4F;
            if (Status == CalibrationStatus.CollectingGood)
            {
                // The x value is the sample count before the add, so recorded points are numbered
                // 0, 1, 2… across all batches.
                Plot.WaveformAdd("DC", CurrentData.Count, FreqComp.DC);
                Plot.WaveformAdd("Sin2F", CurrentData.Count, FreqComp.Sin2F);
                Plot.WaveformAdd("Cos2F", CurrentData.Count, FreqComp.Cos2F);
                Plot.WaveformAdd("Sin4F", CurrentData.Count, FreqComp.Sin4F);
                Plot.WaveformAdd("Cos4F", CurrentData.Count, FreqComp.Cos4F);
                Plot.WaveformAdd("Angle2F", CurrentData.Count, FreqComp.Angle2F);
                Plot.WaveformAdd("Angle4F", CurrentData.Count, FreqComp.Angle4F);

                // Only the five components used by the fit and by Save are copied. The angle and
                // power fields keep their defaults in the stored copy.
                FrequencyComponentVector NewData = new FrequencyComponentVector
                {
                    DC = FreqComp.DC,
                    Sin2F = FreqComp.Sin2F,
                    Cos2F = FreqComp.Cos2F,
                    Sin4F = FreqComp.Sin4F,
                    Cos4F = FreqComp.Cos4F
                };
                CurrentData.Add(NewData);
                NumberOfSamplesCollectedInBatch++;
                // A full batch switches recording off by returning to CollectingRough. Another
                // batch needs another ToggleRecord.
                if (NumberOfSamplesCollectedInBatch >= NumberOfSamplesToCollectPerBatch)
                {
                    Status = CalibrationStatus.CollectingRough;
                }
                else
                {
                    CollectButtonText = "Recorded: " + NumberOfSamplesCollectedInBatch.ToString() + "/" + NumberOfSamplesToCollectPerBatch.ToString();
                }
            }
            else
            {
                // An unrecorded sample restarts the batch count, so a batch only counts
                // consecutive recorded samples.
                NumberOfSamplesCollectedInBatch = 0;
            }
            CurrentSamplesCollectedInRun++;
            // When the run's request is used up but a recorded batch is still short, more samples
            // are requested instead of ending.
            if (CurrentSamplesCollectedInRun >= SamplesToCollectPerBatch)
            {
                int AdditionalSamples = NumberOfSamplesToCollectPerBatch - NumberOfSamplesCollectedInBatch;
                if (Status == CalibrationStatus.CollectingGood && AdditionalSamples > 0)
                {
                    // The run count restarts so that the run ends after the samples asked for.
                    CurrentSamplesCollectedInRun = SamplesToCollectPerBatch - AdditionalSamples;
                    SerialCOM.GetFrequencyGainCorrectedComponent(AdditionalSamples);
                }
                else
                {
                    ProcessData();
                }
            }
        }

        /// <summary>
        /// Plots raw intensity against phase while auto-gain is running. A drop in phase starts a
        /// fresh trace.
        /// </summary>
        void SerialCOM_NewIvPVectorReceivedAutoGain()
        {
            IvPVector Data = SerialCOM.IvPQueue.Dequeue();
            if (Data.P < LastPhase)
            {
                Plot.ClearWaveform("Intensity");
            }
            LastPhase = Data.P;
            Plot.WaveformAdd("Intensity", Data.P, Data.I);
        }

        /// <summary>
        /// Works like the auto-gain plotter, but divides intensity by 4096. For example, a reading
        /// of 2048 plots as 0.5.
        /// </summary>
        void SerialCOM_NewIvPVectorReceived()
        {
            IvPVector Data = SerialCOM.IvPQueue.Dequeue();
            if (Data.P < LastPhase)
            {
                Plot.ClearWaveform("Intensity");
            }
            LastPhase = Data.P;
            Plot.WaveformAdd("Intensity", Data.P, Data.I / 4096.0);
        }

        /// <summary>
        /// The file has a header row followed by one row per recorded sample, with columns in DC,
        /// Sin2F, Cos2F, Sin4F, Cos4F order. Nothing is written when no data has been recorded.
        /// Errors are shown to the user.
        /// </summary>
        public override void Save(string Filename)
        {
            if (CurrentData != null && CurrentData.Count > 0)
            {
                try
                {
                    // The second argument, false, overwrites an existing file instead of appending
                    // to it.
                    using (StreamWriter Writer = new StreamWriter(Filename, false))
                    {
                        CsvWriter Csv = new CsvWriter(Writer);
                        Csv.WriteField("DC");
                        Csv.WriteField("Sin2F");
                        Csv.WriteField("Cos2F");
                        Csv.WriteField("Sin4F");
                        Csv.WriteField("Cos4F");
                        Csv.NextRecord();
                        for (int i = 0; i < CurrentData.Count; i++)
                        {
                            Csv.WriteField<double>(CurrentData[i].DC);
                            Csv.WriteField<double>(CurrentData[i].Sin2F);
                            Csv.WriteField<double>(CurrentData[i].Cos2F);
                            Csv.WriteField<double>(CurrentData[i].Sin4F);
                            Csv.WriteField<double>(CurrentData[i].Cos4F);
                            Csv.NextRecord();
                        }
                        Csv.Dispose();
                    }
                }
                catch (Exception Ex)
                {
                    Console.WriteLine("Calibration could not open file for saving: " + Filename);
                    Console.WriteLine(Ex.ToString());
                    MessageBox.Show("Calibration data could not be saved.", "Error saving calibration", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Reads rows of five numbers in the Save column order. The header row written by Save
        /// fails to parse as numbers and is skipped. A row is dropped as soon as any of its first
        /// five fields does not parse.
        /// </summary>
        public override void Load(string Filename)
        {
            try
            {
                using (StreamReader Reader = new StreamReader(Filename))
                {
                    Configuration Config = new Configuration();
                    Config.HasHeaderRecord = false;
                    CsvReader Csv = new CsvReader(Reader, Config);
                    List<FrequencyComponentVector> LoadedData = new List<FrequencyComponentVector>();
                    while (Csv.Read())
                    {
                        FrequencyComponentVector NewData = new FrequencyComponentVector();
                        double Value = 0;
                        bool Valid = true;
                        // The && stops parsing at the first bad field, so a row is added only if
                        // all five values parsed.
                        Valid = Valid && Csv.TryGetField<double>(0, out Value);
                        if (Valid)
                        {
                            NewData.DC = Value;
                        }
                        Valid = Valid && Csv.TryGetField<double>(1, out Value);
                        if (Valid)
                        {
                            NewData.Sin2F = Value;
                        }
                        Valid = Valid && Csv.TryGetField<double>(2, out Value);
                        if (Valid)
                        {
                            NewData.Cos2F = Value;
                        }
                        Valid = Valid && Csv.TryGetField<double>(3, out Value);
                        if (Valid)
                        {
                            NewData.Sin4F = Value;
                        }
                        Valid = Valid && Csv.TryGetField<double>(4, out Value);
                        if (Valid)
                        {
                            NewData.Cos4F = Value;
                        }
                        if (Valid)
                        {
                            LoadedData.Add(NewData);
                        }
                        // The current data is replaced only after more than 10 valid rows have
                        // been read, so a file with 10 or fewer leaves the existing data
                        // untouched. After that, every further row lands in the same list and
                        // triggers another replot.
                        if (LoadedData.Count > 10)
                        {
                            CurrentData = LoadedData;
                            Status = CalibrationStatus.Collected;
                            AcceptableFound = true;
                            ClearCurrentDataAndReplotPreviousData();
                        }
                    }
                    Csv.Dispose();
                }
            }
            catch (Exception Ex)
            {
                Console.WriteLine("Calibration could not open file for loading: " + Filename);
                Console.WriteLine(Ex.ToString());
                MessageBox.Show("Calibration data could not be loaded.", "Error loading calibration", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Clears every waveform, including any fitted Stokes plots, and redraws the stored
        /// components using sample indices as x.
        /// </summary>
        private void ClearCurrentDataAndReplotPreviousData()
        {
            Plot.Clear();
            for (int i = 0; i < CurrentData.Count; i++)
            {
                FrequencyComponentVector TmpFC = CurrentData[i];
                Plot.WaveformAdd("DC", i, TmpFC.DC);
                Plot.WaveformAdd("Sin2F", i, TmpFC.Sin2F);
                Plot.WaveformAdd("Cos2F", i, TmpFC.Cos2F);
                Plot.WaveformAdd("Sin4F", i, TmpFC.Sin4F);
                Plot.WaveformAdd("Cos4F", i, TmpFC.Cos4F);
                Plot.WaveformAdd("Angle2F", i, TmpFC.Angle2F);
                Plot.WaveformAdd("Angle4F", i, TmpFC.Angle4F);
            }
        }
    }
}
