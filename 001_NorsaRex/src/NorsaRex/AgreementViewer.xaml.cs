/*
 * Shows an agreement stored as an RTF file in a read-only rich text box and records the user's
 * choice in DialogResult. Set AgreementFile before the window loads, because Window_Loaded reads
 * it then and throws if it is empty or names no existing file. The scroll handler keeps
 * ScrolledToBottom in step with the viewer's position. Accept sets DialogResult to true. Decline
 * and OK only close the window, so Window_Closing asks the user to confirm declining unless
 * ViewMode is set or the agreement never loaded.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace NorsaRex
{
    /// <summary>
    /// Interaction logic for AgreementViewer.xaml
    /// </summary>
    public partial class AgreementViewer : Window
    {
        /// <summary>
        /// The empty default means no file has been set, and Window_Loaded rejects it.
        /// </summary>
        public static readonly DependencyProperty AgreementFileProperty = DependencyProperty.Register("AgreementFile", typeof(string), typeof(AgreementViewer), new UIPropertyMetadata(""));
        public static readonly DependencyProperty ScrolledToBottomProperty = DependencyProperty.Register("ScrolledToBottom", typeof(bool), typeof(AgreementViewer), new UIPropertyMetadata(false));
        public static readonly DependencyProperty AgreedProperty = DependencyProperty.Register("Agreed", typeof(bool), typeof(AgreementViewer), new UIPropertyMetadata(false));
        public static readonly DependencyProperty ViewModeProperty = DependencyProperty.Register("ViewMode", typeof(bool), typeof(AgreementViewer), new UIPropertyMetadata(false));

        /// <summary>
        /// Set only after the document has been loaded, so Window_Closing never asks about an
        /// agreement that was not shown.
        /// </summary>
        bool m_bLoaded = false;

        public string AgreementFile
        {
            get { return (string)this.GetValue(AgreementFileProperty);  }
            set { this.SetValue( AgreementFileProperty, value);  }
        }

        public bool ScrolledToBottom
        {
            get { return (bool)this.GetValue(ScrolledToBottomProperty); }
            set { this.SetValue(ScrolledToBottomProperty, value); }
        }

        public bool Agreed
        {
            get { return (bool)this.GetValue(AgreedProperty); }
            set { this.SetValue(AgreedProperty, value); }
        }

        public bool ViewMode
        {
            get { return (bool)this.GetValue(ViewModeProperty); }
            set { this.SetValue(ViewModeProperty, value); }
        }

        public AgreementViewer()
        {
            this.InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // A null path skips this test and falls to the "does not exist" branch, because
            // File.Exists returns false for null.
            if (this.AgreementFile == "")
            {
                throw new Exception("No agreement file specified!");
            }
            else if (File.Exists(this.AgreementFile))
            {
                // The range covers the whole document, so Load replaces any existing content
                // rather than appending to it.
                TextRange textrange = new TextRange(this.richTextBox_Main.Document.ContentStart, this.richTextBox_Main.Document.ContentEnd);

                using ( FileStream fileStream = new FileStream(this.AgreementFile, FileMode.Open, FileAccess.Read))
                {
                    textrange.Load(fileStream, DataFormats.Rtf);
                }

                // The text becomes read-only only after loading, because Load writes into the
                // document.
                this.richTextBox_Main.IsReadOnly = true;
                this.ScrolledToBottom = false;
                this.m_bLoaded = true;
            }
            else
            {
                throw new Exception("The agreement file specified does not exist!");
            }
        }

        private void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            ScrollViewer sv = (ScrollViewer)sender;

            // The values must match exactly. When the content fits without scrolling, both are 0,
            // so it counts as scrolled to the bottom.
            if (sv.VerticalOffset == sv.ScrollableHeight)
            {
                this.ScrolledToBottom = true;
            }
            else
            {
                this.ScrolledToBottom = false;
            }
        }

        private void button_ok_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void button_accept_Click(object sender, RoutedEventArgs e)
        {
            // DialogResult is set before Close so Window_Closing sees true and skips the decline
            // prompt.
            this.DialogResult = true;
            this.Close();
        }

        private void button_decline_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // DialogResult is a nullable bool, so both an unset (null) result and false trigger
            // the prompt. For example, Decline leaves it null and gets here.
            if (this.m_bLoaded && !this.ViewMode && this.DialogResult != true)
            {
                MessageBoxResult result = MessageBox.Show("Declining this agreement will prevent you from being able to play this game.  Are you sure you wish to decline?", "Warning!", MessageBoxButton.YesNo);
                if (result == MessageBoxResult.Yes)
                {
                    this.DialogResult = false;
                }
                else
                {
                    // Answering No cancels the close and keeps the agreement open.
                    e.Cancel = true;
                }
            }
        }
    }
}
