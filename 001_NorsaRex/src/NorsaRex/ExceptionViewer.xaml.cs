/*
 * Turns an exception and its chain of inner exceptions into one text report and stores it in
 * ExceptionInfo for display. ReadException must be called to fill the report, and the button only
 * closes the window.
 */
using System;
using System.Windows;

namespace NorsaRex
{
    /// <summary>
    /// Interaction logic for ExceptionViewer.xaml
    /// </summary>
    public partial class ExceptionViewer : Window
    {
        public static DependencyProperty ExceptionInfoProperty = DependencyProperty.Register("ExceptionInfo", typeof(string), typeof(ExceptionViewer), new UIPropertyMetadata(""));

        public string ExceptionInfo
        {
            get { return (string)this.GetValue(ExceptionInfoProperty); }
            set { this.SetValue(ExceptionInfoProperty, value); }
        }

        public ExceptionViewer()
        {
            this.InitializeComponent();
        }

        public void ReadException(Exception a_exception)
        {
            string l_exceptionReport = "";

            Exception subEx = a_exception;

            // The loop walks from the outermost to the innermost exception. For example, an
            // exception with one inner exception gives two message and stack-trace blocks, joined
            // by a single "->Inside that:" marker.
            while (subEx != null)
            {
                l_exceptionReport += subEx.Message;
                l_exceptionReport += Environment.NewLine;

                l_exceptionReport += "Stack Trace:" + Environment.NewLine;
                // A null stack trace, as on an exception that was never thrown, is treated as
                // empty. A fixed directory prefix is removed from file paths in the frames.
                l_exceptionReport += (subEx.StackTrace ?? "").Replace(@"D:\Projects\JALTEVO_Tools\JALTEVO Portal\", "");

                subEx = subEx.InnerException;

                // The separator is added only when another level follows, so the report never ends
                // with a dangling marker.
                if (subEx != null)
                {
                    l_exceptionReport += Environment.NewLine + Environment.NewLine + "->Inside that:" + Environment.NewLine;
                }
            }

            this.ExceptionInfo = l_exceptionReport;
        }

        private void button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
