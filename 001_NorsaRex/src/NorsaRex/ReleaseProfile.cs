/*
 * Holds one release profile for the launcher UI. The XML constructor reads the title, thumbnails,
 * source, remote path and installer path from a node, probes an optional server-status URL, and
 * then calls Initialize. Initialize checks the required values, fetches locked_status.txt to
 * decide whether the release is available, builds three commands, and ends with
 * DetermineGameState. DetermineGameState finds the local game directory, compares the local and
 * remote versions, and sets GameState, BaseGamePath, LocalVersion and RequiresUAC. Install, Play
 * and the directory helpers then read those values, so BaseGamePath means something only after a
 * game directory has been found.
 */
using PatchUtil;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Markup;
using System.Xml;
using WpfUtil;

namespace NorsaRex
{
    /// <summary>
    /// Each setter with a backing field calls OnPropertyChanged with its own name. It does this
    /// even when the new value equals the old one, so bound views refresh on every assignment.
    /// </summary>
    public class ReleaseProfile : Notifier
    {
        private string m_title = "";
        /// <summary>
        /// Starts as Unavailable. Within this class, only Initialize (on a locked reply) and
        /// DetermineGameState replace it.
        /// </summary>
        private EGameState m_gameState = EGameState.EGameState_Unavailable;
        private int m_iProgress = -1;
        private string m_mainStatusText = "";
        private string m_subStatusText = "";
        private string m_baseRemotePath = "";
        private string m_baseGamePath = "";
        private string m_installerLocation = "";
        /// <summary>
        /// Stays Unknown when the status location is empty, when the status request fails, or when
        /// the serverstatusurl node or its attribute is missing.
        /// </summary>
        private EServerStatus m_serverStatus = EServerStatus.eServerStatus_Unknown;

        public string Title
        {
            get { return m_title; }
            set
            {
                m_title = value;
                OnPropertyChanged("Title");
            }
        }
        /// <summary>
        /// The parameterless constructor sets this to eInvalidTarget, and the XML constructor
        /// derives it from InternalName. The cache, save and temp directory lookups are keyed on
        /// it.
        /// </summary>
        public EPatchTarget PatchTarget
        { get; set; }
        public string InternalName
        { get; set; }
        public Uri ThumbnailUri
        { get; set; }
        public Uri DisabledThumbnailUri
        { get; set; }

        private Uri m_source;
        public Uri Source
        {
            get { return m_source; }
            set
            {
                m_source = value;
                OnPropertyChanged("Source");
            }
        }

        private bool m_bIsReleaseAvailable;
        public bool IsReleaseAvailable
        {
            get { return m_bIsReleaseAvailable; }
            set
            {
                m_bIsReleaseAvailable = value;
                OnPropertyChanged("IsReleaseAvailable");
            }
        }

        private bool m_bIsSelected;
        public bool IsSelected
        {
            get { return m_bIsSelected; }
            set
            {
                m_bIsSelected = value;
                OnPropertyChanged("IsSelected");
            }
        }

        public EGameState GameState
        {
            get { return m_gameState; }
            set
            {
                m_gameState = value;
                OnPropertyChanged("GameState");
            }
        }

        public int Progress
        {
            get { return m_iProgress; }
            set
            {
                m_iProgress = value;
                OnPropertyChanged("Progress");
            }
        }

        public string MainStatusText
        {
            get { return m_mainStatusText; }
            set
            {
                m_mainStatusText = value;
                OnPropertyChanged("MainStatusText");
            }
        }

        public string SubStatusText
        {
            get { return m_subStatusText; }
            set
            {
                m_subStatusText = value;
                OnPropertyChanged("SubStatusText");
            }
        }

        public string BaseRemotePath
        {
            get { return m_baseRemotePath; }
            set
            {
                m_baseRemotePath = value;
                OnPropertyChanged("BaseRemotePath");
            }
        }

        private bool m_bIsBusy;
        public bool IsBusy
        {
            get { return m_bIsBusy; }
            set
            {
                m_bIsBusy = value;
                OnPropertyChanged("IsBusy");
            }
        }

