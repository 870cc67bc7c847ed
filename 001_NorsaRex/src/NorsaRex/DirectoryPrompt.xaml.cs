/*
 * Modal dialog that collects a directory path in ChosenDirectory, either typed in or picked
 * through the Windows Forms folder browser. Browse fills ChosenDirectory only when the browser
 * returns OK. OK accepts an empty value, which unsets the choice, or an existing directory. Any
 * other value shows a message and keeps the dialog open. Cancel closes with DialogResult false.
 */
using System.IO;
using System.Windows;
using System.Windows.Forms;

namespace NorsaRex
{
    /// <summary>
    /// Interaction logic for DirectoryPrompt.xaml
    /// </summary>
    public partial class DirectoryPrompt : System.Windows.Window
    {
        public static readonly DependencyProperty ChosenDirectoryProperty = DependencyProperty.Register("ChosenDirectory", typeof(string), typeof(DirectoryPrompt), new UIPropertyMetadata(""));
        public static readonly DependencyProperty DescriptionProperty = DependencyProperty.Register("Description", typeof(string), typeof(DirectoryPrompt), new UIPropertyMetadata(""));

        public string ChosenDirectory
        {
            get { return (string)this.GetValue(ChosenDirectoryProperty); }
            set { this.SetValue(ChosenDirectoryProperty, value); }
        }

        public string Description
        {
            get { return (string)this.GetValue(DescriptionProperty); }
            set { this.SetValue(DescriptionProperty, value); }
        }

        public DirectoryPrompt()
        {
            this.InitializeComponent();
        }

        private void button_Browse_Click(object sender, RoutedEventArgs e)
        {
            FolderBrowserDialog FBD = new FolderBrowserDialog();

            // An empty or missing path is not passed on, so the browser opens at its own default
            // location.
            if (Directory.Exists(this.ChosenDirectory))
            {
                FBD.SelectedPath = this.ChosenDirectory;
            }

            if (FBD.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                this.ChosenDirectory = FBD.SelectedPath;
            }
        }

        private void button_OK_Click(object sender, RoutedEventArgs e)
        {
            // An empty value is accepted so the user can clear an existing setting, as the message
            // below explains.
            if (this.ChosenDirectory == "" || Directory.Exists(this.ChosenDirectory))
            {
                this.DialogResult = true;
                this.Close();
            }
            else
            {
                System.Windows.MessageBox.Show("The chosen directory does not exist, please select one that does (or clear the text box to unset the existing value).");
            }
        }

        private void button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
