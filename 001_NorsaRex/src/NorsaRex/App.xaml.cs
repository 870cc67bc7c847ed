using NorsaRex.View;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Xml;

namespace NorsaRex
{
    public partial class App : IDisposable
    {
        Mutex m_primaryMutex;
        private bool m_bHasHandle;

        #region IDisposable Members
        protected virtual void Dispose(bool a_dispose)
        {
            if (a_dispose)
            {
                m_primaryMutex.Close();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        /// <summary>
        /// I don't know why, but we have to add a handler for "startup" and do all the work there instead of in the constructor.
        /// If we don't, when it calls the Application_Exit handler, we lose the private class members.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Handle any uncaught managed errors here... no matter what.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            try
            {
                // Relative paths resolve against the executable's folder no matter where the
                // process was started from.
                Directory.SetCurrentDirectory(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));

                #region Setup logging
                string commonAppDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

                string portalLogPath = @"\Contoso Studio\JALTEVO Portal\Portal.log";
                // CommonApplicationData is shared by all users, so every account logs to the same
                // file.
                Logger.LogFilePath = commonAppDataFolder + portalLogPath;
                Logger.StartLogging();
                Logger.Log("Starting JALTEVO Portal application.");
                #endregion Setup logging

                #region Single Instance Verification
                // Using a mutex lock is one of the most reliable ways to verify only 1 instance of a program is running
                // Some other things that look like they should work (like System.Diagnostics.Process.GetProcessesByName()) have
                // clandestinely failed periodically
                string mutexName = "Global\\{" + "NorsaRex" + "}";
                // The mutex is created unowned; ownership comes only from WaitOne below. The
                // "Global\" prefix makes the name shared across all sessions on the machine.
                m_primaryMutex = new Mutex(false, mutexName);

                // This mutex grants full control to the local Everyone group users.  Shouldn't be any problems with running as an admin account (or standard)
                MutexAccessRule allowEveryoneRule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow);
                MutexSecurity mSec = new MutexSecurity();
                mSec.AddAccessRule(allowEveryoneRule);
                m_primaryMutex.SetAccessControl(mSec);

                try
                {
                    try
                    {
                        // The wait gives up after five seconds if another instance holds the
                        // mutex. The TimeoutException thrown below is caught by the outer catch,
                        // which shows the conflict message and shuts down.
                        m_bHasHandle = m_primaryMutex.WaitOne(5000, false);

                        if (m_bHasHandle == false)
                        {
                            throw new TimeoutException("Timeout waiting for exclusive access");
                        }
                    }
                    // There is a theoretically impossible catastrophic backup scenario that can arise where the mutex state is not determinant.
                    // We're going to catch this exception
                    catch (AbandonedMutexException)
                    {
                        // An abandoned mutex means the previous holder exited without releasing
                        // it, but the wait still grants ownership. The flag must be set so
                        // Application_Exit releases it.
                        m_bHasHandle = true;
                    }

                    // Get the version...
                    try
                    {
                        // Errors from runPortal are handled here so they appear as a plain
                        // message. Otherwise they would reach the outer catch and be reported as
                        // another running instance.
                        runPortal();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                    }
                }
                // To get to this state, there's a race condition having to do with trying to start another app immediately after the current one, and not giving enough GPU time to 
                // completely close/abort the other app instance.  0 CPU is being used when this occurs.  Subsequent tries to start the app when the previous process is fully gone does not
                // stimulate the problem.
                catch (Exception)
                {
                    MessageBox.Show("There's an conflict of running applications.  Another instance of the JALTEVO Portal appears to be running.  Only one instance is allowed at a time.", "Error");
                    Shutdown();
                    return;
                }
                #endregion Single Instance Verification
            }
            catch (Exception ex)
            {
                // This catches failures outside the instance check, such as logging setup or mutex
                // security, and shows full details.
                ExceptionViewer viewer = new ExceptionViewer();
                viewer.ReadException(ex);
                viewer.ShowDialog();
            }
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var ex = e.ExceptionObject as Exception;
            if (ex != null)
            {
                ExceptionViewer viewer = new ExceptionViewer();
                viewer.ReadException(ex);
                viewer.ShowDialog();
            }
        }



