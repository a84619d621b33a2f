/*
 * Measures two Hall sensor channels while the motor spins and turns their spread into comparator
 * set points. Collect spins the motor up, blocks for three seconds, then subscribes to
 * NewHallVectorReceived and requests NumberOfSamplesToCollect samples. Once that many events have
 * arrived, ProcessData drains HallQueue into the H0Value/H1Value vectors, computes the upper and
 * lower set points as fractions of each channel's range, and plots them. Editing either input
 * level afterwards recomputes and replots from the stored vectors. Apply sends the set points to
 * the device, and Save/Load move them to and from a three-row CSV file.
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
  public class CalibrationRoutineHallSensors : CalibrationRoutineBase
  {
    /// <summary>
    /// Default input fractions: the upper set point sits this fraction of the range below the
    /// maximum, and the lower one sits DefaultLowLevel of the range above the minimum.
    /// </summary>
    static double DefaultHighLevel = 0;
    static double DefaultLowLevel = 0.25;
    CalibrationPlotModel Plot;
    PolSNAPDataConnection SerialCOM;
    /// <summary>
    /// Stays null until a collection finishes or Load reads a sample row;
    /// InputLevel_PropertyChanged and Save both depend on these vectors.
    /// </summary>
    Vector<double> H0Value = null, H1Value = null;
    double H0UpperSetPoint, H0LowerSetPoint, H1UpperSetPoint, H1LowerSetPoint;
    double H0ValueMin, H0ValueMax, H1ValueMin, H1ValueMax;
    double H0Range, H1Range;
    /// <summary>
    /// Number of NewHallVectorReceived events counted before processing; compared against
    /// NumberOfSamplesCollected.
    /// </summary>
    int NumberOfSamplesToCollect = 3000;
    List<HallVector> ReceivedData = new List<HallVector>();
    int NumberOfSamplesCollected = 0;

    public CalibrationRoutineHallSensors(PolSNAPDataConnection SerialCOM) : base()
    {
      Name = "Hall sensor calibration";
      Status = CalibrationStatus.Uncollected;
      this.SerialCOM = SerialCOM;

      // Both inputs share one change handler, so editing either one recomputes all four set
      // points.
      OnPropertyChangeKeyValue InputParameter1 = new OnPropertyChangeKeyValue("Hall upper level", CalibrationRoutineHallSensors.DefaultHighLevel);
      OnPropertyChangeKeyValue InputParameter2 = new OnPropertyChangeKeyValue("Hall lower level", CalibrationRoutineHallSensors.DefaultLowLevel);

      InputParameter1.PropertyChanged += InputLevel_PropertyChanged;
      InputParameter2.PropertyChanged += InputLevel_PropertyChanged;

      this.InputParameterCollection.Add(InputParameter1);
      this.InputParameterCollection.Add(InputParameter2);

      OnPropertyChangeKeyValue OutputParameter1 = new OnPropertyChangeKeyValue("H0+", 0, "F4");
      OnPropertyChangeKeyValue OutputParameter2 = new OnPropertyChangeKeyValue("H0-", 0, "F4");
      OnPropertyChangeKeyValue OutputParameter3 = new OnPropertyChangeKeyValue("H1+", 0, "F4");
      OnPropertyChangeKeyValue OutputParameter4 = new OnPropertyChangeKeyValue("H1-", 0, "F4");

      this.OutputParameterCollection.Add(OutputParameter1);
      this.OutputParameterCollection.Add(OutputParameter2);
      this.OutputParameterCollection.Add(OutputParameter3);
      this.OutputParameterCollection.Add(OutputParameter4);

      // The plot has two panels, one per sensor, and each holds its waveform plus a high and a low
      // marker line.
      Plot = new CalibrationPlotModel(2, 1, true, true);

      Plot.CreateWaveform("Hall0", 0, 0);
      Plot.CreateWaveform("Hall1", 1, 0);

      Plot.CreateHorizontal("Hall0High", 0, 0, 2.5);
      Plot.CreateHorizontal("Hall0Low", 0, 0, 0);
      Plot.CreateHorizontal("Hall1High", 1, 0, 2.5);
      Plot.CreateHorizontal("Hall1Low", 1, 0, 0);

      MainPlotModel = Plot;
    }

    void SerialCOM_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
    }

    /// <summary>
    /// Recomputes only once both vectors hold data, so edits made before any collection or load
    /// only change the stored input values.
    /// </summary>
    void InputLevel_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (H0Value != null && H1Value != null && H0Value.Count > 0 && H1Value.Count > 0)
      {
        CalculateSetLevels();
        PlotData();
      }
    }

    /// <summary>
    /// Set points are taken inward from the extremes, for example H0 min 1.0, max 3.0 gives range
    /// 2.0; with upper 0 and lower 0.25, H0+ is 3.0 and H0- is 1.0 + 0.5 = 1.5. The results are
    /// written to the named output parameters so the UI shows them.
    /// </summary>
    void CalculateSetLevels()
    {
      double upper = InputParameterCollection["Hall upper level"];
      double lower = InputParameterCollection["Hall lower level"];

      H0ValueMin = H0Value.Min();
      H0ValueMax = H0Value.Max();
      H1ValueMin = H1Value.Min();
      H1ValueMax = H1Value.Max();

      H0Range = H0ValueMax - H0ValueMin;
      H1Range = H1ValueMax - H1ValueMin;

      H0UpperSetPoint = H0ValueMax - upper * H0Range;
      H0LowerSetPoint = H0ValueMin + lower * H0Range;
      H1UpperSetPoint = H1ValueMax - upper * H1Range;
      H1LowerSetPoint = H1ValueMin + lower * H1Range;

      OutputParameterCollection["H0+"] = H0UpperSetPoint;
      OutputParameterCollection["H0-"] = H0LowerSetPoint;
      OutputParameterCollection["H1+"] = H1UpperSetPoint;
      OutputParameterCollection["H1-"] = H1LowerSetPoint;

    }

    /// <summary>
    /// Switches the motor off before sending the four set points, in the order H1-, H0-, H1+, H0+,
    /// with a 10 ms pause between the two commands.
    /// </summary>
    public override void Apply()
    {
      SerialCOM.SetMotorOff();
      Thread.Sleep(10);
      SerialCOM.SetGetHallComparatorSP(H1LowerSetPoint, H0LowerSetPoint, H1UpperSetPoint, H0UpperSetPoint);
    }

    public override void Cancel()
    {
      SerialCOM.NewHallVectorReceived -= SerialCOM_NewHallVectorReceived;
      SerialCOM.PropertyChanged -= SerialCOM_PropertyChanged;

      SerialCOM.SetMotorOff();

      // A run that already reached Collected keeps that status; a cancelled collection falls back
      // to Uncollected.
      if (Status != CalibrationStatus.Collected)
      {
        Status = CalibrationStatus.Uncollected;
      }
    }

    /// <summary>
    /// Detaches the handlers and discards the counters and buffered samples; the vectors and set
    /// points from the last run stay in place.
    /// </summary>
    public override void Reset()
    {
      SerialCOM.NewHallVectorReceived -= SerialCOM_NewHallVectorReceived;
      SerialCOM.PropertyChanged -= SerialCOM_PropertyChanged;

      NumberOfSamplesCollected = 0;
      ReceivedData.Clear();

      Status = CalibrationStatus.Uncollected;
    }

    public override void Collect()
    {
      Status = CalibrationStatus.Collecting;

      // Runs before subscribing, so samples arriving during the three-second spin-up are not
      // counted.
      SendInitialSetup();

      // Removing before adding keeps a repeated Collect from attaching the handler twice.
      SerialCOM.NewHallVectorReceived -= SerialCOM_NewHallVectorReceived;
      SerialCOM.NewHallVectorReceived += SerialCOM_NewHallVectorReceived;

      SerialCOM.GetHallData(NumberOfSamplesToCollect);
    }

    /// <summary>
    /// Counts events only; the samples themselves are read from HallQueue in one pass once the
    /// target is reached.
    /// </summary>
    void SerialCOM_NewHallVectorReceived()
    {
      NumberOfSamplesCollected += 1;
      if (NumberOfSamplesCollected >= NumberOfSamplesToCollect)
      {
        // Detaches before processing so later events cannot trigger a second ProcessData.
        SerialCOM.NewHallVectorReceived -= SerialCOM_NewHallVectorReceived;
        ProcessData();
      }
    }

    void ProcessData()
    {
      // Takes everything in the queue, so the vector length is the queue's content, not
      // necessarily NumberOfSamplesToCollect.
      while (SerialCOM.HallQueue.Count > 0)
      {
        ReceivedData.Add(SerialCOM.HallQueue.Dequeue());
      }

      H0Value = Vector<double>.Build.Dense(ReceivedData.Count, 0);
      H1Value = Vector<double>.Build.Dense(ReceivedData.Count, 0);

      for (int i = 0; i < ReceivedData.Count; i++)
      {
        H0Value[i] = ReceivedData[i].H0;
        H1Value[i] = ReceivedData[i].H1;
      }

      CalculateSetLevels();

      PlotData();

      Status = CalibrationStatus.Collected;
    }

    /// <summary>
    /// May be reached from the serial event thread, so it re-enters itself on the UI dispatcher;
    /// Invoke waits for the redraw to finish.
    /// </summary>
    void PlotData()
    {
      if (!Application.Current.Dispatcher.CheckAccess())
      {
        Application.Current.Dispatcher.Invoke(() => PlotData());
      }
      else
      {
        int NumberOfSamples = H0Value.Count;
        // The x axis spreads the samples evenly from 0 to 1, for example 3 samples give 0, 0.5 and
        // 1.
        double[] IndependentValues = MathNet.Numerics.Generate.LinearSpaced(NumberOfSamples, 0, 1);

        Plot.Clear();

        Plot.SetHorizontal("Hall0High", H0UpperSetPoint);
        Plot.SetHorizontal("Hall0Low", H0LowerSetPoint);
        Plot.SetHorizontal("Hall1High", H1UpperSetPoint);
        Plot.SetHorizontal("Hall1Low", H1LowerSetPoint);
        Plot.WaveformAdd("Hall0", IndependentValues, H0Value.ToArray());
        Plot.WaveformAdd("Hall1", IndependentValues, H1Value.ToArray());
      }
    }

    /// <summary>
    /// Stops the motor, reads the current comparator set points, selects H0_pos mode, and starts
    /// the motor at speed 255. It then blocks the calling thread for three seconds before clearing
    /// the counters, so that the motor can spin up first.
    /// </summary>
    void SendInitialSetup()
    {
      SerialCOM.PropertyChanged -= SerialCOM_PropertyChanged;
      SerialCOM.PropertyChanged += SerialCOM_PropertyChanged;
      SerialCOM.SetMotorOff();
      SerialCOM.GetHallComparatorSP();
      Thread.Sleep(10);
      SerialCOM.SetHallMode(HallMode.H0_pos);
      Thread.Sleep(10);
      SerialCOM.MotorSpeed = 255;
      SerialCOM.SetMotorOn();

      Thread.Sleep(3000);

      NumberOfSamplesCollected = 0;
      ReceivedData.Clear();
    }

    /// <summary>
    /// Row one holds the ten summary values in the order Load expects, row two the H0 samples, and
    /// row three the H1 samples. If no data exists, H0Value is null and the loop throws, which ends
    /// in the catch and the error dialog.
    /// </summary>
    public override void Save(string Filename)
    {
      try
      {
        using (TextWriter Output = new StreamWriter(Filename, false))
        {
          CsvWriter CSV = new CsvWriter(Output);

          CSV.WriteField(H0ValueMin);
          CSV.WriteField(H0ValueMax);
          CSV.WriteField(H1ValueMin);
          CSV.WriteField(H1ValueMax);
          CSV.WriteField(H0Range);
          CSV.WriteField(H1Range);
          CSV.WriteField(H0UpperSetPoint);
          CSV.WriteField(H0LowerSetPoint);
          CSV.WriteField(H1UpperSetPoint);
          CSV.WriteField(H1LowerSetPoint);
          CSV.NextRecord();

          for (int i = 0; i < H0Value.Count; i++)
          {
            CSV.WriteField(H0Value[i]);
          }
          CSV.NextRecord();
          for (int i = 0; i < H1Value.Count; i++)
          {
            CSV.WriteField(H1Value[i]);
          }
          CSV.NextRecord();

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

    /// <summary>
    /// Reads the layout written by Save. The fields are assigned only when all ten summary values
    /// parse. Each sample row replaces its vector only if it has a non-empty field.
    /// </summary>
    public override void Load(string Filename)
    {
      try
      {
        using (StreamReader Input = new StreamReader(Filename))
        {
          var config = new CsvHelper.Configuration.Configuration();
          config.HasHeaderRecord = false;
          CsvReader CSV = new CsvReader(Input, config);

          bool OK = CSV.Read();

          if (OK)
          {
            OK = true;

            double H0ValueMin = 0, H0ValueMax = 0, H1ValueMin = 0, H1ValueMax = 0, H0Range = 0, H1Range = 0;
            double H0UpperSetPoint = 0, H0LowerSetPoint = 0, H1UpperSetPoint = 0, H1LowerSetPoint = 0;

            OK = OK && CSV.TryGetField<double>(0, out H0ValueMin);
            OK = OK && CSV.TryGetField<double>(1, out H0ValueMax);
            OK = OK && CSV.TryGetField<double>(2, out H1ValueMin);
            OK = OK && CSV.TryGetField<double>(3, out H1ValueMax);
            OK = OK && CSV.TryGetField<double>(4, out H0Range);
            OK = OK && CSV.TryGetField<double>(5, out H1Range);
            OK = OK && CSV.TryGetField<double>(6, out H0UpperSetPoint);
            OK = OK && CSV.TryGetField<double>(7, out H0LowerSetPoint);
            OK = OK && CSV.TryGetField<double>(8, out H1UpperSetPoint);
            OK = OK && CSV.TryGetField<double>(9, out H1LowerSetPoint);

            // Loaded set points go straight into the fields; the output parameters and the plot
            // change only at the next input edit, which recomputes them from the loaded vectors.
            if (OK)
            {
              this.H0ValueMin = H0ValueMin;
              this.H0ValueMax = H0ValueMax;
              this.H1ValueMin = H1ValueMin;
              this.H1ValueMax = H1ValueMax;
              this.H0Range = H0Range;
              this.H1Range = H1Range;
              this.H0UpperSetPoint = H0UpperSetPoint;
              this.H0LowerSetPoint = H0LowerSetPoint;
              this.H1UpperSetPoint = H1UpperSetPoint;
              this.H1LowerSetPoint = H1LowerSetPoint;

              OK = CSV.Read();
              if (OK)
              {
                OK = !CSV.Context.Record.All(string.IsNullOrEmpty);
                if (OK)
                {
                  // double.Parse throws on a malformed value, which jumps to the catch after the
                  // summary values have already been assigned.
                  var records = CSV.Context.Record.Select(double.Parse).ToList();
                  H0Value = CreateVector.DenseOfArray(records.ToArray());
                }
              }
              OK = CSV.Read();
              if (OK)
              {
                OK = !CSV.Context.Record.All(string.IsNullOrEmpty);
                if (OK)
                {
                  var records = CSV.Context.Record.Select(double.Parse).ToList();
                  H1Value = CreateVector.DenseOfArray(records.ToArray());
                }
              }
            }
            else
            {
              Console.WriteLine("Calibration could not read parameters for loading: " + Filename);
            }
          }
          else
          {
            Console.WriteLine("Calibration could not read file for loading: " + Filename);
          }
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
