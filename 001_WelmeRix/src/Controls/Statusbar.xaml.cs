/*
 * Code-behind for a status bar whose temperature, date and time, active project name, queue,
 * running time and recording flag are dependency properties, so a view model can bind them. The
 * control formats nothing itself; it only stores and shows what it is given, and every string
 * starts as null.
 */
using System.Windows;
using System.Windows.Controls;

namespace WelmeRix.Controls
{
    /// <summary>
    /// Interaction logic for Statusbar.xaml
    /// </summary>
    public partial class Statusbar : UserControl
    {
        public Statusbar()
        {
            InitializeComponent();
        }

        #region Dependency properties

        /// <summary>
        /// Registered with a null default, so the bound text stays empty until a value arrives; the
        /// string properties below are registered the same way.
        /// </summary>
        public static readonly DependencyProperty TemperatureStringProperty = DependencyProperty.Register("TemperatureString", typeof(string), typeof(Statusbar), new PropertyMetadata(null));

        /// <summary>
        /// The CLR wrapper only forwards to GetValue and SetValue; bindings and styles set the
        /// dependency property directly and bypass it, so logic added here would not run for them.
        /// </summary>
        public string TemperatureString
        {
            get { return (string)GetValue(TemperatureStringProperty); }
            set { SetValue(TemperatureStringProperty, value); }
        }

        /// <summary>
        /// Date and time arrive as an already formatted string; the control keeps no clock of its
        /// own.
        /// </summary>
        public static readonly DependencyProperty CurrentDateTimeStringProperty = DependencyProperty.Register("CurrentDateTimeString", typeof(string), typeof(Statusbar), new PropertyMetadata(null));

        public string CurrentDateTimeString
        {
            get { return (string)GetValue(CurrentDateTimeStringProperty); }
            set { SetValue(CurrentDateTimeStringProperty, value); }
        }

        public static readonly DependencyProperty ActiveProjectNameProperty = DependencyProperty.Register("ActiveProjectName", typeof(string), typeof(Statusbar), new PropertyMetadata(null));

        public string ActiveProjectName
        {
            get { return (string)GetValue(ActiveProjectNameProperty); }
            set { SetValue(ActiveProjectNameProperty, value); }
        }

        public static readonly DependencyProperty QueueStringProperty = DependencyProperty.Register("QueueString", typeof(string), typeof(Statusbar), new PropertyMetadata(null));

        public string QueueString
        {
            get { return (string)GetValue(QueueStringProperty); }
            set { SetValue(QueueStringProperty, value); }
        }

        public static readonly DependencyProperty ActiveProjectRunningTimeStringProperty = DependencyProperty.Register("ActiveProjectRunningTimeString", typeof(string), typeof(Statusbar), new PropertyMetadata(null));

        public string ActiveProjectRunningTimeString
        {
            get { return (string)GetValue(ActiveProjectRunningTimeStringProperty); }
            set { SetValue(ActiveProjectRunningTimeStringProperty, value); }
        }
        
        /// <summary>
        /// This is the only non-string property; it defaults to false, so anything bound to it
        /// starts in the off state until set to true.
        /// </summary>
        public static readonly DependencyProperty RecordingVisibleProperty = DependencyProperty.Register("RecordingVisible", typeof(bool), typeof(Statusbar), new PropertyMetadata(false));

        public bool RecordingVisible
        {
            get { return (bool)GetValue(RecordingVisibleProperty); }
            set { SetValue(RecordingVisibleProperty, value); }
        }

        #endregion
    }
}
