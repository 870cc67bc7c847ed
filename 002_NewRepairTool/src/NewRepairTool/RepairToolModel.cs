/*
 * WPF view model for a game-folder repair tool that compares installed files against a remote
 * manifest of MD5 hashes and then repairs them. On load it reads the patch target from the command
 * line, resolves the game folder and checks a remote maintenance flag. A scan runs on one
 * BackgroundWorker: it downloads the manifest, hashes every local file and merges both sides into
 * one FileHashList, which is handed back to the UI thread. A fix runs on a second worker. It
 * copies good files from other installs or downloads them, deletes orphans, and wipes chosen
 * user-data folders. Workers touch bound properties only through dispatcher-posted helpers, and
 * fix is accepted only after a scan has set ReadyToFix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using System.ComponentModel;
using System.Net;
using System.Net.Cache;
using System.IO;
using PatchUtil;
using WpfUtil;
using System.Security.Cryptography;

namespace NewRepairTool
{
	/// <summary>
	/// Exposes status text, enable flags and commands as dependency properties for binding. The
	/// commands are created in the constructor and forward to the private scan, fix, options, load
	/// and close handlers.
	/// </summary>
	public class RepairToolModel : DependencyObject, IDisposable
	{
		#region Public Properties

		public string Status_Main
		{
			get { return (string)GetValue(Status_MainProperty); }
			set { SetValue(Status_MainProperty, value); }
		}

		public string Status_Sub
		{
			get { return (string)GetValue(Status_SubProperty); }
			set { SetValue(Status_SubProperty, value); }
		}

		public string Status_Log
		{
			get { return (string)GetValue(Status_LogProperty); }
			set { SetValue(Status_LogProperty, value); }
		}

		public bool ControlsEnabled
		{
			get { return (bool)GetValue(ControlsEnabledProperty); }
			set { SetValue(ControlsEnabledProperty, value); }
		}

		public bool ReadyToFix
		{
			get { return (bool)GetValue(ReadyToFixProperty); }
			set { SetValue(ReadyToFixProperty, value); }
		}

		public bool ReadyToScan
		{
			get { return (bool)GetValue(ReadyToScanProperty); }
			set { SetValue(ReadyToScanProperty, value); }
		}

		/// <summary>
		/// Reads and writes the shared static option set directly instead of a dependency property.
		/// It is persisted with the other options when they are saved.
		/// </summary>
		public bool ClearLogBetweenSteps
		{
			get { return m_options.ClearLogBetweenSteps; }
			set { m_options.ClearLogBetweenSteps = value; }
		}

		public RelayCommand ScanCommand
		{
			get { return GetValue(ScanCommandProperty) as RelayCommand;	}
			set { SetValue(ScanCommandProperty, value); }
		}

		public RelayCommand FixCommand
		{
			get { return GetValue(FixCommandProperty) as RelayCommand;  }
			set { SetValue(FixCommandProperty, value); }
		}

		public RelayCommand OptionsCommand
		{
			get { return GetValue(OptionsCommandProperty) as RelayCommand; }
			set { SetValue(OptionsCommandProperty, value); }
		}

		public RelayCommand OnLoadedCommand
		{
			get { return GetValue(OnLoadedCommandProperty) as RelayCommand; }
			set { SetValue(OnLoadedCommandProperty, value); }
		}

		public RelayCommand OnClosingCommand
		{
			get { return GetValue(OnClosingCommandProperty) as RelayCommand; }
			set { SetValue(OnClosingCommandProperty, value); }
		}
		#endregion

		/// <summary>
		/// Used when the common application-data folder exists; the fallback in the constructor
		/// repeats the same name as a literal.
		/// </summary>
		const string k_optionsFileName = "JALTEVORepairTool.cfg";

		List<string> m_alternateInstalls = new List<string>();
		/// <summary>
		/// Static and set only by setTarget. Worker threads read it while scanning and fixing to
		/// pick the stage-specific URL fallbacks.
		/// </summary>
		static EPatchTarget m_patchTarget = EPatchTarget.eInvalidTarget;
		/// <summary>
		/// Assigned on the UI thread by setScanResults after a scan. fix passes it to the fix
		/// worker as the problem list.
		/// </summary>
		FileHashList m_hashList;
		string m_rootGameDir = "";
		string m_optionsFilePath = "";
		
		BackgroundWorker m_scanWorker = new BackgroundWorker();
		BackgroundWorker m_fixWorker = new BackgroundWorker();

		/// <summary>
		/// Static, so every instance shares it. options() replaces it after the dialog's OK, and
		/// each worker receives a GetThreadsafeOptions snapshot instead of this object.
		/// </summary>
		static OptionSet m_options = new OptionSet();

		#region DependencyProperty Definitions
		/// <summary>
		/// Defaults match the idle state: controls enabled, ready to scan, nothing yet to fix.
		/// </summary>
		private static readonly DependencyProperty Status_MainProperty = DependencyProperty.Register("Status_Main", typeof(string), typeof(RepairToolModel), new UIPropertyMetadata(""));
		private static readonly DependencyProperty Status_SubProperty = DependencyProperty.Register("Status_Sub", typeof(string), typeof(RepairToolModel), new UIPropertyMetadata(""));
		private static readonly DependencyProperty Status_LogProperty = DependencyProperty.Register("Status_Log", typeof(string), typeof(RepairToolModel), new UIPropertyMetadata(""));
		private static readonly DependencyProperty ControlsEnabledProperty = DependencyProperty.Register("ControlsEnabled", typeof(bool), typeof(RepairToolModel), new UIPropertyMetadata(true));
		private static readonly DependencyProperty ReadyToFixProperty = DependencyProperty.Register("ReadyToFix", typeof(bool), typeof(RepairToolModel), new UIPropertyMetadata(false));
		private static readonly DependencyProperty ReadyToScanProperty = DependencyProperty.Register("ReadyToScan", typeof(bool), typeof(RepairToolModel), new UIPropertyMetadata(true));
		private static readonly DependencyProperty ScanCommandProperty = DependencyProperty.Register("ScanCommand", typeof(RelayCommand), typeof(RepairToolModel), new UIPropertyMetadata(null));
		private static readonly DependencyProperty FixCommandProperty = DependencyProperty.Register("FixCommand", typeof(RelayCommand), typeof(RepairToolModel), new UIPropertyMetadata(null));
		private static readonly DependencyProperty OptionsCommandProperty = DependencyProperty.Register("OptionsCommand", typeof(RelayCommand), typeof(RepairToolModel), new UIPropertyMetadata(null));
		private static readonly DependencyProperty OnLoadedCommandProperty = DependencyProperty.Register("OnLoadedCommand", typeof(RelayCommand), typeof(RepairToolModel), new UIPropertyMetadata(null));
		private static readonly DependencyProperty OnClosingCommandProperty = DependencyProperty.Register("OnClosingCommand", typeof(RelayCommand), typeof(RepairToolModel), new UIPropertyMetadata(null));
		#endregion

		/// <summary>
		/// Picks the options file location first, so LoadOptions reads from the same path that
		/// onClosing and options() later save to. The scan and fix workers are wired to their work
		/// and completion handlers here.
		/// </summary>
		public RepairToolModel()
		{
			string sCommonAppDataFolder = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Piranha Games\\JALTEVO Portal\\";
			if( Directory.Exists( sCommonAppDataFolder) )
			{
				m_optionsFilePath = sCommonAppDataFolder + k_optionsFileName;
			}
			else
			{
				m_optionsFilePath = Directory.GetCurrentDirectory() + "\\JALTEVORepairTool.cfg";
			}

			m_options.LoadOptions( m_optionsFilePath );

			ScanCommand = new RelayCommand(param => this.scan());
			FixCommand = new RelayCommand(param => this.fix());
			OptionsCommand = new RelayCommand(param => this.options());
			OnLoadedCommand = new RelayCommand(param => this.onLoaded());
			OnClosingCommand = new RelayCommand(param => this.onClosing());

			m_scanWorker.DoWork += new DoWorkEventHandler(scan_work);
			m_scanWorker.WorkerReportsProgress = true;
			m_scanWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(scan_complete);

			m_fixWorker.DoWork += new DoWorkEventHandler(fix_work);
			m_fixWorker.WorkerReportsProgress = true;
			m_fixWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(fix_complete);
		}
		/// <summary>
		/// Standard dispose pattern; only the two managed BackgroundWorkers are released.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		protected virtual void Dispose(bool a_disposing)
		{
			if (a_disposing)
			{
				m_scanWorker.Dispose();
				m_fixWorker.Dispose();
			}
		}

		/// <summary>
		/// Clears the log and writes the intro text. The base directory resolved here is used as a
		/// raw string prefix: FullPath and scanForFile append relative paths to it, and
		/// calculateFileHash strips it from full names.
		/// </summary>
		private void setTarget(EPatchTarget a_target)
		{
			m_patchTarget = a_target;

			clearLog();

			m_rootGameDir = PatchUtil.PatchUtilities.GetBaseGameDir(a_target);

			log("This tool will scan your game folder and verify the integrity of all essential files.  It will then attempt to repair any errors or inconsistencies discovered during the scan." + System.Environment.NewLine + System.Environment.NewLine +
				"BE AWARE, SOME REPAIR OPTIONS WILL RESET THE GAME'S SETTINGS TO DEFAULT." + System.Environment.NewLine + System.Environment.NewLine +
				"Before starting the scan, please ensure there are no running instances of the MechWarrior Online game client." + System.Environment.NewLine + System.Environment.NewLine +
				"Using base folder " + m_rootGameDir);
		}
		/// <summary>
		/// Each status helper posts its change through Dispatcher.BeginInvoke at Background
		/// priority, so workers can call them. The change is applied later on the UI thread, and
		/// posts at equal priority run in the order they were made.
		/// </summary>
		private void setControlsAblility(bool a_bEnable)
		{
			System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
				new Action(() => { ControlsEnabled = a_bEnable; }));
		}
		private void setReadyToFix(bool a_bEnable)
		{
			System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
				new Action(() => { ReadyToFix = a_bEnable; }));
		}
		private void setReadyToScan(bool a_bEnable)
		{
			System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
				new Action(() => { ReadyToScan = a_bEnable; }));
		}
		/// <summary>
		/// The message plus a newline is appended to the bound log text. Because clearLog is queued
		/// the same way, a clear followed by logs keeps that order.
		/// </summary>
		private void log(string a_msg)
		{
			System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
				new Action(() => { Status_Log += a_msg + System.Environment.NewLine; }));
		}
		private void clearLog()
		{
			System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
				new Action(() => { Status_Log = ""; }));
		}
		private void setMainStatus(string a_msg)
		{
			System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
				new Action(() => { Status_Main = a_msg; }));
		}
		private void setSubStatus(string a_msg)
		{
			System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
				new Action(() => { Status_Sub = a_msg; }));
		}

		/// <summary>
		/// Assigns the list and prints it inside the same UI-thread action, so outputResults never
		/// reads a list the worker is still filling.
		/// </summary>
		private void setScanResults(FileHashList a_list)
		{
			System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
				new Action(() => { m_hashList = a_list; outputResults(); }));
		}

		/// <summary>
		/// Bytes become KB and MB, and MB is shown only when the total exceeds 1024 KB. Example:
		/// 1,572,864 of 3,145,728 bytes gives a total of 3072 KB and prints "1.5 MB / 3 MB". A
		/// 512,000-byte total is 500 KB and stays in KB. The "0.##" format drops trailing zeros.
		/// </summary>
		void onDownloadProgressChanged(float fCurrentBytes, float fTotalBytes, bool bRepair, string sRemaining)
		{
			float fCurrentKB = fCurrentBytes / 1024.0f;
			float fTotalKB = fTotalBytes / 1024.0f;
			float fCurrentMB = fCurrentKB / 1024.0f;
			float fTotalMB = fTotalKB / 1024.0f;

			string sCounterString = "";
			if( fTotalKB > 1024 )
			{
				sCounterString = string.Format("{0:0.##} MB / {1:0.##} MB", fCurrentMB, fTotalMB) + ", ETA: " + sRemaining;
			}
			else
			{
				sCounterString = string.Format("{0:0.##} KB / {1:0.##} KB", fCurrentKB, fTotalKB) + ", ETA: " + sRemaining;
			}

			setSubStatus(sCounterString);
		}
	
		/// <summary>
		/// A lock_override.txt file in the game folder skips the check and returns false. Otherwise
		/// the status text is fetched with a no-cache policy and a random query value so no cached
		/// copy is returned. Any occurrence of "locked" in the text counts as maintenance.
		/// </summary>
		private bool checkForMaintenance()
		{
			if (Directory.GetFiles(m_rootGameDir, "lock_override.txt").Length > 0)
			{
				return false;
			}

			string uri = getPatchServerBaseUri();
			uri += "locked_status.txt";

			WebClient wc = new WebClient();
			wc.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);

			Random rnd = new Random();

			string strLines = wc.DownloadString(uri + "?Unused=" + rnd.Next());

			if (strLines.Contains("locked"))
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Prints the pending work for the last scan. It runs after a scan and again from options()
		/// while results are pending, because Consolidate and the Clean* flags change what is
		/// listed.
		/// </summary>
		private void outputResults()
		{
			if (ClearLogBetweenSteps)
			{
				clearLog();
			}
			else
			{
				log("=============================================================");
			}

			// With an empty list no file section is printed, not even the no-mismatch line; the
			// option notices below still appear.
			if (m_hashList.Count > 0)
			{
				bool mismatchedFiles = false;

				foreach (FileHashInfo thisInfo in m_hashList)
				{
					// The listing uses IsMatched(false) and includes remote orphans.
					// fixAllProblems filters with IsMatched(true) and excludes local orphans, so
					// the two lists can differ.
					if (!thisInfo.IsMatched(false) || thisInfo.IsRemoteOrphan())
					{
						if (!mismatchedFiles)
						{
							log("The following files show mismatches or are missing and will be downloaded:" + System.Environment.NewLine);
							mismatchedFiles = true;
						}
						
						log("  -" + thisInfo.RelativePath);

					}
				}

				if (mismatchedFiles)
				{
					log("");
				}

				bool orphanFiles = false;
				// Local orphans are listed only when consolidation is on, matching fixAllProblems,
				// which deletes them only under the same option.
				if (m_options.Consolidate)
				{
					foreach (FileHashInfo thisInfo in m_hashList)
					{
						if (thisInfo.IsLocalOrphan())
						{
							if (!orphanFiles)
							{
								log("The following files are not needed by the game and will be removed:" + System.Environment.NewLine);
								orphanFiles = true;
							}

							log("  -" + thisInfo.RelativePath);
						}
					}

					if (orphanFiles)
					{
						log("");
					}
				}

				if (!mismatchedFiles && !orphanFiles)
				{
					log("No mismatches were found." + System.Environment.NewLine);
				}
			}

			if (m_options.CleanFE)
			{
				log("Any files downloaded for the FE will be cleaned." + System.Environment.NewLine);
			}
			if (m_options.CleanGameCfg)
			{
				log("The game.cfg file will be deleted, restoring rendering settings to default values." + System.Environment.NewLine);
			}
			if (m_options.CleanProfile)
			{
				log("Local profile data will be wiped (note - this does not affect online data)." + System.Environment.NewLine);
			}
			if (m_options.CleanShaders)
			{
				log("The shader cache will be cleaned out." + System.Environment.NewLine);
			}
		}

		/// <summary>
		/// The argument prefix is matched case-insensitively, and a later "target=" argument
		/// overrides an earlier one. Only the text between the first and second '=' is used, so
		/// "target=a=b" yields "a".
		/// </summary>
		private void onLoaded()
		{
			EPatchTarget thisTarget = EPatchTarget.eInvalidTarget;
			string[] args = Environment.GetCommandLineArgs();

			foreach (String s in args)
			{
				if (s.ToLower().StartsWith("target="))
				{
					thisTarget = PatchUtil.PatchUtilities.GetPatchTargetFromString(s.Split('=')[1]);
				}
			}

			// Without a valid target the base URI and game folder cannot be resolved, so the
			// application shuts down before any scan is possible.
			if (thisTarget == EPatchTarget.eInvalidTarget)
			{
				System.Windows.MessageBox.Show("Could not determine target from command line.  Closing...");
				Application.Current.Shutdown();
				return;
			}

			setTarget(thisTarget);

			if (checkForMaintenance())
			{
				System.Windows.MessageBox.Show("The servers are currently unavailable, please try again later.");
				Application.Current.Shutdown();
			}
		}

		/// <summary>
		/// Persists options on window close; options() also saves immediately after OK.
		/// </summary>
		private void onClosing()
		{
			m_options.SaveOptions(m_optionsFilePath);
		}

		/// <summary>
		/// Asks before discarding unfixed results, then disables the UI and starts the scan worker.
		/// ScanSettings is filled here on the UI thread so the worker reads the folder, URL and
		/// option snapshot without touching dependency properties.
		/// </summary>
		private void scan()
		{
			if (ReadyToFix)
			{
				if (MessageBox.Show("The last scan command has completed and is ready to process by clicking the \"Fix Issues\" button at the bottom of the Repair Tool window. Starting a new scan now will throw away those results. Are you sure you want to start a new scan?", "Scan again?", MessageBoxButton.YesNo) == MessageBoxResult.No)
				{
					return;
				}
			}

			setControlsAblility(false);
			setReadyToScan(false);

			ScanSettings thisSettings = new ScanSettings();
			thisSettings.BaseDir = m_rootGameDir;
			thisSettings.BaseUrl = getPatchServerBaseUri();
			thisSettings.Options = m_options.GetThreadsafeOptions();

			// Set directly rather than through setReadyToFix because this runs on the UI thread;
			// the change is immediate and not queued.
			ReadyToFix = false;

			if (ClearLogBetweenSteps)
			{
				clearLog();
			}
			else
			{
				log("=============================================================");
			}

			m_scanWorker.RunWorkerAsync(thisSettings);
		}

		/// <summary>
		/// Starts the fix worker with an option snapshot, the current target and the last scan's
		/// list. It does nothing unless a completed scan has set ReadyToFix.
		/// </summary>
		private void fix()
		{
			if (!ReadyToFix)
			{
				// Let people scan multiple times
				return;
			}

			setControlsAblility(false);
			setReadyToScan(false);

			FixSettings thisSettings = new FixSettings();
			thisSettings.Options = m_options.GetThreadsafeOptions();
			thisSettings.PatchTarget = m_patchTarget;
			thisSettings.ProblemList = m_hashList;

			ReadyToFix = false;

			m_fixWorker.RunWorkerAsync(thisSettings);
		}

		/// <summary>
		/// The dialog edits the options it is given. Only an OK result replaces the static set,
		/// saves it and reprints pending results.
		/// </summary>
		private void options()
		{
			OptionsWindow thisWindow = new OptionsWindow(m_options);
			bool? result = thisWindow.ShowDialog();

			// 'OK' just sets this result here, stored over in the options window
			if (true == result)
			{
				m_options = thisWindow.Options;
				m_options.SaveOptions(m_optionsFilePath);

				if (ReadyToFix)
				{
					// Dump the results again if they were already generated
					outputResults();
				}
			}
		}

		/// <summary>
		/// Runs on the scan worker thread. Any exception from the download or hashing ends the work
		/// and reaches scan_complete through e.Error.
		/// </summary>
		private void scan_work(object sender, DoWorkEventArgs e)
		{
			log(Environment.NewLine + "Starting scan");
			setMainStatus("Scanning");

			ScanSettings thisSettings = (ScanSettings)e.Argument;

			FileHashList remoteHashes = getRemoteHashes(thisSettings);
			FileHashList finalHashList = calculateLocalHashes(remoteHashes, thisSettings);

			setScanResults(finalHashList);

		}

		private void scan_update(object sender, ProgressChangedEventArgs e)
		{ 
		
		}

		/// <summary>
		/// Runs after the scan worker finishes. On error it logs the message and re-enables
		/// controls without setting ReadyToFix, so Fix stays unavailable.
		/// </summary>
		private void scan_complete(object sender, RunWorkerCompletedEventArgs e)
		{
			if (e.Error != null)
			{
				log("Scan failed: " + e.Error.Message + System.Environment.NewLine);
				setMainStatus("");
				setControlsAblility(true);
				return;
			}

			log("Scan complete" + System.Environment.NewLine);
			setMainStatus("");

			setControlsAblility(true);
			setReadyToFix(true);
		}

		/// <summary>
		/// Runs on the fix worker thread. fixAllProblems rethrows a failure in the mismatch phase,
		/// and that failure arrives in fix_complete as e.Error.
		/// </summary>
		private void fix_work(object sender, DoWorkEventArgs e)
		{
			log("Starting to fix issues");

			setReadyToFix(false);
			setMainStatus("Fixing");

			FixSettings thisSettings = (FixSettings)e.Argument;

			fixAllProblems(thisSettings);
		}

		private void fix_update(object sender, ProgressChangedEventArgs e)
		{ 
		
		}

		/// <summary>
		/// Success and failure both return the UI to the idle state, so a new scan is needed before
		/// another fix.
		/// </summary>
		private void fix_complete(object sender, RunWorkerCompletedEventArgs e)
		{
			log(e.Error == null ? "Issues fixed!" : "Could not fix the issues: " + e.Error.Message);
			setMainStatus("");

			setControlsAblility(true);
			setReadyToScan(true);
			setReadyToFix(false);
		}

		/// <summary>
		/// The manifest is decoded with Encoding.Default. It is split on both CR and LF with empty
		/// entries removed, so CRLF, LF and blank lines all yield one entry per record. For stage,
		/// a manifest missing under the stage folder is fetched from the production folder instead.
		/// </summary>
		private FileHashList getRemoteHashes(ScanSettings a_settings)
		{
			FileHashList returnList = new FileHashList();

			string uri = a_settings.BaseUrl + "GameMD5s.txt";

			WebClient wc = new WebClient();
			wc.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);

			if (m_patchTarget == EPatchTarget.eStage && (PatchUtilities.DoesUrlExist(uri) == false))
			{
				uri = uri.Replace("/patch/Stage/", "/patch/Production/");
			}

			byte[] tempBytes = wc.DownloadData(uri);
			string[] tempLines = Encoding.Default.GetString(tempBytes).Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);

			tempLines.ToList().ForEach(l => returnList.Add(getFileHashInfo(l, a_settings)));

			return returnList;
		}

		/// <summary>
		/// Parses a "path|-|hash" record, and the hash is lower-cased to match createMD5Hash
		/// output. Example: "bin\a.dll|-|AB12" gives path "bin\a.dll", hash "ab12", a download URL
		/// ending in "live/bin/a.dll", and a full path of the base directory plus "bin\a.dll". A
		/// line without the separator makes IndexOf return -1, and Substring then throws, which
		/// fails the scan.
		/// </summary>
		private FileHashInfo getFileHashInfo(string thisLine, ScanSettings a_settings)
		{
			int splitIndex = thisLine.IndexOf("|-|");
			string relativePath = thisLine.Substring(0, splitIndex);
			string remoteHash = thisLine.Substring(splitIndex + 3, (thisLine.Length - (splitIndex + 3))).ToLower();

			return new FileHashInfo
				{
					RelativePath = relativePath,
					RemoteHash = remoteHash,
					DownloadPath = a_settings.BaseUrl + "live/" + relativePath.Replace("\\", "/"),
					FullPath = a_settings.BaseDir + relativePath,
				};
		}

		/// <summary>
		/// Hashes every file under the base directory recursively and merges each into the given
		/// list, which is returned. If the directory does not exist the remote entries come back
		/// with no local hashes. Progress reads like "Scanning file 3 of 120".
		/// </summary>
		private FileHashList calculateLocalHashes(FileHashList a_list, ScanSettings a_settings)
		{
			if (System.IO.Directory.Exists(a_settings.BaseDir))
			{
				DirectoryInfo root = new DirectoryInfo(a_settings.BaseDir);

				List<FileInfo> allFiles = root.GetFiles("*", System.IO.SearchOption.AllDirectories).ToList();
				int iCurrent = 0;
				int iTotal = allFiles.Count;

				allFiles.ForEach(f =>
					{
						log(f.FullName);
						setSubStatus("Scanning file " + (++iCurrent) + " of " + iTotal);
						calculateFileHash(f, a_settings, a_list);
					});
			}

			return a_list;
		}

		/// <summary>
		/// Relative paths are built by removing the base directory from the full name and
		/// lower-casing the rest. Lookup uses that form.
		/// </summary>
		private void calculateFileHash(FileInfo thisFile, ScanSettings a_settings, FileHashList a_existingList)
		{
			string relativePath = thisFile.FullName.Replace(a_settings.BaseDir, "").ToLower();

			if (isIgnoreFile(relativePath))
			{
				// Certain configuration files are designed by players and should not be verified
				return;
			}

			FileHashInfo thisInfo = a_existingList.GetByRelativePath(relativePath);

			// If the hash info is null, this is a file not found on the remote server
			if (thisInfo == null)
			{
				thisInfo = new FileHashInfo();
				thisInfo.LocalHash = "LocalOrphan";
				a_existingList.Add(thisInfo);
			}
			else
			{
				try
				{
					string hashCode = createMD5Hash(thisFile.FullName).ToLower();

					// Only a mismatching hash is recomputed, so a transient bad read does not
					// schedule a needless download; a matching first hash is kept.
					if (a_settings.Options.DoubleCheck)
					{
						if (hashCode != thisInfo.RemoteHash)
						{
							hashCode = createMD5Hash(thisFile.FullName).ToLower();
						}
					}

					thisInfo.LocalHash = hashCode;
				}
				catch (Exception)
				{
					// Presume there are permissions issues
					thisInfo.LocalHash = "-";
				}
			}

			thisInfo.FullPath = thisFile.FullName;
			thisInfo.RelativePath = relativePath;

			// On stage the expected hash for system.cfg in the game root is replaced with one
			// fetched from the stage server, so the file is compared against that copy.
			if (m_patchTarget == EPatchTarget.eStage)
			{
				// Hack for stage - system.cfg (and by extension game.cfg) is allowed to stay on production setting
				if (thisFile.FullName == Path.Combine(m_rootGameDir, "system.cfg"))
				{
					Downloader remoteMD5Dow = new Downloader();
					thisInfo.RemoteHash = remoteMD5Dow.GetRemoteMD5Hash("https://patch-server.example/patch/Stage/live/system.cfg");
					return;
				}
			}
		}

		/// <summary>
		/// Runs three phases in a fixed order. First mismatched files are replaced; an exception
		/// there is logged and rethrown, so consolidation and cleaning are skipped. Then orphans
		/// are deleted if enabled, and finally the chosen user-data areas are cleared. saveDir is
		/// derived from the current directory and the target.
		/// </summary>
		private void fixAllProblems(FixSettings a_settings)
		{
			string saveDir = PatchUtilities.GetSaveDir(Directory.GetCurrentDirectory(), m_patchTarget);
			
			Downloader dow = new Downloader();
			dow.reportProgress = new Downloader.ReportProgress(onDownloadProgressChanged);

			// If this option is set, build up a list of other versions of the game that are installed on the local system to load from
			// This will get used inside of the repair function to see if already had the needed files but just in the wrong place
			List<string> alternateLocations = new List<string>();

			if( a_settings.Options.FetchFiles )
			{
				alternateLocations = establishAlternateLocations(a_settings.PatchTarget);
			}

			try
			{
				// Applies the same filter processMismatch checks again, so iTotal counts exactly
				// the files processed.
				List<FileHashInfo> mismatchedItems = a_settings.ProblemList.Where(x => !x.IsLocalOrphan() && !x.IsMatched(true)).ToList();
				int iTotal = mismatchedItems.Count();
				int iIndex = 0;

				log("Fixing mismatched files.");

				// The pre-increment gives 1-based progress, for example "file 1 of 5" through
				// "file 5 of 5".
				mismatchedItems.ForEach(f => processMismatch(f, alternateLocations, a_settings, ++iIndex, iTotal));

				log(" -Fixed!" + System.Environment.NewLine);
				setSubStatus("");
			}
			catch (Exception ex)
			{
				string exMsg = "Caught an exception while fixing mismatched files!" + System.Environment.NewLine + ex.Message + System.Environment.NewLine + System.Environment.NewLine + "Terminating repair process." + System.Environment.NewLine + System.Environment.NewLine;

				log(exMsg);
				throw;
			}

			if (a_settings.Options.Consolidate)
			{
				log("Cleaning unneeded files.");
				a_settings.ProblemList.ForEach(f => consolidateFile(f));
				log(" -Cleaned!" + System.Environment.NewLine);
			}

			if (a_settings.Options.CleanFE)
			{
				cleanFE(saveDir);
			}
			if (a_settings.Options.CleanGameCfg)
			{
				cleanGameCfg(saveDir);
			}
			if (a_settings.Options.CleanShaders)
			{
				cleanShaders(saveDir);
			}
			if (a_settings.Options.CleanProfile)
			{
				cleanProfile(saveDir);
			}
		}

		
		/// <summary>
		/// Creates the target folder if needed, then prefers a local copy from another install
		/// whose hash matches the manifest. Otherwise it downloads the file.
		/// </summary>
		private void processMismatch(FileHashInfo a_thisInfo, List<string> a_alternateLocations, FixSettings a_settings, int a_currentIndex, int a_total)
		{
			setSubStatus("");

			if (a_thisInfo.IsLocalOrphan() || a_thisInfo.IsMatched(true))
			{
				return;
			}

			string localTargetDir = Path.GetDirectoryName(a_thisInfo.FullPath);
			if (!Directory.Exists(localTargetDir))
			{
				Directory.CreateDirectory(localTargetDir);
			}

			string replacementSrc = "";
			if( a_settings.Options.FetchFiles )
			{
				replacementSrc = scanForFile(a_thisInfo, a_alternateLocations);
			}

			if (replacementSrc != "")
			{
				setMainStatus(string.Format("Copying file {0} of {1}: {2}", a_currentIndex, a_total, replacementSrc));
				setSubStatus("---");

				PatchUtilities.SafeCopyFile(replacementSrc, a_thisInfo.FullPath);
			}
			else
			{
				setMainStatus(string.Format("Downloading file {0} of {1}: {2}", a_currentIndex, a_total, a_thisInfo.RelativePath));
				
				// Downloading to a "_fresh" sibling keeps the existing file until the new copy is
				// complete.
				string downloadDest = a_thisInfo.FullPath + "_fresh";

				Downloader dow = new Downloader();
				dow.reportProgress = new Downloader.ReportProgress(onDownloadProgressChanged);
				string strResult = downloadSingleFile(dow, downloadDest, a_thisInfo.DownloadPath, false, false);
				// A "-1" result is logged and this file is left as it was; the loop in
				// fixAllProblems continues with the next file.
				if (strResult == "-1")
				{
					log("Downloading interrupted!");
					return;
				}

				if (File.Exists(a_thisInfo.FullPath))
				{
					// Copy-over is tried first. If it fails, the old file is deleted and the
					// download is moved into place. If that also fails, a message box is shown and
					// the error is rethrown, which aborts the mismatch phase.
					try
					{
						PatchUtil.PatchUtilities.SafeCopyFile(downloadDest, a_thisInfo.FullPath);
						PatchUtil.PatchUtilities.SafeDeleteFile(downloadDest);
					}
					catch (System.Exception)
					{
						try
						{
							PatchUtil.PatchUtilities.SafeDeleteFile(a_thisInfo.FullPath);
							File.Move(downloadDest, a_thisInfo.FullPath);
						}
						catch (System.Exception ex)
						{
							MessageBox.Show(ex.Message);
							throw ex;
						}
					}
				}
				else
				{
					File.Move(downloadDest, a_thisInfo.FullPath);
				}
			}
		}
		/// <summary>
		/// Acts only on local orphans. After deleting the file it walks up the tree, removing each
		/// folder that has become empty until one still holds something. Failures are logged and
		/// swallowed, so one failed orphan does not stop the others.
		/// </summary>
		private void consolidateFile(FileHashInfo thisInfo)
		{
			try
			{
				if (!thisInfo.IsLocalOrphan())
				{
					return;
				}

				PatchUtil.PatchUtilities.SafeDeleteFile(thisInfo.FullPath);

				string subDir = Path.GetDirectoryName(thisInfo.FullPath);

				while (Directory.GetFiles(subDir).Length == 0 && Directory.GetDirectories(subDir).Length == 0)
				{
					PatchUtilities.SafeDeleteDir(subDir);

					subDir = Directory.GetParent(subDir).FullName;
				}
			}
			catch (System.Exception ex)
			{
				string strExceptionMsg = "Caught an exception while removing unneeded file " + thisInfo.FullPath + System.Environment.NewLine + "   " + ex.Message;
				log(strExceptionMsg);
			}
		}

		/// <summary>
		/// Removes the UIWebDownloads folder under the save directory if present. Like the other
		/// clean steps, errors are logged and not rethrown.
		/// </summary>
		private void cleanFE(string a_userFolder)
		{
			try
			{
				log("Cleaning FE textures.");

				if (Directory.Exists(a_userFolder + "\\UIWebDownloads"))
				{
					PatchUtil.PatchUtilities.SafeDeleteDir(a_userFolder + "\\UIWebDownloads");
				}

				log(" -Cleaned!" + System.Environment.NewLine);
			}
			catch (Exception ex)
			{
				string strExceptionMsg = "Caught an exception while cleaning FE textures!" + System.Environment.NewLine + "   " + ex.Message;
				log(strExceptionMsg);
			}
		}
		/// <summary>
		/// Deletes game.cfg from the save directory, which resets rendering settings as announced
		/// by outputResults.
		/// </summary>
		private void cleanGameCfg(string a_userFolder)
		{
			try
			{
				log("Cleaning game.cfg.");

				if (File.Exists(a_userFolder + "\\game.cfg"))
				{
					PatchUtil.PatchUtilities.SafeDeleteFile(a_userFolder + "\\game.cfg");
				}

				log(" -Cleaned!" + System.Environment.NewLine);
			}
			catch (Exception ex)
			{
				string strExceptionMsg = "Caught an exception while cleaning game.cfg!" + System.Environment.NewLine + "   " + ex.Message;
				log(strExceptionMsg);
			}
		}
		/// <summary>
		/// Deletes the Shaders folder under the save directory if present.
		/// </summary>
		private void cleanShaders(string a_userFolder)
		{
			try
			{
				log("Cleaning shader cache.");

				if (Directory.Exists(a_userFolder + "\\Shaders"))
				{
					PatchUtil.PatchUtilities.SafeDeleteDir(a_userFolder + "\\Shaders");
				}

				log(" -Cleaned!" + System.Environment.NewLine);
			}
			catch (Exception ex)
			{
				string strExceptionMsg = "Caught an exception while cleaning the shader cache!" + System.Environment.NewLine + "   " + ex.Message;
				log(strExceptionMsg);
			}
		}
		/// <summary>
		/// Deletes the Profiles folder under the save directory if present.
		/// </summary>
		private void cleanProfile(string a_userFolder)
		{
			try
			{
				log("Cleaning profiles.");

				if (Directory.Exists(a_userFolder + "\\Profiles"))
				{
					PatchUtil.PatchUtilities.SafeDeleteDir(a_userFolder + "\\Profiles");
				}

				log(" -Cleaned!" + System.Environment.NewLine);
			}
			catch (Exception ex)
			{
				string strExceptionMsg = "Caught an exception while cleaning profiles!" + System.Environment.NewLine + "   " + ex.Message;
				log(strExceptionMsg);
			}
		}

		private string downloadSingleFile(Downloader a_downloader, string a_downloadTarget, string a_downloadUrl, bool a_bForRepair = false, bool a_bDeleteOriginal = false)
		{
			if (m_patchTarget == EPatchTarget.eStage)
			{
				// Stage falls back to production setting for MD5's that are not explicitly mirrored
				// for staging.  Stage may have extra files, but those will stay, production will unconditionally
				// overwrite those on staging and cause the game to keep downloading content from
				// production instead.
				string url_to_use = a_downloadUrl;
				// A HEAD probe decides whether the stage folder in the URL must be swapped for the
				// production one.
				if (doesUrlExist(a_downloadUrl) == false)
				{
					url_to_use = url_to_use.Replace("/patch/Stage/", "/patch/Production/");
				}

				return a_downloader.DownloadSingleFile(a_downloadTarget, url_to_use, a_bForRepair, a_bDeleteOriginal);
			}

			return a_downloader.DownloadSingleFile(a_downloadTarget, a_downloadUrl, a_bForRepair, a_bDeleteOriginal);
		}

		/// <summary>
		/// Sends a HEAD request, and only a 200 response counts as present. Any exception,
		/// including the WebException raised for error statuses, yields false.
		/// </summary>
		private bool doesUrlExist(string a_url)
		{
			try
			{
				HttpWebRequest request = WebRequest.Create(a_url) as HttpWebRequest;
				request.Method = "HEAD";

				HttpWebResponse response = request.GetResponse() as HttpWebResponse;
				HttpStatusCode statusCode = response.StatusCode;
				response.Close();

				return (statusCode == HttpStatusCode.OK);
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Lists the base folders of every target except the current one. A target whose folder
		/// lookup throws is skipped. The order here is the search order in scanForFile, where the
		/// first hash match wins.
		/// </summary>
		private List<string> establishAlternateLocations(EPatchTarget a_currentTarget)
		{
			List<string> returnList = new List<string>();

			if( a_currentTarget != EPatchTarget.eDevStage )
			{
				try
				{
					string devLoc = PatchUtilities.GetBaseGameDir(EPatchTarget.eDevStage);
					returnList.Add(devLoc);
				}
				catch (Exception)
				{
				}
			}
			if( a_currentTarget != EPatchTarget.eStage )
			{
				try
				{
					string stageLoc = PatchUtilities.GetBaseGameDir(EPatchTarget.eStage);
					returnList.Add(stageLoc);
				}
				catch (Exception)
				{
				}
			}
			if( a_currentTarget != EPatchTarget.eProduction )
			{
				try
				{
					string productionLoc = PatchUtilities.GetBaseGameDir(EPatchTarget.eProduction);
					returnList.Add(productionLoc);
				}
				catch (Exception)
				{
				}
			}
			if( a_currentTarget != EPatchTarget.ePublicTest )
			{
				try
				{
					string publicTestLoc = PatchUtilities.GetBaseGameDir(EPatchTarget.ePublicTest);
					returnList.Add(publicTestLoc);
				}
				catch (Exception)
				{
				}
			}
			if( a_currentTarget != EPatchTarget.eStable )
			{
				try
				{
					string stableLoc = PatchUtilities.GetBaseGameDir(EPatchTarget.eStable);
					returnList.Add(stableLoc);
				}
				catch (Exception)
				{
				}
			}
			if( a_currentTarget != EPatchTarget.eTestStage )
			{
				try
				{
					string testStageLoc = PatchUtilities.GetBaseGameDir(EPatchTarget.eTestStage);
					returnList.Add(testStageLoc);
				}
				catch (Exception)
				{
				}
			}
			if( a_currentTarget != EPatchTarget.eTournament )
			{
				try
				{
					string tournamentLoc = PatchUtilities.GetBaseGameDir(EPatchTarget.eTournament);
					returnList.Add(tournamentLoc);
				}
				catch (Exception)
				{
				}
			}	

			return returnList;
		}
		/// <summary>
		/// Appends the relative path to each alternate base folder. The first file there whose MD5
		/// equals the manifest hash is returned; "" means no usable copy and triggers a download.
		/// </summary>
		private string scanForFile(FileHashInfo a_fhi, List<string> a_alternateLocations)
		{
			string returnPath = "";

			foreach( string strPath in a_alternateLocations )
			{
				string testPath = strPath + a_fhi.RelativePath;
				if (File.Exists(testPath) && createMD5Hash(testPath) == a_fhi.RemoteHash)
				{
					returnPath = testPath;
					break;
				}
			}

			return returnPath;
		}

		/// <summary>
		/// Compared against the lower-cased relative path, so only these exact names directly in
		/// the base folder are skipped.
		/// </summary>
		private bool isIgnoreFile(string filePath)
		{
			if( filePath == "lock_override.txt" )
			{
				return true;
			}

			if (filePath == "user.cfg")
			{
				return true;
			}

			return false;
		}

		private string getPatchTargetString(EPatchTarget patchTarget)
		{
			switch (patchTarget)
			{
				case EPatchTarget.eDevStage: return "Dev";
				case EPatchTarget.eProduction: return "Production";
				case EPatchTarget.eStage: return "Stage";
				case EPatchTarget.eStable: return "Stable";
				case EPatchTarget.ePublicTest: return "PublicTest";
				case EPatchTarget.eTestStage: return "Test";
				case EPatchTarget.eTournament: return "Tournament";

				default:
					throw new System.Exception("Unhandled EPatchTarget in getPatchTargetString()!?");

			}
		}

		/// <summary>
		/// Appends a per-target folder to the shared base. The test-stage target replaces the whole
		/// base instead. Any other value, including the invalid target, throws.
		/// </summary>
		private string getPatchServerBaseUri()
		{
			string returnValue = "https://patch-server.example/patch/";

			switch (m_patchTarget)
			{
				case EPatchTarget.eDevStage: returnValue += "qa/"; break;
				case EPatchTarget.eStable: returnValue += "Stable/"; break;
				case EPatchTarget.eStage: returnValue += "Stage/"; break;
				case EPatchTarget.eProduction: returnValue += "Production/"; break;
				case EPatchTarget.ePublicTest: returnValue += "PublicTest/"; break;
				case EPatchTarget.eTournament: returnValue += "Tournament/"; break;
				case EPatchTarget.eTestStage: returnValue = "https://test-patch-server.example/test/"; break;
				default:
					throw new ArgumentException("Needs to be set to qa, main, or live", "patchTarget");

			}

			return returnValue;
		}

		/// <summary>
		/// Hashes the whole file and renders each byte as two lower-case hex digits, so the result
		/// is 32 characters and 0x0A becomes "0a". This matches the lower-cased manifest hashes.
		/// </summary>
		private string createMD5Hash(string a_srcFilePath)
		{

			MD5 md5 = new MD5CryptoServiceProvider();
			FileStream file = File.OpenRead(a_srcFilePath);

			byte[] retVal = md5.ComputeHash(file);

			file.Close();

			StringBuilder sb = new StringBuilder();
			foreach (byte t in retVal)
			{
				sb.Append(t.ToString("x2").ToLower());
			}

			return sb.ToString();
		}

	}
}
