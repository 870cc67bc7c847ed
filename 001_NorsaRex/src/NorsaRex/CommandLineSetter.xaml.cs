/*
 * Modal dialog that holds a command-line argument string in ChosenArgs and reports through
 * DialogResult whether the user confirmed it. Cancel does not restore ChosenArgs, so callers
 * should read it only after a true result.
 */
using System.Windows;

namespace NorsaRex
{
    /// <summary>
    /// Interaction logic for CommandLineSetter.xaml
    /// </summary>
    public partial class CommandLineSetter : Window
    {
        /// <summary>
        /// Defaults to empty, which means no arguments have been chosen.
        /// </summary>
        public static readonly DependencyProperty ChosenArgsProperty = DependencyProperty.Register("ChosenArgs", typeof(string), typeof(CommandLineSetter), new UIPropertyMetadata(""));

        public string ChosenArgs
        {
            get { return (string)this.GetValue(ChosenArgsProperty); }
            set { this.SetValue(ChosenArgsProperty, value); }
        }

        public CommandLineSetter()
        {
            this.InitializeComponent();
        }

        private void button_OK_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }

        private void button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