        private bool m_bRequiresUAC;
        public bool RequiresUAC
        {
            get { return m_bRequiresUAC; }
            set
            {
                m_bRequiresUAC = value;
                OnPropertyChanged("RequiresUAC");
            }
        }

        public string BaseGamePath
        {
            get { return m_baseGamePath; }
            set
            {
                m_baseGamePath = value;
                OnPropertyChanged("BaseGamePath");
            }
        }

        public string InstallerLocation
        {
            get { return m_installerLocation; }
            set
            {
                m_installerLocation = value;
                OnPropertyChanged("InstallerLocation");
            }
        }

        public EServerStatus ServerStatus
        {
            get { return m_serverStatus; }
            set
            {
                m_serverStatus = value;
                OnPropertyChanged("ServerStatus");
            }
        }

        #region Useful Properties

        /// <summary>
        /// Returns the disabled thumbnail whenever the release is not available. It raises no
        /// change notification of its own when IsReleaseAvailable changes.
        /// </summary>
        public Uri ProfileIconUri
        {
            get
            {
                if (IsReleaseAvailable == false) // default to enabled
                    return DisabledThumbnailUri;
                else
                    return ThumbnailUri;
            }
        }

        /// <summary>
        /// DetermineGameState sets this to the version it compared against the remote one. It stays
        /// 0 until a comparison succeeds.
        /// </summary>
        public int LocalVersion { get; set; }
        /// <summary>
        /// Play passes this verbatim as the argument string when it starts the client. The XML
        /// constructor sets it to empty.
        /// </summary>
        public string CommandLineArgs { get; set; }

        #endregion // Useful Properties




        #region Commands - GUI

        /// <summary>
        /// Initialize assigns the repair, cache-dir and save-dir commands. ClickCommand and
        /// InstallPatchPlayCommand are never assigned in this class.
        /// </summary>
        private RelayCommand m_RunRepairToolCommand;
        public RelayCommand RunRepairToolCommand
        {
            get { return m_RunRepairToolCommand; }
            set
            {
                m_RunRepairToolCommand = value;
                OnPropertyChanged("RunRepairToolCommand");
            }
        }

        private RelayCommand m_SetCacheDirCommand;
        public RelayCommand SetCacheDirCommand
        {
            get { return m_SetCacheDirCommand; }
            set
            {
                m_SetCacheDirCommand = value;
                OnPropertyChanged("SetCacheDirCommand");
            }
        }

        private RelayCommand m_OpenSaveDirCommand;
        public RelayCommand OpenSaveDirCommand
        {
            get { return m_OpenSaveDirCommand; }
            set
            {
                m_OpenSaveDirCommand = value;
                OnPropertyChanged("OpenSaveDirCommand");
            }
        }

        private RelayCommand m_ClickCommand;
        public RelayCommand ClickCommand
        {
            get { return m_ClickCommand; }
            set
            {
                m_ClickCommand = value;
                OnPropertyChanged("ClickCommand");
            }
        }

        private RelayCommand m_installPatchPlayCommand;
        public RelayCommand InstallPatchPlayCommand
        {
            get { return m_installPatchPlayCommand; }
            set
            {
                m_installPatchPlayCommand = value;
                OnPropertyChanged("InstallPatchPlayCommand");
            }
        }

        #endregion

        #region Profile Stuff

        /// <summary>
        /// Does not call Initialize, so the caller must set Source, BaseRemotePath and ThumbnailUri
        /// and then call Initialize itself.
        /// </summary>
        public ReleaseProfile()
        {
            PatchTarget = EPatchTarget.eInvalidTarget;
        }

