using PatchUtil;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Xml;
using WpfUtil;

namespace NorsaRex.View
{
    /// <summary>
    /// The portal's main window: a button for each release of the portal configuration, and the
    /// play area of the selected release.
    /// </summary>
    public partial class PortalView : Window
    {
        const string k_portalConfigUrl = "https://patcher.example/portal/portal_config.xml";

        /// <summary>
        /// The patch bot's pipe is there only once it has started, which for an elevated start
        /// waits on the user's answer to the prompt.
        /// </summary>
        const int k_patchBotTimeoutMS = 60000;

        public static readonly DependencyProperty SelectedProfileProperty = DependencyProperty.Register("SelectedProfile", typeof(ReleaseProfile), typeof(PortalView), new UIPropertyMetadata(null));

        public ReleaseProfile SelectedProfile
        {
            get { return (ReleaseProfile)this.GetValue(SelectedProfileProperty); }
            set { this.SetValue(SelectedProfileProperty, value); }
        }

        public List<ReleaseProfile> Profiles { get; private set; }

        /// <summary>
        /// PatchBot's mirror: it listens on PatchBotPipe and sends on PatcherPipe.
        /// </summary>
        private PipeMessenger m_pipeMessenger;
        private ReleaseProfile m_patchingProfile;

        /// <summary>
        /// Loads the releases here rather than on Loaded, so a failure reaches the code that opens
        /// the window.
        /// </summary>
        public PortalView()
        {
            Profiles = new List<ReleaseProfile>();

            XmlDocument configDoc = new XmlDocument();
            configDoc.Load(k_portalConfigUrl);
            foreach (XmlNode releaseNode in configDoc.SelectNodes("portal/releases/*"))
            {
                ReleaseProfile profile = new ReleaseProfile(releaseNode, releaseNode.Name);
                profile.ClickCommand = new RelayCommand(param => select(profile));
                profile.InstallPatchPlayCommand = new RelayCommand(param => installPatchPlay(profile));
                Profiles.Add(profile);
            }

            m_pipeMessenger = new PipeMessenger("PatchBotPipe", "PatcherPipe", pipeMessageHandler);

            this.InitializeComponent();
        }

        private void select(ReleaseProfile a_profile)
        {
            foreach (ReleaseProfile profile in Profiles)
            {
                profile.IsSelected = (profile == a_profile);
            }

            this.SelectedProfile = a_profile;
        }

        private void installPatchPlay(ReleaseProfile a_profile)
        {
            switch (a_profile.GameState)
            {
                case EGameState.EGameState_NotPresent:
                    a_profile.Install();
                    break;
                case EGameState.EGameState_UpToDate:
                    a_profile.Play(Environment.Is64BitOperatingSystem);
                    break;
                case EGameState.EGameState_OutOfDate:
                    patch(a_profile);
                    break;
            }
        }

        /// <summary>
        /// Starts the patch bot for the release and sends it the two messages it waits for. Its
        /// progress comes back through pipeMessageHandler.
        /// </summary>
        private void patch(ReleaseProfile a_profile)
        {
            a_profile.IsBusy = true;
            m_patchingProfile = a_profile;

            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo(AppDomain.CurrentDomain.BaseDirectory + "PatchBotNS.exe", a_profile.InternalName);
                // The patch bot finds xdelta3 in its working folder, which is the portal's.
                startInfo.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
                startInfo.UseShellExecute = true;
                if (a_profile.RequiresUAC)
                {
                    startInfo.Verb = "runas";
                }

                Process.Start(startInfo);
            }
            catch (Exception e)
            {
                MessageBox.Show("The patcher failed to start.  Exception information:" + Environment.NewLine + Environment.NewLine + e.Message, "Trouble");
                a_profile.IsBusy = false;
                return;
            }

            // Sending waits for the patch bot's pipe, so it is kept off the UI thread.
            Task.Run(() =>
            {
                try
                {
                    m_pipeMessenger.Send("PATCHER HANDSHAKE", k_patchBotTimeoutMS, false);
                    m_pipeMessenger.Send("PATCH_TARGET:" + a_profile.PatchTarget, k_patchBotTimeoutMS, false);
                }
                catch (Exception e)
                {
                    pipeMessageHandler(this, new PipeMessageEventArgs("Exception|The patcher did not answer." + Environment.NewLine + e.Explode()));
                }
            });
        }

        /// <summary>
        /// Pipe messages arrive off the UI thread, so they are handed to it.
        /// </summary>
        private void pipeMessageHandler(object a_sender, PipeMessageEventArgs a_args)
        {
            Dispatcher.BeginInvoke(new Action(() => onPatchBotMessage(a_args.Message.Trim())));
        }

        /// <summary>
        /// A state message reads "overall|patch%|operation|status|patch X of Y".
        /// </summary>
        private void onPatchBotMessage(string a_message)
        {
            ReleaseProfile profile = m_patchingProfile;
            if (profile == null)
            {
                return;
            }

            string[] parts = a_message.Split('|');
            if (a_message == "Complete" || a_message == "CompleteAndInvalid")
            {
                profile.DetermineGameState();
                profile.IsBusy = false;
            }
            else if (a_message.StartsWith("Exception|"))
            {
                MessageBox.Show(a_message.Substring("Exception|".Length), "Patching failed");
                profile.IsBusy = false;
            }
            else if (a_message == "Closing" || a_message == "Terminated")
            {
                profile.IsBusy = false;
            }
            else if (parts.Length == 5)
            {
                profile.Progress = Convert.ToInt32(parts[0]);
                profile.MainStatusText = parts[2];
                profile.SubStatusText = parts[3];
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // The patch bot stops its download and its work when told to quit.
            if (m_patchingProfile != null && m_patchingProfile.IsBusy)
            {
                m_pipeMessenger.Send("QUIT");
            }
        }
    }
}
