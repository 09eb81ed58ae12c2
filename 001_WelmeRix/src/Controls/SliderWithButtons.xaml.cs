/*
 * Code-behind for a slider flanked by minus and plus buttons. The buttons move CurrentValue by 1,
 * clamped to Minimum and Maximum. Moving the slider copies its value into CurrentValue and raises
 * ValueChanged. All values are dependency properties, so XAML can bind them.
 */
using System.Windows;
using System.Windows.Controls;

namespace WelmeRix.Controls
{
    public partial class SliderWithButtons : UserControl
    {
        public SliderWithButtons()
        {
            InitializeComponent();
        }

        public delegate void ValueChangedEventHandler(object sender, RoutedPropertyChangedEventArgs<double> e);

        public event ValueChangedEventHandler ValueChanged
        {
            // Only the first subscriber is kept; any later add is ignored while a handler is
            // attached, so ValueChanged has at most one listener.
            add
            {
                if (SliderValueChanged == null) SliderValueChanged += value;
            }
            // Subtracts only while some handler is attached, so removing a handler other than the
            // one kept changes nothing.
            remove
            {
                if (SliderValueChanged != null) SliderValueChanged -= value;
            }
        }

        protected event ValueChangedEventHandler SliderValueChanged;

        public static readonly DependencyProperty CurrentValueProperty = DependencyProperty.Register("CurrentValue", typeof(double), typeof(SliderWithButtons), new PropertyMetadata(0d));

        public double CurrentValue
        {
            get { return (double)GetValue(CurrentValueProperty); }
            set { SetValue(CurrentValueProperty, value); }
        }

        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register("Minimum", typeof(double), typeof(SliderWithButtons), new PropertyMetadata(0d));

        public double Minimum
        {
            get { return (double)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register("Maximum", typeof(double), typeof(SliderWithButtons), new PropertyMetadata(0d));

        public double Maximum
        {
            get { return (double)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }

        public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.Register("IsEnabled", typeof(bool), typeof(SliderWithButtons), new PropertyMetadata(false));

        public bool IsEnabled
        {
            get { return (bool)GetValue(IsEnabledProperty); }
            set { SetValue(IsEnabledProperty, value); }
        }

        private void ButtonMinus_Click(object sender, RoutedEventArgs e)
        {
            // With Minimum 0 and CurrentValue 0.4, minus sets 0 instead of -0.6; otherwise the
            // value drops by exactly 1.
            if (CurrentValue - 1 < Minimum)
            {
                CurrentValue = Minimum;
                return;
            }

            CurrentValue--;
        }

        private void ButtonPlus_Click(object sender, RoutedEventArgs e)
        {
            // With Maximum 10, a value of 9.5 becomes 10, while a value of 8 becomes 9.
            if (CurrentValue + 1 > Maximum)
            {
                CurrentValue = Maximum;
                return;
            }

            CurrentValue++;
        }

        /// <summary>
        /// CurrentValue is updated before the event fires, so the listener already sees the new
        /// property value; the event passes the slider's own old and new values, but with this
        /// control as the sender.
        /// </summary>
        private void SliderValueChangedHandler(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            CurrentValue = slider.Value;
            SliderValueChanged?.Invoke(this, e);
        }
    }
}
