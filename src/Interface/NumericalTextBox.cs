/*
 * A text box edited as a double, where the Value dependency property holds the number and Text is
 * redrawn from it with StringFormat after each change. Typed text is parsed back into Value only
 * on Return or when focus leaves, and Escape restores the text from Value. Every write to Value
 * passes through the private SetValue(double) overload, which clamps to ValueMinimum and
 * ValueMaximum, stores the property and redraws the text. Accessors called off the UI thread
 * re-run themselves on the application dispatcher and block until it finishes.
 */
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows.Markup;
using System.Windows.Input;
using System.Windows.Media;
using System.Runtime.CompilerServices;

namespace StokesUI.Interface
{
    #region Description
    /*
    The NumericalTextBox takes in a numerical input, and has Value, 
    Minimum Value, Maximum Value, and StringFormat properties.

    It follows the standard textbox proceedures, but clamps numerical values to the bounds.

    Example usage:
    <local:NumericalTextBox 
                Width="150" Height="50" StringFormat="0.#"
                ValueMinimum="-360" ValueMaximum="360" Value="{Binding Value}"
                IsEnabled="{Binding IsEnabled}" />
    */
    #endregion

    [ContentProperty("Text"), Localizability(LocalizationCategory.Text), Description("A custom textbox that restricts the user to numerical data within a range set by Minimun to Maximum.")]
    public class NumericalTextBox : TextBox, INotifyPropertyChanged
    {
        #region NotifyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "") { OnPropertyChanged(propertyName); }
        private void OnPropertyChanged(string propertyName) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(propertyName)); }
        #endregion

        #region Support Functions

        /// <summary>
        /// A limit or format changed through the dependency property itself, for example by a
        /// binding, only redraws the text; the current Value is pulled inside a new limit only by
        /// the CLR setters below.
        /// </summary>
        private static void MaximumValueProperty_PropertyChanged(System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            if (d is NumericalTextBox Target)
            {
                StaticUpdateTextBox(Target);
            }
        }

        private static void StringFormatProperty_PropertyChanged(System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            if (d is NumericalTextBox Target)
            {
                StaticUpdateTextBox(Target);
            }
        }

        private static void MinimumValueProperty_PropertyChanged(System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            if (d is NumericalTextBox Target)
            {
                StaticUpdateTextBox(Target);
            }
        }

        /// <summary>
        /// With limits -360 and 360, a binding that pushes 400 lands here and SetValue(double)
        /// stores 360. That fires this callback again with 360, and storing the same 360 raises no
        /// further change, so the loop ends after one extra pass.
        /// </summary>
        private static void ValueProperty_PropertyChanged(System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            if (d is NumericalTextBox Target)
            {
                // SetValue(double) clamps a bound value into the limits and redraws the text.
                Target.SetValue((double)e.NewValue);
            }
        }
        #endregion

        #region Public Properties

        // ValueMaximum
        public static readonly DependencyProperty ValueMaximumProperty = DependencyProperty.Register(
        "ValueMaximum", typeof(double), typeof(NumericalTextBox), new FrameworkPropertyMetadata(double.PositiveInfinity, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, MaximumValueProperty_PropertyChanged));
        /// <summary>
        /// Defaults to positive infinity, as ValueMinimum defaults to negative infinity, so a limit
        /// left unset never clamps.
        /// </summary>
        public double ValueMaximum
        {
            get { return GetValueMaximum(); }
            set { SetValueMaximum(value); NotifyPropertyChanged(); }
        }
        private double GetValueMaximum()
        {
            // Requires Application.Current; off the UI thread, Invoke runs this same method on the
            // dispatcher synchronously and returns its result.
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                return Application.Current.Dispatcher.Invoke(() => GetValueMaximum());
            }
            return (double)GetValue(ValueMaximumProperty);
        }

        private void SetValueMaximum(double NewValueInput)
        {
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.Invoke(() => SetValueMaximum(NewValueInput));
                return;
            }
            SetValue(ValueMaximumProperty, NewValueInput);

            // Lowering the maximum under the current Value moves Value to it through the Value
            // setter; Value 500 with a new maximum of 360 becomes 360 and notifies Value.
            if (Value > ValueMaximum)
            { Value = ValueMaximum; }
        }

        // ValueMinimum
        public static readonly DependencyProperty ValueMinimumProperty = DependencyProperty.Register(
            "ValueMinimum", typeof(double), typeof(NumericalTextBox), new FrameworkPropertyMetadata(double.NegativeInfinity, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, MinimumValueProperty_PropertyChanged));
        public double ValueMinimum
        {
            get { return GetValueMinimum(); }
            set { SetValueMinimum(value); NotifyPropertyChanged(); }
        }
        private double GetValueMinimum()
        {
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                return Application.Current.Dispatcher.Invoke(() => GetValueMinimum());
            }
            return (double)GetValue(ValueMinimumProperty);
        }

        private void SetValueMinimum(double NewValueInput)
        {
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.Invoke(() => SetValueMinimum(NewValueInput));
                return;
            }
            SetValue(ValueMinimumProperty, NewValueInput);

            if (Value < ValueMinimum)
            { Value = ValueMinimum; }
        }

        // Value
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            "Value", typeof(double), typeof(NumericalTextBox), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, ValueProperty_PropertyChanged));
        public double Value
        {
            get { return GetValue(); }
            set { SetValue(value); NotifyPropertyChanged(); }
        }
        /// <summary>
        /// This overload and SetValue(double) sit beside DependencyObject's GetValue and SetValue,
        /// and the property bodies rely on overload resolution to reach these typed versions.
        /// </summary>
        private double GetValue()
        {
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                return Application.Current.Dispatcher.Invoke(() => GetValue());
            }
            return (double)GetValue(ValueProperty);
        }

        private void SetValue(double NewValueInput)
        {
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.Invoke(() => SetValue(NewValueInput));
                return;
            }
            // Minimum is tested first, so with crossed limits such as 10 and 5 every input ends at
            // 10; NaN fails both tests and is stored unclamped.
            if (NewValueInput < ValueMinimum)
            { NewValueInput = ValueMinimum; }
            else if (NewValueInput > ValueMaximum)
            { NewValueInput = ValueMaximum; }

            SetValue(ValueProperty, NewValueInput);

            // The text is redrawn even when the stored number did not change, so committing a
            // typed 5.00 turns the text into 5.
            UpdateTextbox();
        }

        // StringFormat
        public static readonly DependencyProperty StringFormatProperty = DependencyProperty.Register(
            "StringFormat", typeof(string), typeof(NumericalTextBox), new FrameworkPropertyMetadata("0.#", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, StringFormatProperty_PropertyChanged));
        [Localizability(LocalizationCategory.Text)]
        public string StringFormat
        {
            get { return (string)GetValue(StringFormatProperty); }
            set { SetValue(StringFormatProperty, value); UpdateTextbox(); NotifyPropertyChanged(); }
        }

        public void Clear()
        {
            // Resets to the registered default 0.0, which is then clamped, so with ValueMinimum 5
            // the result is 5.
            Value = (double)NumericalTextBox.ValueProperty.DefaultMetadata.DefaultValue;
        }

        #endregion

        #region Private Support Functions

        private void UpdateTextbox()
        {
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.Invoke(() => UpdateTextbox());
                return;
            }
            // With the default "0.#", 2 shows as 2 and 12.34 as 12.3; ToString and the TryParse in
            // UpdateValue both use the current culture.
            Text = Value.ToString(StringFormat);
        }

        private static void StaticUpdateTextBox(NumericalTextBox Target)
        {
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.Invoke(() => StaticUpdateTextBox(Target));
                return;
            }
            Target.Text = Target.Value.ToString(Target.StringFormat);
        }

        /// <summary>
        /// On success the Value setter clamps, stores, redraws and notifies; on failure Value keeps
        /// its number and Text keeps the unparsed input. Because focus loss lands here too, a value
        /// finer than the format, such as 12.34 shown as 12.3, becomes 12.3 once focus leaves, even
        /// with no edit.
        /// </summary>
        private void UpdateValue()
        {
            double ParsedValue = 0;
            bool Success = double.TryParse(Text, out ParsedValue);

            if (Success)
            {
                Value = ParsedValue;
            }
        }
        #endregion

        public NumericalTextBox()
        {
            FocusManager.SetIsFocusScope(this, true);
        }

        #region OverRide Controls

        // Focus Events
        protected override void OnLostFocus(RoutedEventArgs e)
        {
            // LostFocus and LostKeyboardFocus both commit, so one focus change can parse the same
            // text twice; the second pass stores the same value.
            UpdateValue();
            base.OnLostFocus(e);
        }

        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            UpdateValue();
            base.OnLostKeyboardFocus(e);
        }

        // Keyboard Event
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Return commits and Escape discards by redrawing from Value; both are marked handled
            // and then move focus away, which runs the focus-loss commit on the text now shown.
            if (e.Key == Key.Return)
            {
                UpdateValue();

                e.Handled = true;

                LiftFocus();
            }
            else if (e.Key == Key.Escape)
            {
                UpdateTextbox();

                e.Handled = true;

                LiftFocus();
            }
            base.OnKeyDown(e);

        }

        private void LiftFocus()
        {
            // Move focus
            // Scan the visual tree upwards to look for a focus target
            DependencyObject o = this.Parent;
            // The walk starts at the logical Parent and then climbs the visual tree, stopping at
            // the first focusable UIElement; if none is found, focus stays put.
            while (o != null)
            {
                UIElement UIE = o as UIElement;
                if (UIE != null)
                {
                    if (UIE.Focusable)
                    {
                        UIE.Focus();
                        break;
                    }
                }
                o = VisualTreeHelper.GetParent(o);
            }
        }

        #endregion

    }
}
