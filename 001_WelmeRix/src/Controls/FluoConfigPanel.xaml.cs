/*
 * Code-behind for a panel of text boxes: Enter pushes a box's text to its bound source, and Up or
 * Down steps a numeric value by a per-box amount and then pushes it the same way.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace WelmeRix.Controls
{
    /// <summary>
    /// Interaction logic for FluoConfigPanel.xaml
    /// </summary>
    public partial class FluoConfigPanel : UserControl
    {
        public FluoConfigPanel()
        {
            InitializeComponent();
        }

        private void UpdateSourceOnEnter(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return || !(sender is TextBox textBox)) return;

            UpdateSourceOfTextBox(textBox);
        }

        private void ModifyValueWithArrowKeys(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Up && e.Key != Key.Down) return;
            if (!(sender is TextBox textBox)) return;
            // Text that does not parse as a double is left untouched, so the arrows do nothing on
            // an empty or invalid box.
            if (!double.TryParse(textBox.Text, out var value)) return;

            var direction = e.Key == Key.Up ? 1 : -1;
            var multiplier = Keyboard.Modifiers == ModifierKeys.Shift ? 10 : 1;

            // The step depends on the box; for example, Shift+Up on the exposure box adds 0.1 × 10
            // × 1 = 1, while any other box keeps 0 and its text is rewritten unchanged.
            var incrementValue = 0d;
            if (textBox == ExposureBox) incrementValue = 0.1;
            else if (textBox == GainBox || textBox == BrightnessBox) incrementValue = 1;
            else if (textBox == FocusOffsetBox) incrementValue = 0.0005;

            // The text is written back before the explicit UpdateSource, because the binding reads
            // its value from the box's Text.
            textBox.Text = $"{value + incrementValue * multiplier * direction}";
            UpdateSourceOfTextBox(textBox);
        }

        private void UpdateSourceOfTextBox(TextBox textBox)
        {
            BindingExpression binding = BindingOperations.GetBindingExpression(textBox, TextBox.TextProperty);
            binding?.UpdateSource();
        }
    }
}
