/*
 * Plain settings holders for scan and fix passes, plus a window that creates a RepairToolModel,
 * binds to it, and forwards its Loaded and Closing events to the model's commands.
 */
using System.Windows;
using System.Windows.Controls;
using System.Timers;
using NewRepairTool.Properties;
using WpfUtil;
using PatchUtil;

namespace NewRepairTool
{
    public class ScanSettings
    {
        public string BaseDir = "";
        public string BaseUrl = "";
        /// <summary>
        /// Left null until a caller assigns it.
        /// </summary>
        public OptionSet_TS Options;
        public ScanSettings()
        { }
    }

    public class FixSettings
    {
        /// <summary>
        /// Starts as eInvalidTarget until a caller chooses a target.
        /// </summary>
        public EPatchTarget PatchTarget = EPatchTarget.eInvalidTarget;
        public OptionSet_TS Options;
        public FileHashList ProblemList = new FileHashList();
        public FixSettings()
        { }
    }

    /// <summary>
    /// Interaction logic for Repairtoolwindow.xaml
    /// </summary>
    public partial class RepairToolWindow : Window
    {
        public RepairToolWindow()
        {
            m_rtm = new RepairToolModel();

            // Set before InitializeComponent so the XAML bindings see the model as soon as they
            // are built.
            DataContext = m_rtm;

            InitializeComponent();

            textBox_log.VerticalScrollBarVisibility = ScrollBarVisibility.Visible;
        }
                
        /// <summary>
        /// Scrolls to the end on every change so the newest log line stays visible.
        /// </summary>
        private void textBox_log_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox log = sender as TextBox;

            if (null != log)
                log.ScrollToEnd();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Both forwarded commands are run with a null parameter.
            m_rtm.OnLoadedCommand.Execute(null);
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            m_rtm.OnClosingCommand.Execute(null);
        }

        private RepairToolModel m_rtm;


    }
}