        /// <summary>
        /// The title, baseremotepath and installer reads have no guard. A missing node or attribute
        /// there throws a NullReferenceException instead of the wrapped messages used for the
        /// thumbnails and source.
        /// </summary>
        public ReleaseProfile(XmlNode a_profileNode, string a_internalName)
        {
            InternalName = a_internalName;
            this.CommandLineArgs = "";

            this.Title = a_profileNode.Attributes["title"].Value;

            try
            {
                // SelectSingleNode returns null for a missing child, so a missing element or
                // source attribute throws inside the try. It is then rethrown with the original as
                // the inner exception.
                string thumbnailUrl = a_profileNode.SelectSingleNode("thumbnail").Attributes["source"].Value;
                ThumbnailUri = PatchUtilities.MakeUri(thumbnailUrl);
            }
            catch(Exception e)
            {
                throw new Exception("Error fetching thumbnail image.", e);
            }

            try
            {
                // The disabled thumbnail is required too. Its failure reuses the enabled
                // thumbnail's message, so only the inner exception tells the two apart.
                string disabledThumbnailUrl = a_profileNode.SelectSingleNode("disabledthumbnail").Attributes["source"].Value;
                DisabledThumbnailUri = PatchUtilities.MakeUri(disabledThumbnailUrl);
            }
            catch (Exception e)
            {
                throw new Exception("Error fetching thumbnail image.", e);
            }

            try
            {
                string sourceUrl = a_profileNode.SelectSingleNode("url").Attributes["source"].Value.ToString();
                Source = PatchUtilities.MakeUri(sourceUrl);
            }
            catch (Exception e)
            {
                throw new Exception("Error fetching source url.", e);
            }

            var baseRemotePathNode = a_profileNode.SelectSingleNode("baseremotepath");
            BaseRemotePath = baseRemotePathNode.Attributes["location"].Value;

            var installerNode = a_profileNode.SelectSingleNode("installer");
            InstallerLocation = installerNode.Attributes["location"].Value;

            // The outer try makes the whole serverstatusurl node optional: a missing node or
            // attribute is swallowed here, and ServerStatus keeps its initial Unknown.
            try
            {
                string serverUrl = a_profileNode.SelectSingleNode("serverstatusurl").Attributes["location"].Value;

                if (serverUrl == "")
                {
                    ServerStatus = EServerStatus.eServerStatus_Unknown;
                }
                else
                {
                    // NoCacheNoStore makes each construction fetch a fresh status instead of a
                    // cached reply. The request runs synchronously, so the constructor blocks
                    // until it finishes or fails.
                    WebClient webClient = new PatchUtil.CustomWebClient(15000);
                    webClient.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);

                    try
                    {
                        string serverStatus = webClient.DownloadString(serverUrl);

                        // Only the exact body "1" counts as online. Any other reply, including
                        // "1\n" or " 1", gives Unavailable.
                        if (serverStatus == "1")
                        {
                            ServerStatus = EServerStatus.eServerStatus_Online;
                        }
                        else
                        {
                            ServerStatus = EServerStatus.eServerStatus_Unavailable;
                        }
                    } 
                    catch (Exception)
                    {
                        // fail silently, we don't have to tell the user that the server status check failed.
                        ServerStatus = EServerStatus.eServerStatus_Unknown;
                    }
                }
            } 
            catch (Exception)
            {
                //fail silently
            }

            // Computed before Initialize because DetermineGameState, which Initialize calls, uses
            // PatchTarget to locate the game directory.
            PatchTarget = PatchUtilities.GetPatchTargetFromString(InternalName);

            // Initialize performs blocking network calls, so constructing a profile waits for the
            // lock status and, for an available release, the remote version as well.
            this.Initialize();
        }

        /// <summary>
        /// The checks run in this order, so when several values are missing, the Source message is
        /// the one thrown. The three commands are replaced on every call.
        /// </summary>
        public void Initialize()
        {
            if (this.Source == null)
                throw new Exception("Called Initilize() before setting the source Uri!");

            if (String.IsNullOrEmpty(this.BaseRemotePath))
                throw new Exception("Called Initilize() before setting the base remote path!");

            if (this.ThumbnailUri == null)
                throw new Exception("Called Initilize() before setting the thumbnail Uri!");

            try
            {
                // A reply other than exactly "open" marks the release Unavailable and, like any
                // failure to fetch, including a bad Uri or an error that .Result wraps in an
                // AggregateException, leaves it not available, so DetermineGameState returns
                // without touching GameState.
                Uri theUri = new Uri(this.BaseRemotePath + "locked_status.txt");
                // The file name is appended without a separator, so BaseRemotePath must already
                // end with a slash.
                string lockStatusUrl = this.BaseRemotePath + "locked_status.txt";
                using (HttpClient client = new HttpClient())
                {
                    // .Result blocks the calling thread until the body arrives. The comparison is
                    // exact and case-sensitive, so "Open" or "open\n" counts as locked.
                    if (client.GetStringAsync(lockStatusUrl).Result != "open")
                    {
                        this.GameState = EGameState.EGameState_Unavailable;
                    }
                    else
                    {
                        this.IsReleaseAvailable = true;
                    }
                }
            }
            catch (Exception)
            {
                this.IsReleaseAvailable = false;
            }

            // The commands are built after the lock check, so they exist even for a locked
            // release.
            RunRepairToolCommand = new RelayCommand(delegate (object param)
            {
                RunRepairTool();
            });

            SetCacheDirCommand = new RelayCommand(delegate (object param)
            {
                SetCacheDir();
            });

            OpenSaveDirCommand = new RelayCommand(delegate (object param)
            {
                OpenSaveDir();
            });

            // Called last so that IsReleaseAvailable is already settled when it decides whether to
            // look for the game.
            this.DetermineGameState();
        }

