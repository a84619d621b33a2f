/*
 * A slider that reports one UserValueChanged event per finished user gesture instead of one per
 * value step. Each kind of gesture has its own started flag: a left press on the control, a thumb
 * drag, or an arrow or page key. The first event of a gesture stores the current Value in
 * LastOldValue. The matching end event clears the flag and raises the routed event with that
 * stored value and the current Value. A thumb drag takes over a press, so only the drag's
 * completion raises, and losing focus clears every flag so an unfinished gesture raises nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace StokesUI.Interface
{
    public class DropSlider : Slider
    {
        #region Private Properties

        // Track changes
        double LastOldValue;

        /// <summary>
        /// The three flags share one LastOldValue, so starting a second kind of gesture while
        /// another is still open overwrites it with the Value at that moment.
        /// </summary>
        bool DragStarted = false;
        bool KeyboardStarted = false;
        bool MouseStarted = false;

        #endregion

        #region Events 

        // Raised once per user interaction instead of on every value change while the slider has input focus
        public static readonly RoutedEvent UserValueChangedEvent =
                EventManager.RegisterRoutedEvent(
                    "UserValueChanged",
                    RoutingStrategy.Bubble,
                    typeof(RoutedPropertyChangedEventHandler<double>),
                    typeof(DropSlider));

        [System.ComponentModel.Category("Behavior")]
        public event RoutedPropertyChangedEventHandler<double> UserValueChanged
        {
            add { AddHandler(UserValueChangedEvent, value); }
            remove { RemoveHandler(UserValueChangedEvent, value); }
        }

        /// <summary>
        /// Listeners are raised even when oldValue equals newValue; a press and release that leaves
        /// Value at 5 delivers 5 and 5.
        /// </summary>
        protected void RaiseUserValueChangedEvent(double oldValue, double newValue)
        {
            RoutedPropertyChangedEventArgs<double> args = new RoutedPropertyChangedEventArgs<double>(oldValue, newValue, UserValueChangedEvent);
            RaiseEvent(args);
        }

        #endregion

        public DropSlider() : base() { }

        #region OverRide Controls

        // Mouse Events
        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            if (!MouseStarted)
            {
                LastOldValue = Value;
                MouseStarted = true;
            }
            base.OnPreviewMouseLeftButtonDown(e);
        }

        protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (MouseStarted)
            {
                MouseStarted = false;
                RaiseUserValueChangedEvent(LastOldValue, Value);
            }
            base.OnPreviewMouseLeftButtonUp(e);
        }

        // Track Thumb Click
        protected override void OnThumbDragStarted(DragStartedEventArgs e)
        {
            if (!DragStarted)
            {
                LastOldValue = Value;
                DragStarted = true;
            }
            // A thumb drag is one interaction, so its completion raises and the mouse-up does not.
            MouseStarted = false;
            base.OnThumbDragStarted(e);
        }

        // Release Thumb
        protected override void OnThumbDragCompleted(DragCompletedEventArgs e)
        {
            if (DragStarted)
            {
                DragStarted = false;
                RaiseUserValueChangedEvent(LastOldValue, Value);
            }
            base.OnThumbDragCompleted(e);
        }

        // Keyboard Events
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // Only PageUp (Prior), PageDown (Next) and the four arrow keys open a keyboard
            // gesture; auto-repeat sends more key-downs, but only the first one stores the old
            // value.
            if ((e.Key == Key.Prior) || (e.Key == Key.Next) || (e.Key == Key.Up) || (e.Key == Key.Down) || (e.Key == Key.Right) || (e.Key == Key.Left))
            {
                if (!KeyboardStarted)
                {
                    LastOldValue = Value;
                    KeyboardStarted = true;
                }
            }
            base.OnPreviewKeyDown(e);
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            // Releasing any of those keys ends the gesture, so holding Right while Value steps
            // from 10 to 14 raises once, with 10 and 14.
            if ((e.Key == Key.Prior) || (e.Key == Key.Next) || (e.Key == Key.Up) || (e.Key == Key.Down) || (e.Key == Key.Right) || (e.Key == Key.Left))
            {
                if (KeyboardStarted)
                {
                    KeyboardStarted = false;
                    RaiseUserValueChangedEvent(LastOldValue, Value);
                }
            }
            base.OnKeyUp(e);
        }

        // Focus Events
        protected override void OnLostFocus(RoutedEventArgs e)
        {
            // Clearing the flags here means a gesture cut off by a focus change never raises, and
            // the next gesture starts from the Value at that later time.
            ResetStarted();
            base.OnLostFocus(e);
        }

        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            ResetStarted();
            base.OnLostKeyboardFocus(e);
        }

        private void ResetStarted()
        {
            DragStarted = false;
            KeyboardStarted = false;
            MouseStarted = false;
        }


        #endregion
    }
}
