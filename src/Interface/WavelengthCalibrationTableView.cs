/*
 * An observable list of calibration item views kept ordered by wavelength. It is built from a
 * calibration table by sorting the entries and keeping at most the first nine. Adding an entry
 * flags close existing entries as not kept and re-sorts. The list watches each item: a Wavelength
 * change re-sorts it, and a Keep change raises a KeepCount notification. An explicit conversion
 * copies the views back into a new table.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace StokesUI.Interface
{
  public class WavelengthCalibrationTableView : ObservableCollection<WavelengthCalibrationItemView>
  {
    #region Construction

    /// <summary>
    /// Limit on how many entries the constructor copies in; Add does not check it.
    /// </summary>
    static int MaxItems = 9;

    /// <summary>
    /// Set during Sort so that Wavelength notifications cannot start a nested sort.
    /// </summary>
    private bool IsSorting = false;

    public WavelengthCalibrationTableView(WavelengthCalibrationTable Input)
    {
      if (Input != null)
      {
        double[] wavelength = new double[Input.Count];
        int[] index = new int[Input.Count];

        for (int i = 0; i < Input.Count; i++)
        {
          wavelength[i] = Input[i].Wavelength;
          index[i] = i;
        }
        // Sorts the wavelengths and carries the original positions along, so index[i] points to
        // the i-th smallest wavelength in Input; wavelengths {700, 500, 600} give index {1, 2, 0}.
        Array.Sort<double, int>(wavelength, index);

        int CountToAdd = index.Length;
        if (CountToAdd > MaxItems)
          CountToAdd = MaxItems;

        for (int i = 0; i < CountToAdd; i++)
        {
          WavelengthCalibrationItemView next = new WavelengthCalibrationItemView(Input[index[i]]);
          // The CollectionChanged handler is attached only after this loop, so these items are
          // subscribed here; removing first avoids a double subscription.
          next.PropertyChanged -= item_PropertyChanged;
          next.PropertyChanged += item_PropertyChanged;
          this.Add(next);
        }
      }

      this.CollectionChanged += WavelengthCalibrationTableView_CollectionChanged;
    }
    #endregion

    #region Methods

    public new void Add(WavelengthCalibration NewItem)
    {
      WavelengthCalibrationItemView NewItemView = new WavelengthCalibrationItemView(NewItem);
      NewItemView.FromInstrument = false;

      for (int i = 0; i < this.Count; i++)
      {
        // Entries within 1 of the new wavelength are marked not kept, e.g. an existing 632.5
        // against a new 633.0.
        if (Math.Abs(this[i].Wavelength - NewItemView.Wavelength) < 1)
          this[i].Keep = false;
      }
      // This resolves to the inherited Add for item views, which raises CollectionChanged and so
      // subscribes the new item.
      this.Add(NewItemView);

      Sort();
    }

    public int KeepCount
    {
      get
      {
        int Kept = 0;
        for (int i = 0; i < this.Count; i++)
        {
          if (this[i].Keep)
            Kept++;
        }
        return Kept;
      }
    }

    /// <summary>
    /// Rows are copied in the current view order, and Keep is not copied, so rows marked not kept
    /// are included too.
    /// </summary>
    public static explicit operator WavelengthCalibrationTable(WavelengthCalibrationTableView TableView)
    {
      WavelengthCalibrationTable NewTable = new WavelengthCalibrationTable();
      for (int i = 0; i < TableView.Count; i++)
      {
        WavelengthCalibration item = new WavelengthCalibration();
        item.Wavelength = TableView[i].Wavelength;
        item.Angle = TableView[i].Angle;
        item.Retardance = TableView[i].Retardance;
        item.PolarizationLeakage = TableView[i].PolarizationLeakage;
        item.DCOffset = TableView[i].DCOffset;
        NewTable.Add(item);
      }
      return NewTable;
    }

    private void WavelengthCalibrationTableView_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      if (e != null)
      {
        if (e.OldItems != null)
        {
          foreach (INotifyPropertyChanged o in e.OldItems)
          {
            o.PropertyChanged -= item_PropertyChanged;
          }
        }

        if (e.NewItems != null)
        {
          foreach (INotifyPropertyChanged item in e.NewItems)
          {
            // Removing before adding leaves a re-inserted item with exactly one subscription.
            item.PropertyChanged -= item_PropertyChanged;
            item.PropertyChanged += item_PropertyChanged;
          }
        }
      }
    }

    void item_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (e != null)
      {
        if (e.PropertyName == "Wavelength")
        {
          if (!IsSorting)
            Sort();
        }

        if (e.PropertyName == "Keep")
        {
          OnPropertyChanged(new PropertyChangedEventArgs("KeepCount"));
        }
      }
    }

    public void Sort()
    {
      IsSorting = true;

      List<WavelengthCalibrationItemView> items = new List<WavelengthCalibrationItemView>(this);
      items.Sort(
        (WavelengthCalibrationItemView a, WavelengthCalibrationItemView b) =>
        {
          return a.Wavelength.CompareTo(b.Wavelength);
        });

      for (int i = 0; i < items.Count; i++)
      {
        // Pass i moves the i-th smallest item into slot i; slots before i are already final, so
        // the item is always found at i or later.
        Move(IndexOf(items[i]), i);
      }

      IsSorting = false;
    }
    #endregion
  }
}