        /// <summary>
        /// Looks for the repair tool in the current working directory, not necessarily the
        /// launcher's own folder, and passes target=&lt;InternalName&gt;. UseShellExecute is
        /// required for the runas verb to request elevation. A declined prompt or a missing
        /// executable throws and is reported in a message box.
        /// </summary>
        public void RunRepairTool()
        {
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = Directory.GetCurrentDirectory() + @"\JALTEVORepairTool.exe";
                startInfo.Arguments = "target=" + this.InternalName;
                startInfo.UseShellExecute = true;
                startInfo.Verb = "runas";

                Process process = new Process();
                process.StartInfo = startInfo;
                process.Start();
            }
            catch (Exception e)
            {
                MessageBox.Show("The Repair Tool failed to start.  Exception information:" + Environment.NewLine + Environment.NewLine + e.Message, "Trouble");
            }
        }

        /// <summary>
        /// Pre-fills the prompt only when the stored cache directory exists on disk. ShowDialog
        /// returns a nullable bool, and both null and false mean cancel, which leaves the stored
        /// setting unchanged.
        /// </summary>
        public void SetCacheDir()
        {
            DirectoryPrompt prompt = new DirectoryPrompt();
            prompt.Description = "The patch cache is a location in which you can place pre-downloaded patch files for the patching process to avoid having the patcher download them.  This can be handy if you wish to download the patch files externally.  If the patcher needs files that aren't found here, it will download them normally.";

            string currentCacheDir = PatchUtilities.GetPatchCacheDir(this.PatchTarget);
            if (Directory.Exists(currentCacheDir))
                prompt.ChosenDirectory = currentCacheDir;

            var result = prompt.ShowDialog();
            if (result == null || result == false)               
                return;
            
            string chosenDir = prompt.ChosenDirectory;
            // The chosen directory is stored as given; no existence check is made here.
            PatchUtilities.SetPatchCacheDir(this.PatchTarget, chosenDir);
        }

        public void OpenSaveDir()
        {
            // OutOfDate and UpToDate pass the guard. BaseGamePath is set for both, because
            // DetermineGameState assigns it before choosing either state.
            if (this.GameState == EGameState.EGameState_NotPresent || this.GameState == EGameState.EGameState_Unavailable)
            {
                MessageBox.Show("Game is not present, no save directory available!");
                return;
            }

            // Appending "." names the directory itself only when GetSaveDir returns a path ending
            // in a separator, e.g. "...\Saves\" + "." opens Saves.
            Process.Start(new ProcessStartInfo(PatchUtilities.GetSaveDir(this.BaseGamePath, this.PatchTarget) + "."));
        }

        public void OpenLatestPatcherLog()
        {
            if (this.GameState == EGameState.EGameState_NotPresent || this.GameState == EGameState.EGameState_Unavailable)
            {
                MessageBox.Show("Game is not present, no logs available!");
                return;
            }

            // Built under the save directory by plain concatenation, so it relies on the same
            // trailing separator as OpenSaveDir.
            string patcherLogFilePath = PatchUtilities.GetSaveDir(this.BaseGamePath, this.PatchTarget) + "Patcher\\PatcherLogs\\GamePatcher_log.txt";
            
            if (File.Exists(patcherLogFilePath))
            {
                Process.Start(new ProcessStartInfo(patcherLogFilePath));
            }
            else
            {
                MessageBox.Show("Couldn't find a patcher log file.");
            }
        }

        /// <summary>
        /// Runs msiexec on InstallerLocation with its full UI (/qf) and blocks until it exits. Only
        /// exit code 0 returns true, so a cancelled or failed install returns false. A failure to
        /// start msiexec itself is not caught here.
        /// </summary>
        public bool Install()
        {
            Process proc = new Process();

            proc.StartInfo.UseShellExecute = true;
            proc.StartInfo.CreateNoWindow = false;

            proc.StartInfo.FileName = "msiexec.exe";            
            // The quotes keep a path containing spaces as a single argument.
            proc.StartInfo.Arguments = " /package \"" + this.InstallerLocation + "\" /qf";
                        
            proc.Start();
            proc.WaitForExit();

            // Refreshed before the exit code is checked, so callers see the new state even after a
            // failed install. This does nothing for a release that is not available.
            DetermineGameState();

            if (proc.ExitCode == 0)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Builds the client path by appending to BaseGamePath, which must end with a separator.
        /// The 64-bit path has no existence check, so a missing client surfaces as the wrapped
        /// launch exception. The 32-bit path is checked first: with a_bRun64Bit false and no 32-bit
        /// client, it shows a message and returns false.
        /// </summary>
        public bool Play(bool a_bRun64Bit)
        {
            string process = BaseGamePath;

            if (a_bRun64Bit)
                process += "Bin64\\JALTEVOClient.exe";
            else
            {
                process += "Bin32\\JALTEVOClient.exe";

                if(!File.Exists(process))
                {
                    MessageBox.Show("MechWarrior Online no longer supports 32-bit operating systems.");
                    return false;
                }
            }

            // CommandLineArgs is passed as one argument string; an empty string starts the client
            // with no arguments.
            ProcessStartInfo startInfo = new ProcessStartInfo(process, this.CommandLineArgs);

            try
            {
                Process.Start(startInfo);
            }
            catch (Exception e)
            {
                // Rethrown with the executable path and the original message, keeping the original
                // as the inner exception.
                throw new Exception(String.Format("Failed to launch {0} - {1}", process, e.Message), e);
            }

            return true;
        }

        public void DetermineGameState()
        {
            // A release that is locked, or whose lock status could not be fetched, keeps its current
            // state and is not logged.
            if (!this.IsReleaseAvailable)
            {
                return;
            }

            Logger.Log("Determining game state for " + InternalName);

            // Stays empty when no game directory is found, and also when GetBaseGameDir throws.
            // Both cases are logged and then treated as not present.
            string gameDirPath = "";

            try
            {
                gameDirPath = PatchUtilities.GetBaseGameDir(PatchTarget);
                if (string.IsNullOrWhiteSpace(gameDirPath))
                {
                    Logger.Log(String.Format("Could not determine base game dir for {0}.  But it should have...", InternalName));
                }
            }
            catch (Exception e)
            {
                Logger.Log("Caught an exception in DetermineGameState(): " + e.Message);
            }

            if (String.IsNullOrEmpty(gameDirPath))
            {
                // Not present forces RequiresUAC to true and leaves BaseGamePath and LocalVersion
                // at their previous values.
                GameState = EGameState.EGameState_NotPresent;
                this.RequiresUAC = true;
            }
            else
            {
                BaseGamePath = gameDirPath;

                // An exception from here on, including from the DLL read or the remote lookup, is
                // shown in a message box. GameState, RequiresUAC and LocalVersion keep their
                // previous values, but BaseGamePath has already been updated.
                try
                {
                    // -1 stands for an XML version that is missing or could not be read.
                    int localVersion = -1;
                    try
                    {
                        localVersion = PatchUtilities.GetLocalVersionFromXml(gameDirPath);
                    }
                    catch(Exception)
                    {
                        //fail silently
                    }
                                        
                    var localVersionFromDll = PatchUtilities.GetLocalVersionFromDll(gameDirPath);
                    // The DLL version wins whenever the two differ. For example, XML 120 with DLL
                    // 121 gives 121, and a missing XML (-1) with DLL 121 also gives 121.
                    if (localVersionFromDll != localVersion)
                    {
                        if (localVersion == -1)  // xml is missing
                        {
                            localVersion = localVersionFromDll;
                        }
                        else // follow dll version
                        {
                            localVersion = localVersionFromDll;
                        }
                    }


                    var baseRemotePathString = this.BaseRemotePath;
                    
                    // For the stage target, when the stage inventory file is absent, the remote
                    // version is read from the production path instead. The Replace changes
                    // nothing unless BaseRemotePath contains the exact, case-sensitive
                    // "/patch/Stage/" segment.
                    if (this.PatchTarget == EPatchTarget.eStage)
                    {
                        // The stage server doesn't really have its own version.  It just follows the xml version being sent by the production server.
                        if (!PatchUtilities.DoesUrlExist(baseRemotePathString + "/frontend/FrontendPatchInventory.txt"))
                        {
                            baseRemotePathString = baseRemotePathString.Replace("/patch/Stage/", "/patch/Production/");
                        }
                    }

                    var remoteVersion = PatchUtilities.GetLatestRemoteVersion(baseRemotePathString);

                    // The match must be exact, so a local version newer than the remote one also
                    // counts as out of date.
                    if (localVersion == remoteVersion)
                    {
                        this.RequiresUAC = false;
                        GameState = EGameState.EGameState_UpToDate;
                    }                        
                    else
                    {   
                        GameState = EGameState.EGameState_OutOfDate;
                        // Only this branch probes write access; an up-to-date game always reports
                        // that no elevation is needed.
                        this.RequiresUAC = needsElevation();
                    }

                    // Stored only after the remote comparison succeeds.
                    this.LocalVersion = localVersion;
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message);
                }
            }

            // Logs whatever state resulted. For an available release, Unavailable can appear here
            // only when the version check threw and the initial or earlier state remained.
            switch (GameState)
            {
                case EGameState.EGameState_NotPresent:
                    Logger.Log("Game state: Not present");
                    break;
                case EGameState.EGameState_OutOfDate:
                    Logger.Log("Game state: Out of date");
                    break;
                case EGameState.EGameState_Unavailable:
                    Logger.Log("Game state: Unavailable");
                    break;
                case EGameState.EGameState_UpToDate:
                    Logger.Log("Game state: Up to date");
                    break;
                default:
                    break;
            }

        }

        /// <summary>
        /// Tests for elevation by writing and deleting test.txt, first in BaseGamePath and then in
        /// the target's temp directory, creating either directory if it is absent. Only
        /// UnauthorizedAccessException means elevation is needed. Other IO errors propagate to
        /// DetermineGameState's catch, which shows them in a message box.
        /// </summary>
        private bool needsElevation()
        {
            bool bNeedsElevation = false;
            try
            {
                if (!Directory.Exists(this.BaseGamePath))
                {
                    Directory.CreateDirectory(this.BaseGamePath);
                }

                // try to write a file...I can't find a better way
                string testFilePath = this.BaseGamePath + "\\test.txt";
                // A leftover test file is removed first so the write starts from a clean state.
                if (File.Exists(testFilePath))
                {
                    File.Delete(testFilePath);
                }

                File.WriteAllText(testFilePath, "test");
                File.Delete(testFilePath);

                // try to write in the temp dir too
                string tempDir = PatchUtilities.GetTempDirectory(this.PatchTarget);

                if (!Directory.Exists(tempDir))
                {
                    Directory.CreateDirectory(tempDir);
                }

                // Unlike the game path, this is concatenated without a backslash, so
                // GetTempDirectory must return a path that ends with a separator.
                string testFilePath2 = tempDir + "test.txt";
                if (File.Exists(testFilePath2))
                {
                    File.Delete(testFilePath2);
                }

                File.WriteAllText(testFilePath2, "test");
                File.Delete(testFilePath2);
            }
            catch (UnauthorizedAccessException)
            {
                bNeedsElevation = true;
            }

            return bNeedsElevation;
        }


        #endregion // Profile Stuff
    }
}