        /// <summary>
        /// This method is written as if the exceptions that it can throw are acceptable errors and defines the message displayed to the
        /// user.  All other exceptions to withing this method that are not anticipated in the code still cannot be reasonably anticipated.
        /// </summary>
        private void runPortal()
        {
            bool checkVersion = true;
            var strVersion = "1.0.0.0";
            var strRemoteVersion = "1.0.0.0";

            try
            {
                var versionKey = @"SOFTWARE\Piranha Games\JALTEVO Portal\Install";
                var versionSubKey = @"VERSION";

                var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(versionKey);

                if (key == null)
                {
                    throw new Exception("Unable to locate registry key.");
                }

                // If the VERSION value is absent, strVersion becomes null and the parse below
                // fails.
                strVersion = (string)key.GetValue(versionSubKey);
                key.Close();

                // Get the Version.wxi that has the details on the version
                const string versionLocation = "https://patcher.contoso.example/portal/Version.wxi";
                var doc = new XmlDocument();
                // With no resolver, loading does not fetch external DTDs or entities referenced by
                // the document.
                doc.XmlResolver = null;
                doc.Load(versionLocation);

                strRemoteVersion = (doc.SelectSingleNode("Include").SelectSingleNode("processing-instruction('define')")
                                    as XmlProcessingInstruction).Value.Split('=')[1].Replace("\"", "").Trim();

                Version localVersion;
                Version remoteVersion;

                // If either string fails to parse, the general catch shows the message and the
                // portal still opens, since checkVersion stays true.
                if (Version.TryParse(strVersion, out localVersion) && Version.TryParse(strRemoteVersion, out remoteVersion))
                {
                    if (localVersion < remoteVersion)
                    {
                        var rslt = MessageBox.Show(
                            "A newer version of the Portal is available." + Environment.NewLine + Environment.NewLine + "Your version: " +
                            strVersion + Environment.NewLine + "Remote version: " + strRemoteVersion + Environment.NewLine +
                            Environment.NewLine + "Would you like to update now?" + Environment.NewLine +
                            "(This operation will require administrator access)", "Update?", MessageBoxButton.YesNo);

                        if (rslt == MessageBoxResult.Yes)
                        {
                            // Shutdown does not stop this method at once, so clearing the flag
                            // keeps the portal window from opening while the installer takes over.
                            checkVersion = false;
                            new Process
                            {
                                StartInfo =
                                {
                                    UseShellExecute = true,
                                    CreateNoWindow = false,
                                    FileName = "msiexec.exe",
                                    Arguments = " /package https://patcher.contoso.example/portal/NorsaRex_Installer.msi /passive UPDATING_AUTOMATICALLY=1"
                                }
                            }.Start();

                            Application.Current.Shutdown();
                        }
                    }
                }
                else
                {
                    throw new Exception("Could not parse version numbers.");
                }
            }
            catch (System.Net.WebException wex)
            {
                MessageBox.Show(
                    "Caught an exception trying to do version check.  This is most likely due to an internet connectivity problem.  Since this application requires an active internet connection, it will now exit." +
                    Environment.NewLine + Environment.NewLine + wex.Message);
                // Clearing the flag keeps the portal window from opening after Shutdown returns.
                checkVersion = false;
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Caught an exception trying to do version check:" + Environment.NewLine + Environment.NewLine + ex.Message);
            }

            try
            {
                if (checkVersion)
                {
                    PortalView portal = new PortalView();
                    portal.Show();
                }
            }
            catch (Exception inner)
            {
                ExceptionViewer viewer = new ExceptionViewer();
                viewer.ReadException(inner);
                viewer.ShowDialog();
                Application.Current.Shutdown();
            }
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            // ReleaseMutex throws unless the calling thread owns the mutex, so it is called only
            // when the wait succeeded. Startup and Exit both run on the dispatcher thread, which
            // keeps ownership on the same thread.
            if (m_bHasHandle)
            {
                m_primaryMutex.ReleaseMutex();
            }

            Logger.Log("Closing JALTEVO Portal application." + Environment.NewLine);
        }
    }
}
