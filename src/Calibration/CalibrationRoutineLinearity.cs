/*
 * Sweeps the detector gain and records averaged 2F and 4F frequency components at each step.
 * Collect starts at gain 0 and raises it by InitialGainStep on each PropertyChanged report, until
 * the high intensity exceeds the low limit. It then drops back one step and begins averaging. Each
 * step gathers SamplesToAverage vectors from NewFrequencyComponentReceived, reduces them in
 * NextGainStep to means, spreads, power and angle, and keeps the result only when the averaged
 * intensity lies between the two limits. The gain then rises by GainStep until it passes GainLimit
 * or the intensity reaches the high limit. At that point the kept results are replotted and the
 * routine waits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics;
using StokesUI.Interface;
using StokesUI.DataConnection;
using System.ComponentModel;
using CsvHelper;

namespace StokesUI.Calibration
{
  public class CalibrationRoutineLinearity : CalibrationRoutineBase
  {
    static double DefaultWavelength = 630;
    static double DefaultSamplesToAverage = 16;
    static double DefaultLowSetPoint = 0.01;
    static double DefaultHighSetPoint = 0.95;
    /// <summary>
    /// Gain last sent to the device; Collect sets it to 0 before the initial search.
    /// </summary>
    double CurrentGain = double.NaN;
    /// <summary>
    /// Routes intensity reports to the gain search while true, and into IntensityHighData for
    /// averaging once false.
    /// </summary>
    bool InitialGainSetupUnderway = false;
    /// <summary>
    /// Intensity reports received since the last gain step; NextGainStep averages and clears it.
    /// </summary>
    List<double> IntensityHighData = new List<double>();
    CalibrationPlotModel Plot;
    PolSNAPDataConnection SerialCOM;
    double[] Current2FParameters;
    double[] Current4FParameters;
    /// <summary>
    /// One entry per gain step whose averaged intensity fell between LowLimit and HighLimit.
    /// </summary>
    List<GainPhaseDataSet> AllCollectedData = new List<GainPhaseDataSet>();
    bool AutoGainComplete = false;

    double InitialGainStep = 5;
    double GainLimit = 98;
    double GainStep = 1;
    double HighLimit, LowLimit;
    double InitialIntensityHigh;
    int SamplesToAverage = 16;

    int CurrentSamplesCollectedInRun = 0;
    List<FrequencyComponentVector> CurrentData = new List<FrequencyComponentVector>();
    /// <summary>
    /// Last phase seen by the IvP handlers; -1 means no point yet, so the first point never clears
    /// the trace.
    /// </summary>
    double LastPhase = -1;

    public CalibrationRoutineLinearity(PolSNAPDataConnection SerialCOM) : base()
    {
      Name = "Component calibration";
      Status = CalibrationStatus.Uncollected;
      this.SerialCOM = SerialCOM;

      OnPropertyChangeKeyValue InputParameter1 = new OnPropertyChangeKeyValue("Wavelength", DefaultWavelength, "F0");
      OnPropertyChangeKeyValue InputParameter2 = new OnPropertyChangeKeyValue("Average over", DefaultSamplesToAverage, "F0");
      OnPropertyChangeKeyValue InputParameter3 = new OnPropertyChangeKeyValue("High limit", DefaultHighSetPoint, "F4");
      OnPropertyChangeKeyValue InputParameter4 = new OnPropertyChangeKeyValue("Low limit", DefaultLowSetPoint, "F4");

      this.InputParameterCollection.Add(InputParameter1);
      this.InputParameterCollection.Add(InputParameter2);
      this.InputParameterCollection.Add(InputParameter3);
      this.InputParameterCollection.Add(InputParameter4);

      OnPropertyChangeKeyValue OutputParameter1 = new OnPropertyChangeKeyValue("Angle", 0, "F6");
      OnPropertyChangeKeyValue OutputParameter2 = new OnPropertyChangeKeyValue("Retardance", 0, "F6");

      this.OutputParameterCollection.Add(OutputParameter1);
      this.OutputParameterCollection.Add(OutputParameter2);

      // One row with two panels: DC and powers against gain on the left, angles on the right. The
      // Previous series hold the kept results after a sweep stops.
      Plot = new CalibrationPlotModel(1, 2, true, true);

      Plot.CreateWaveform("DC", 0, 0, true);
      Plot.CreateWaveform("Power2F", 0, 0, true);
      Plot.CreateWaveform("Power4F", 0, 0, true);
      Plot.CreateWaveform("Angle2F", 0, 1, true);
      Plot.CreateWaveform("Angle4F", 0, 1, true);

      Plot.CreateWaveform("DCPrevious", 0, 0, true);
      Plot.CreateWaveform("Power2FPrevious", 0, 0, true);
      Plot.CreateWaveform("Power4FPrevious", 0, 0, true);
      Plot.CreateWaveform("Angle2FPrevious", 0, 1, true);
      Plot.CreateWaveform("Angle4FPrevious", 0, 1, true);

      Plot.CreateWaveform("Angle2FFit", 0, 1);
      Plot.CreateWaveform("Angle4FFit", 0, 1);

      MainPlotModel = Plot;
    }

    /// <summary>
    /// Runs on every property notification, not only intensity ones, so each notification reads
    /// IntensityHigh and adds one entry or one search step. It then caches the gain or adjustment
    /// values when those properties are the ones named.
    /// </summary>
    void SerialCOM_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (e != null)
      {
        if (InitialGainSetupUnderway)
        {
          InitialSetupIntensityReceived(SerialCOM.IntensityHigh);
        }
        else
        {
          IntensityHighData.Add(SerialCOM.IntensityHigh);
        }

        if (e.PropertyName == "DetectorGain")
        {
          CurrentGain = SerialCOM.DetectorGain;
        }
        else if (e.PropertyName == "AdjustmentParameters2F")
        {
          Current2FParameters = SerialCOM.AdjustmentParameters2F;
        }
        else if (e.PropertyName == "AdjustmentParameters4F")
        {
          Current4FParameters = SerialCOM.AdjustmentParameters4F;
        }
      }
    }

    public override void Apply()
    {
    }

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
      if (Status != CalibrationStatus.Collected)
      {
        Status = CalibrationStatus.Uncollected;
      }
    }

    public override void Reset()
    {
      CurrentSamplesCollectedInRun = 0;
      LastPhase = -1;
      AutoGainComplete = false;

      CurrentData.Clear();
      Plot.Clear();

      AllCollectedData.Clear();

      Status = CalibrationStatus.Uncollected;
    }

    public override void Collect()
    {
      Status = CalibrationStatus.Collecting;

      LowLimit = InputParameterCollection["Low limit"];
      HighLimit = InputParameterCollection["High limit"];
      // The cast truncates, so 16.7 becomes 16.
      SamplesToAverage = (int)InputParameterCollection["Average over"];

      CurrentSamplesCollectedInRun = 0;
      IntensityHighData.Clear();
      CurrentData.Clear();
      // The initial search always starts from gain 0.
      CurrentGain = 0;

      SerialCOM.PropertyChanged -= new PropertyChangedEventHandler(SerialCOM_PropertyChanged);
      SerialCOM.PropertyChanged += new PropertyChangedEventHandler(SerialCOM_PropertyChanged);

      SerialCOM.MotorSpeed = 255;

      SendInitialSetup();
    }

    /// <summary>
    /// Standard 2D rotation of a (cosine, sine) pair by Rotation radians; for example (1, 0)
    /// rotated by π/2 gives (0, 1).
    /// </summary>
    Tuple<double, double> Rotate(Tuple<double, double> CosineSine, double Rotation)
    {
      double cos = Math.Cos(Rotation);
      double sin = Math.Sin(Rotation);
      return new Tuple<double, double>((CosineSine.Item1 * cos) - (CosineSine.Item2 * sin), (CosineSine.Item2 * cos) + (CosineSine.Item1 * sin));
    }

    /// <summary>
    /// Detaches the frequency-component handler so the single component requested here does not
    /// count toward an average. The search then advances on PropertyChanged reports rather than on
    /// frequency components.
    /// </summary>
    void SendInitialSetup()
    {
      CurrentSamplesCollectedInRun = 0;
      LastPhase = -1;

      SerialCOM.MotorSpeed = 255;
      SerialCOM.NewFrequencyComponentReceived -= SerialCOM_NewFrequencyComponentReceived;
      InitialGainSetupUnderway = true;
      SerialCOM.SetHiLowReport(true);
      Thread.Sleep(10);
      SerialCOM.SetGetDetectorGain((float)CurrentGain);
      Thread.Sleep(10);
      SerialCOM.GetFrequencyComponent(1);
    }

    /// <summary>
    /// With LowLimit 0.01: gain 0 and intensity 0.005 go to gain 5 and request another sample; at
    /// gain 5, intensity 0.02 exceeds the limit, so the gain returns to 0 and averaging starts.
    /// ReportedGain is the gain before this change.
    /// </summary>
    void InitialSetupIntensityReceived(double InputIntensityHigh)
    {
      InitialIntensityHigh = InputIntensityHigh;
      double ReportedGain = CurrentGain;
      if (InitialIntensityHigh > LowLimit)
      {
        CurrentGain -= InitialGainStep;
        // Keeps the backed-off gain within 0 to GainLimit.
        if (CurrentGain > GainLimit)
        {
          CurrentGain = GainLimit;
        }
        if (CurrentGain < 0)
        {
          CurrentGain = 0;
        }

        SerialCOM.SetGetDetectorGain((float)CurrentGain);
        Thread.Sleep(10);
        StatusText = "Initial setup complete.\nGain: " + ReportedGain.ToString("F1") + " Intensity: " + InitialIntensityHigh.ToString("F4") + "\n";
        InitialGainSetupUnderway = false;

        CollectFrequencyComponents();
      }
      else
      {
        CurrentGain += InitialGainStep;
        // No intensity above the limit below GainLimit, so the search stops one step below it; for
        // example 95 + 5 = 100 exceeds 98, which gives 93.
        if (CurrentGain > GainLimit)
        {
          CurrentGain = GainLimit - InitialGainStep;
          if (CurrentGain < 0)
          {
            CurrentGain = 0;
          }
          SerialCOM.SetGetDetectorGain((float)CurrentGain);
          Thread.Sleep(10);
          StatusText = "Initial setup complete.\nGain: " + ReportedGain.ToString("F1") + " Intensity: " + InitialIntensityHigh.ToString("F4") + "\n";
          InitialGainSetupUnderway = false;

          CollectFrequencyComponents();
        }
        else
        {
          SerialCOM.SetGetDetectorGain((float)CurrentGain);
          Thread.Sleep(10);
          StatusText = "Initial setup running.\nGain: " + ReportedGain.ToString("F1") + " Intensity: " + InitialIntensityHigh.ToString("F4") + "\n";
          SerialCOM.GetFrequencyComponent(1);
        }
      }
    }

    void CollectFrequencyComponents()
    {
      SerialCOM.NewFrequencyComponentReceived -= SerialCOM_NewFrequencyComponentReceived;
      SerialCOM.NewFrequencyComponentReceived += SerialCOM_NewFrequencyComponentReceived;

      SamplesToAverage = (int)InputParameterCollection["Average over"];
      // Enforces a minimum of four samples per step, so an input of 2 averages over 4.
      if (SamplesToAverage < 4)
      {
        SamplesToAverage = 4;
      }

      SerialCOM.GetFrequencyComponent(SamplesToAverage);
    }

    /// <summary>
    /// Marks auto gain as done, asks for the detector gains and both adjustment parameter sets at
    /// 10 ms intervals, then resumes collection.
    /// </summary>
    void SerialCOM_AutoGainCompleteReceived()
    {
      AutoGainComplete = true;

      SerialCOM.GetDetectorGains();
      Thread.Sleep(10);
      SerialCOM.GetAdjustment2F();
      Thread.Sleep(10);
      SerialCOM.GetAdjustment4F();
      Thread.Sleep(10);

      CollectFrequencyComponents();
    }

    void SerialCOM_NewFrequencyComponentReceived()
    {
      FrequencyComponentVector CurrentVector = SerialCOM.FreqCompQueue.Dequeue();
      CurrentData.Add(CurrentVector);

      // Live points are drawn only once intensity reports exist and their mean exceeds LowLimit;
      // LINQ Average would throw on the empty list.
      if (IntensityHighData.Count > 0)
      {
        if (IntensityHighData.Average() > LowLimit)
        {
          Plot.WaveformAdd("DC", CurrentGain, CurrentVector.DC);
          Plot.WaveformAdd("Power2F", CurrentGain, CurrentVector.Power2F);
          Plot.WaveformAdd("Power4F", CurrentGain, CurrentVector.Power4F);
          Plot.WaveformAdd("Angle2F", CurrentGain, CurrentVector.Angle2F);
          Plot.WaveformAdd("Angle4F", CurrentGain, CurrentVector.Angle4F);
        }
      }

      CurrentSamplesCollectedInRun++;
      if (CurrentSamplesCollectedInRun >= SamplesToAverage)
      {
        NextGainStep();
      }
    }

    /// <summary>
    /// Detaches the handler first, so vectors arriving during processing are not added to the
    /// finished step.
    /// </summary>
    void NextGainStep()
    {
      int Count = CurrentData.Count;

      SerialCOM.NewFrequencyComponentReceived -= SerialCOM_NewFrequencyComponentReceived;

      Vector<double> DC = Vector<double>.Build.Dense(Count, 0);
      Vector<double> Cos2F = Vector<double>.Build.Dense(Count, 0);
      Vector<double> Sin2F = Vector<double>.Build.Dense(Count, 0);
      Vector<double> Cos4F = Vector<double>.Build.Dense(Count, 0);
      Vector<double> Sin4F = Vector<double>.Build.Dense(Count, 0);

      for (int i = 0; i < Count; i++)
      {
        DC[i] = CurrentData[i].DC;
        Cos2F[i] = CurrentData[i].Cos2F;
        Sin2F[i] = CurrentData[i].Sin2F;
        Cos4F[i] = CurrentData[i].Cos4F;
        Sin4F[i] = CurrentData[i].Sin4F;
      }

      double DCMean = DC.Average();
      // The spread is the root of the summed squared deviations, not divided by the count; for
      // example DC values 1, 2 and 3 have mean 2 and spread √2 ≈ 1.414.
      double DCSTD = (DC - DCMean).L2Norm();
      double Cos2FMean = Cos2F.Average();
      double Cos2FSTD = (Cos2F - Cos2FMean).L2Norm();
      double Sin2FMean = Sin2F.Average();
      double Sin2FSTD = (Sin2F - Sin2FMean).L2Norm();
      double Cos4FMean = Cos4F.Average();
      double Cos4FSTD = (Cos4F - Cos4FMean).L2Norm();
      double Sin4FMean = Sin4F.Average();
      double Sin4FSTD = (Sin4F - Sin4FMean).L2Norm();

      // Power is the magnitude of the mean cosine/sine pair, and the angle is its atan2 in
      // radians; for example cos 0 and sin 1 give power 1 and angle ≈ 1.5708.
      double Power2FMean = Math.Sqrt(Cos2FMean * Cos2FMean + Sin2FMean * Sin2FMean);
      double Power2FSTD = Math.Sqrt(Cos2FSTD * Cos2FSTD + Sin2FSTD * Sin2FSTD);
      double Angle2FMean = Math.Atan2(Sin2FMean, Cos2FMean);

      double Power4FMean = Math.Sqrt(Cos4FMean * Cos4FMean + Sin4FMean * Sin4FMean);
      double Power4FSTD = Math.Sqrt(Cos4FSTD * Cos4FSTD + Sin4FSTD * Sin4FSTD);
      double Angle4FMean = Math.Atan2(Sin4FMean, Cos4FMean);
      // Needs at least one intensity report since the last clear, because LINQ Average throws on
      // an empty sequence.
      double IntensityHighMean = IntensityHighData.Average();
      GainPhaseDataSet NewDataSet = new GainPhaseDataSet() { Gain = CurrentGain, IntensityHigh = IntensityHighMean, DCMean = DCMean, DCSTD = DCSTD, Cos2FMean = Cos2FMean, Cos2FSTD = Cos2FSTD, Sin2FMean = Sin2FMean, Sin2FSTD = Sin2FSTD, Power2FMean = Power2FMean, Power2FSTD = Power2FSTD, Angle2FMean = Angle2FMean, Cos4FMean = Cos4FMean, Cos4FSTD = Cos4FSTD, Sin4FMean = Sin4FMean, Sin4FSTD = Sin4FSTD, Power4FMean = Power4FMean, Power4FSTD = Power4FSTD, Angle4FMean = Angle4FMean };

      bool Continue = true;
      string Message = "";

      // Below LowLimit the step is discarded but the gain still rises; within the limits it is
      // kept and the gain rises; at or above HighLimit nothing is kept.
      if (IntensityHighMean < LowLimit)
      {
        CurrentGain += GainStep;
        Message = "Intensity too low.";
      }
      else if (IntensityHighMean < HighLimit)
      {
        AllCollectedData.Add(NewDataSet);

        CurrentGain += GainStep;

        Message = "Increasing gain.";
      }

      // Stops the sweep once the gain passes GainLimit or the intensity reaches HighLimit; for
      // example a kept step at 98 moves the gain to 99, which ends the run.
      if (CurrentGain > GainLimit || IntensityHighMean >= HighLimit)
      {
        Message = "Change light intensity.";
        Continue = false;
      }

      StatusText =
        "Gain:" + CurrentGain.ToString() + " Intensity high: " + IntensityHighMean.ToString("F4") + "\n" +
        "DC mean: " + DCMean.ToString("F4") + " STD: " + DCSTD.ToString("F4") + "\n" +
        "Power 2F mean: " + Power2FMean.ToString("F4") + " STD: " + Power2FSTD.ToString("F4") + "\n" +
        "Angle 2F mean: " + Angle2FMean.ToString("F4") + "rad\n" +
        "Power 4F mean: " + Power4FMean.ToString("F4") + " STD: " + Power4FSTD.ToString("F4") + "\n" +
        "Angle 4F mean: " + Angle4FMean.ToString("F4") + "rad\n" +
        Message + "\n";

      // Cleared before the next step so its averages use only new reports and vectors.
      IntensityHighData.Clear();
      CurrentData.Clear();
      CurrentSamplesCollectedInRun = 0;

      if (Continue)
      {
        SerialCOM.SetGetDetectorGain((float)CurrentGain);
        Thread.Sleep(10);
        CollectFrequencyComponents();
      }
      else
      {
        ClearCurrentDataAndReplotPreviousData();
        Status = CalibrationStatus.WaitingDuringCollecting;
      }
    }

    /// <summary>
    /// Replaces the live series with the kept per-gain means, plotted against their gain.
    /// </summary>
    void ClearCurrentDataAndReplotPreviousData()
    {
      Plot.Clear();
      for (int i = 0; i < AllCollectedData.Count; i++)
      {
        GainPhaseDataSet Measurement = AllCollectedData[i];
        Plot.WaveformAdd("DCPrevious", Measurement.Gain, Measurement.DCMean);
        Plot.WaveformAdd("Power2FPrevious", Measurement.Gain, Measurement.Power2FMean);
        Plot.WaveformAdd("Power4FPrevious", Measurement.Gain, Measurement.Power4FMean);
        Plot.WaveformAdd("Angle2FPrevious", Measurement.Gain, Measurement.Angle2FMean);
        Plot.WaveformAdd("Angle4FPrevious", Measurement.Gain, Measurement.Angle4FMean);
      }
    }

    void SerialCOM_NewIvPVectorReceivedAutoGain()
    {
      IvPVector newVector = SerialCOM.IvPQueue.Dequeue();

      // A falling phase marks the start of a new sweep of points, so the trace is restarted.
      if (newVector.P < LastPhase)
      {
        Plot.ClearWaveform("Intensity");
      }

      LastPhase = newVector.P;

      Plot.WaveformAdd("Intensity", newVector.P, newVector.I);
    }

    void SerialCOM_NewIvPVectorReceived()
    {
      IvPVector newVector = SerialCOM.IvPQueue.Dequeue();

      if (newVector.P < LastPhase)
      {
        Plot.ClearWaveform("Intensity");
      }

      LastPhase = newVector.P;

      // Same as the auto gain variant, except that the intensity is divided by 4096.0 before
      // plotting.
      Plot.WaveformAdd("Intensity", newVector.P, newVector.I / 4096.0);
    }

    public override void Save(string Filename)
    {
      try
      {
        // Passing false to StreamWriter truncates any existing file of that name.
        using (TextWriter Output = new StreamWriter(Filename, false))
        {
          CsvWriter CSV = new CsvWriter(Output);

          CSV.Dispose();
        }
      }
      catch (Exception E)
      {
        Console.WriteLine("Calibration could not open file for saving: " + Filename);
        Console.WriteLine(E.ToString());
        MessageBox.Show("Calibration data could not be saved.", "Error saving calibration", MessageBoxButton.OK, MessageBoxImage.Error);
      }
    }

    public override void Load(string Filename)
    {
      try
      {
        // Failures while opening the file are logged to the console and reported in an error
        // dialog.
        using (StreamReader Input = new StreamReader(Filename))
        {
          var config = new CsvHelper.Configuration.Configuration();
          config.HasHeaderRecord = false;
          CsvReader CSV = new CsvReader(Input, config);

          CSV.Dispose();
        }
      }
      catch (Exception E)
      {
        Console.WriteLine("Calibration could not open file for loading: " + Filename);
        Console.WriteLine(E.ToString());
        MessageBox.Show("Calibration data could not be loaded.", "Error loading calibration", MessageBoxButton.OK, MessageBoxImage.Error);
      }
    }
  }

}
