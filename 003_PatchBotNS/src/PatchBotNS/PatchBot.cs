/*
 * Drives one game patch run on a background worker and talks to a separate patcher process over a
 * pair of named pipes. It waits for a handshake, reads the remote patch inventory, then downloads,
 * verifies, extracts and applies each queued patch zip, and finally repairs and validates the
 * install. Each patch passes through fetchPatchFilesZip, extractPatchZip, performPatch
 * (createPatchedFiles, then commitPatch) and completePatch, and completePatch advances
 * CurrentPatchIndex into m_patchesToApply. Files whose source, delta or download fail are
 * collected in m_mismatchedFiles, which persists across patches and is later fetched whole from
 * the server by fixMismatches. Progress and status setters funnel into sendState, which sends a
 * pipe-delimited line to the patcher, while static quit and ready flags set by the pipe handler
 * are polled at checkpoints throughout.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Windows;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;
using System.Net.Cache;
using System.Windows.Controls;
using Ionic.Zip;
using System.Xml;
using System.ComponentModel;
using System.Runtime.InteropServices;
using PatchUtil;

namespace PatchBotNS
{
    /// <summary>
    /// Instance state covers one patch run. The quit and ready flags, patch target, log target,
    /// last sent message and downloader are static, so every instance shares them and they outlive
    /// a run.
    /// </summary>
    public class PatchBot
    {
        /// <summary>
        /// Suffixes used inside an extracted patch archive. A file entry's payload carries the
        /// suffix of its operation, a sibling .hash file holds the expected source MD5, and a text
        /// manifest is found by its .manifest suffix.
        /// </summary>
        public const string PatchFileExt = ".patch";
        public const string HashFileExt = ".hash";
        public const string NewFileExt = ".newfile";
        public const string DeleteFileExt = ".delete";
        public const string ManifestFileExt = ".manifest";

        /// <summary>
        /// Maps each payload suffix to its operation. It is kept as the exact inverse of
        /// PatchExtensionOps, so each operation has one suffix and each suffix one operation.
        /// </summary>
        public static Dictionary<string, EPatchOp> PatchOpExtensions = new Dictionary<string, EPatchOp>()
        {
            { PatchBot.PatchFileExt, EPatchOp.ePatchOp_Patch },
            { PatchBot.NewFileExt, EPatchOp.ePatchOp_New },
            { PatchBot.DeleteFileExt, EPatchOp.ePatchOp_Delete }
        };

        /// <summary>
        /// Used by loadTextManifest to append the suffix. For example, a Patch entry for bin\a.dll
        /// becomes bin\a.dll.patch when no file sits at the bare path.
        /// </summary>
        public static Dictionary<EPatchOp, string> PatchExtensionOps = new Dictionary<EPatchOp, string>()
        {
            { EPatchOp.ePatchOp_Patch, PatchBot.PatchFileExt },
            { EPatchOp.ePatchOp_New, PatchBot.NewFileExt },
            { EPatchOp.ePatchOp_Delete, PatchBot.DeleteFileExt }
        };

        /// <summary>
        /// Set on the pipe handler's thread when QUIT arrives and read by the worker at many
        /// checkpoints. Nothing shown resets it, so once true SendMessage falls silent and every
        /// later stage throws or returns early.
        /// </summary>
        private static bool m_bQuitPatchBot = false;
        /// <summary>
        /// Becomes true on the patcher's handshake. scan_all_work polls it once a second before
        /// doing any work.
        /// </summary>
        private static bool m_bReadyToGo = false;
        /// <summary>
        /// Static so the static pipe handler can compare it with the target the patcher announces.
        /// </summary>
        private static EPatchTarget m_patchTarget;
        /// <summary>
        /// Empty until OpenLog runs, and Log writes nothing while it is empty.
        /// </summary>
        private static string m_logFileName = "";
        private static bool m_bLogOpen = false;
        /// <summary>
        /// The last text actually written to the log; Log skips a message equal to it.
        /// </summary>
        private static string m_lastLogLine = "";
        /// <summary>
        /// One downloader is shared by all instances, and each constructor rebinds its log and
        /// progress callbacks to the newest instance.
        /// </summary>
        private static Downloader m_downloader = new Downloader();
        /// <summary>
        /// The last line sent by sendState. An identical line is not sent again, which keeps
        /// repeated progress updates off the pipe.
        /// </summary>
        private static string lastOutput = "";
        /// <summary>
        /// Entry count and running index of the current stage, used for log lines and per-file
        /// progress. createPatchedFiles and commitPatch reset both.
        /// </summary>
        private int m_numPatchFiles;
        private int m_curPatchFileIndex;
        /// <summary>
        /// Signalled by the worker when it finishes, which releases the thread blocked in
        /// startPatchProcess.
        /// </summary>
        private AutoResetEvent m_resetEvent = new AutoResetEvent(false);

        /// <summary>
        /// Time and megabyte count at the previous download callback. fetchPatchFilesZip resets
        /// both before each zip download.
        /// </summary>
        private DateTime m_timeAtLastDownloadUpdate;
        private double m_mbReceivedAtLastUpdate;

        /// <summary>
        /// Version that checkServerPatchInventory tests for 0. determineBaseVersionNum updates it,
        /// and so does completePatch after each patch.
        /// </summary>
        private int m_iLocalVersion;
        /// <summary>
        /// Inventory entries are compared against this value. It stays -1 until
        /// determineBaseVersionNum runs in the constructor.
        /// </summary>
        private int m_iBaseVersionNum = -1;
        private int m_iIncomingPatchNum;
        private int m_iRemoteVersion;
        /// <summary>
        /// Once true, sendState sends only the completion word instead of progress fields.
        /// </summary>
        private bool m_bPatchingComplete;

        /// <summary>
        /// Patch names in inventory order, for example FrontendPatch_6 then FrontendPatch_7.
        /// CurrentPatchIndex points at the one being applied.
        /// </summary>
        private List<string> m_patchesToApply = new List<string>();
        /// <summary>
        /// Entries of the current patch only; applyPatch clears the list before each patch.
        /// </summary>
        private List<PatchFilePair> m_patchFileList = new List<PatchFilePair>();
        /// <summary>
        /// Relative paths that need a fresh copy from the server. The list is kept across patches,
        /// so a path added by an earlier patch is skipped by later manifests and staging and is
        /// left for fixMismatches.
        /// </summary>
        private List<string> m_mismatchedFiles = new List<string>();
        private const int k_statusUpdateTimeoutMS = 500;
        /// <summary>
        /// Records when sendState or SendMessage last wrote to the pipe.
        /// </summary>
        private DateTime m_lastStatusUpdate = DateTime.Now;
        /// <summary>
        /// Set by validateInstallBase when any server hash line has no identical local entry. It
        /// makes the completion word CompleteAndInvalid.
        /// </summary>
        private bool m_bNeedsRepair = false;

        /// <summary>
        /// Backing fields for the properties whose setters push state to the patcher.
        /// </summary>
        private string m_sCurrentOp = "";
        private string m_sCurrentStatus = "";
        private double m_fProgressPatch = 0.0;
        private string m_sPatchXofY = "";

        /// <summary>
        /// The per-patch 0–100 bar is split into five equal shares of 20 each: download,
        /// extraction, creating patched files, moving them to their temporary names, and the final
        /// swap.
        /// </summary>
        private const float k_downloadPatchProgressContrib = 20.0f;
        private const float k_preparePatchProgressContrib = 20.0f;
        private const float k_createPatchedProgressContrib = 20.0f;
        private const float k_applyPatchedProgressContrib = 20.0f;
        private const float k_finalizePatchedProgressContrib = 20.0f;

        /// <summary>
        /// Share added per file in the current stage. For example, 20 / 50 files gives 0.4 percent
        /// per file.
        /// </summary>
        private float m_perFileProgressContrib;

        /// <summary>
        /// Incoming lines go to the static PipesMessageHandler, and outgoing lines come from
        /// sendState and SendMessage.
        /// </summary>
        public PatchUtil.PipeMessenger m_pm = new PatchUtil.PipeMessenger("PatcherPipe",
            "PatchBotPipe",
            PipesMessageHandler);

        /// <summary>
        /// The order of steps matters. SaveDir must be set before OpenLog builds the log path, and
        /// OpenLog must run before loadConfig so its lines are logged. loadConfig runs after the
        /// default PatchFileCache so that a configured cache replaces it. Loading the remote config
        /// needs network access and throws if any node on the path or its location attribute is
        /// missing.
        /// </summary>
        public PatchBot(EPatchTarget a_patchTarget)
        {
            FixMismatches = true;
            PatchFileCache = "";
            DoValidation = true;
            NumPatchesToApply = 0;
            TotalPatchesToApply = 0;
            CurrentPatchIndex = -1;
            m_patchTarget = a_patchTarget;
            // Every game file path below is built by appending to this value.
            BaseGameDir = PatchUtilities.GetBaseGameDir(a_patchTarget);
            // Setup the base URL.

            XmlDocument configDoc = new XmlDocument();
            configDoc.Load("https://patcher.example/portal/portal_config.xml");
            // The child of portal/releases is chosen by the target's string. SelectSingleNode
            // returns null for a missing step, so the chained call then throws.
            XmlNode baseRemotePathNode = configDoc.SelectSingleNode("portal").SelectSingleNode("releases")
                            .SelectSingleNode(PatchUtilities.getPatchTargetString(a_patchTarget))
                            .SelectSingleNode("baseremotepath");
            BaseURL = baseRemotePathNode.Attributes["location"].Value;

            // Set up the base currs
            SaveDir = PatchUtilities.GetSaveDir(BaseGameDir, a_patchTarget) + "Patcher\\";

            // Default cache folder; a patchfilecache or patchcachedir line in the config overrides
            // it.
            PatchFileCache = PatchUtilities.GetPatchCacheDir(m_patchTarget);
            OpenLog();
            loadConfig();
            // Reads the installed version before the downloader is wired, so the first inventory
            // check has a base to compare with.
            determineBaseVersionNum();
             
            Log("Initializing Downloader");
            m_downloader.log = new Downloader.Log(Log);
            // Download progress is mapped onto the bar by patchFilesDownloadProgress, and
            // downloadComplete clears the status line.
            m_downloader.reportProgress = new PatchUtil.Downloader.ReportProgress(this.patchFilesDownloadProgress);
            m_downloader.reportProgressComplete = new PatchUtil.Downloader.ReportProgressComplete(this.downloadComplete);
            Log("Downloader initialized");
        }

        /// <summary>
        /// Runs on the pipe's callback thread, not the worker, so it only flips the static flags
        /// the worker polls. Recognised messages are 'QUIT', 'PATCHER HANDSHAKE' and
        /// 'PATCH_TARGET:&lt;name&gt;', matched after trimming and case-sensitively. Every
        /// exception is swallowed, so a malformed message only leaves a log line.
        /// </summary>
        private static void PipesMessageHandler(object sender, PipeMessageEventArgs e)
        {
            string message = e.Message;
            Console.WriteLine(message);
            Log(message);
            string trimmedMessage = message.Trim();
            try
            {
                if (trimmedMessage == "QUIT")
                {
                    Console.WriteLine("Got quit command, closing down.");
                    m_bQuitPatchBot = true;
                    // A quit also stops any running download, so a blocked download call returns
                    // and the worker can reach its next quit check.
                    if (m_downloader != null)
                    {
                        Downloader.StopDownload();
                    }
                    Log("Got quit command, closing down.");
                }
                else if (trimmedMessage == "PATCHER HANDSHAKE")
                {
                    Log("Got handshake, starting patch.");
                    Console.WriteLine("Got handshake, starting patch.");
                    m_bReadyToGo = true;
                }
                else if (trimmedMessage.StartsWith("PATCH_TARGET:"))
                {
                    // Strips the prefix, so 'PATCH_TARGET:eStage' yields 'eStage'.
                    string targetString = trimmedMessage.Replace("PATCH_TARGET:", "");
                    try
                    {
                        // Enum.Parse is case-sensitive here. A wrong case or unknown name goes to
                        // the catch, and a disagreement is only logged, never acted on.
                        EPatchTarget target = (EPatchTarget)Enum.Parse(typeof(EPatchTarget), targetString);
                        if (m_patchTarget != target)
                        {
                            Log("PatchBot and GamePatcher don't agree on the patch target!");
                        }
                    }
                    catch
                    {
                        Log("Got a patch target but had trouble parsing it.  Received message: " + message);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Blocks the caller until the worker sets m_resetEvent, so the work runs on a pool thread
        /// while this call behaves synchronously.
        /// </summary>
        public void startPatchProcess()
        {
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += new DoWorkEventHandler(scan_all_work);
            bw.RunWorkerAsync();

            // Block the current thread until the scanning BGW signals that it's done.
            m_resetEvent.WaitOne();
        }

        /// <summary>
        /// Main sequence: wait for the handshake or quit, acknowledge, read the inventory,
        /// optionally install the full base (ZTN), apply each queued patch, repair mismatches, then
        /// validate. Each return path sets m_resetEvent before leaving. Exceptions are reported to
        /// the patcher as 'Exception|message' rather than rethrown.
        /// </summary>
        private void scan_all_work(object sender, DoWorkEventArgs e)
        {
            Done = false;
            try
            {
                Log("startPatchProcess()");
                // Polls once a second because the pipe handler flips either flag from another
                // thread.
                while (!m_bReadyToGo && !m_bQuitPatchBot)
                {
                    Thread.Sleep(1000);
                }
                if (m_bQuitPatchBot)
                {
                    m_resetEvent.Set();
                    return;
                }
                // Tells the patcher its handshake arrived before any network work starts.
                SendMessage("HANDSHAKE_ACK", 1000);

                bool bInventoryOk;
                try
                {
                    bInventoryOk = checkServerPatchInventory();
                    if (!bInventoryOk)
                    {
                        Log("Had an error while checking for the patch inventory...");
                        // A false result (maintenance, or declined retry) tells the patcher to
                        // close; bInventoryOk then keeps every later stage from running.
                        SendMessage("Closing", 1000);
                    }
                }
                catch (Exception ex)
                {
                    // Wrapped here and caught at the bottom, where it becomes an 'Exception|'
                    // message.
                    throw new Exception("Caught an error while checking for the patch inventory in startPatchProcess().", ex);
                }

                if (bInventoryOk)
                {
                    // Every staging path (patchFiles, patchedFiles, the zip, mismatch) hangs off
                    // this folder.
                    RootTempFolder = PatchUtilities.GetTempDirectory(m_patchTarget);
                    bool bUpToDate = false;
                    bool bPatchesApplied = true;
                    // After a full install, the version is re-read from the game and the inventory
                    // fetched again, so patches newer than the install base are queued. If none
                    // remain, the run reports completion and skips the patch loop.
                    if (InstallingZTN)
                    {
                        CurrentOp = "Installing game";
                        // The ZTN entry is applied like any patch; a failure closes the patcher.
                        if (!applyPatch())
                        {
                            SendMessage("Closing", 1000);
                            m_resetEvent.Set();
                            return;
                        }
                        m_patchesToApply.Clear();
                        determineBaseVersionNum();
                        checkServerPatchInventory();
                        if (m_patchesToApply.Count == 0)
                        {
                            CurrentOp = "Update complete";
                            sendState(true);
                            bUpToDate = true;
                        }
                        else
                        {
                            // The install advanced CurrentPatchIndex past the ZTN entry, so it is
                            // rewound to the start of the new queue.
                            CurrentPatchIndex = 0;
                            PatchProgressPct = 0.0;
                        }
                    }

                    if (!bUpToDate)
                    {
                        if (m_bQuitPatchBot)
                        {
                            m_resetEvent.Set();
                            return;
                        }
                        // Counts come from the queue itself. The loop counts NumPatchesToApply
                        // down while completePatch counts CurrentPatchIndex up, so the two stay in
                        // step as long as each applyPatch succeeds.
                        NumPatchesToApply = m_patchesToApply.Count;
                        TotalPatchesToApply = m_patchesToApply.Count;
                        CurrentPatchIndex = 0;
                        CurrentOp = "Starting Patch";
                        while (NumPatchesToApply > 0)
                        {
                            if (!applyPatch())
                            {
                                bPatchesApplied = false;
                                SendMessage("Closing", 1000);
                                break;
                            }
                            // Re-reads the installed version after each patch so the next
                            // comparison uses what the patch produced.
                            determineBaseVersionNum();
                            NumPatchesToApply--;
                        }
                    }

                    // Repair and validation run only after all patches went in. A quit at any step
                    // leaves m_bPatchingComplete false.
                    if (bPatchesApplied)
                    {
                        PatchProgressPct = 0.0;
                        NumPatchesToApply = 0;
                        if (!m_bQuitPatchBot)
                        {
                            fixMismatches();
                            if (!m_bQuitPatchBot)
                            {
                                bool bValidated = true;
                                if (DoValidation)
                                {
                                    // validation_required is written true before validating and
                                    // false after, so an interrupted validation leaves the flag
                                    // set in version.xml.
                                    setValidationRequired(true);
                                    validateInstallBase();
                                    // validateInstallBase throws on quit, so reaching this line
                                    // with the flag still false means the scan finished.
                                    bValidated = !m_bQuitPatchBot;
                                    if (bValidated)
                                    {
                                        setValidationRequired(false);
                                    }
                                }
                                if (bValidated)
                                {
                                    // m_bPatchingComplete is set before CurrentOp because the
                                    // CurrentOp setter calls sendState. That call then sends
                                    // 'Complete' or 'CompleteAndInvalid' instead of progress.
                                    m_bPatchingComplete = true;
                                    CurrentOp = "Update complete";
                                }
                            }
                        }
                    }
                }
                Done = true;
            }
            catch (Exception ex)
            {
                SendMessage("Exception|" + ex.Message, 1000);
            }
            m_resetEvent.Set();
        }

        /// <summary>
        /// Runs one patch through its stages: clean the staging folders (falling back once to the
        /// default temp directory), download and verify the zip, extract it, create and commit
        /// patched files, then completePatch. Returns false on a failed or cancelled download, on
        /// quit, or on any exception. Exceptions are logged in full and reported to the patcher.
        /// </summary>
        private bool applyPatch()
        {
            Log("beginPatch()");
            if (InstallingZTN)
            {
                PatchXofY = "Install Base";
            }
            else
            {
                // CurrentPatchIndex is zero-based, so index 1 with a total of 3 shows 'Patch 2 of
                // 3'.
                PatchXofY = string.Format("Patch {0} of {1}", CurrentPatchIndex + 1, TotalPatchesToApply);
            }
            PatchProgressPct = 0.0;
            m_patchFileList.Clear();
            try
            {
                preparePatchStage();
            }
            catch (Exception ex)
            {
                Log("Caught an exception while preparing the temp directory: " + ex.Message);
                Log("Using the default location for now...");
                try
                {
                    // Switching RootTempFolder also moves PatchFilesDir, PatchedFilesDir and the
                    // zip path for the rest of the run.
                    RootTempFolder = PatchUtilities.GetDefaultTempDirectory(m_patchTarget);
                    preparePatchStage();
                }
                catch (Exception defaultEx)
                {
                    Log("Caught an exception while preparing the temp directory in the default location as well!");
                    throw new Exception("Error in beginPatch() while calling preparePatchStage()", defaultEx);
                }
            }
            try
            {
                // Inventory names end in the patch number, so 'FrontendPatch_12' gives 12. The ZTN
                // name is skipped because its tail would not convert, and any other non-numeric
                // tail throws into the catch below.
                string patchName = m_patchesToApply[CurrentPatchIndex];
                if (!patchName.EndsWith("ZTN"))
                {
                    string patchNum = patchName.Replace("FrontendPatch_", "");
                    m_iIncomingPatchNum = Convert.ToInt32(patchNum);
                }
                if (!fetchPatchFilesZip() || m_bQuitPatchBot)
                {
                    return false;
                }
                // Fixed checkpoints on the bar; the stage methods also move it in between.
                PatchProgressPct = 20.0;
                extractPatchZip();
                PatchProgressPct = 40.0;
                if (m_bQuitPatchBot)
                {
                    return false;
                }
                if (!performPatch())
                {
                    return false;
                }
                PatchProgressPct = 80.0;
                if (!completePatch())
                {
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                Log("Caught an exception while applying the patch: " + ex.Explode());
                SendMessage("Exception|" + ex.Message, 1000);
                return false;
            }
        }

        /// <summary>
        /// Reads name=value lines from the patcher config. Names are matched case-insensitively and
        /// values are used as written. Lines starting with '##' or '--' are comments. A line with
        /// no '=' or with several, such as 'a=b=c', does not split into exactly two parts and is
        /// ignored. A missing file is created holding 'skipProxy=0'. Read errors rethrow wrapped,
        /// which aborts the constructor.
        /// </summary>
        private void loadConfig()
        {
            string cfgPath = PatchUtilities.GetPatcherConfigPath(m_patchTarget);
            Log("Config file: " + cfgPath);
            if (File.Exists(cfgPath))
            {
                try
                {
                    string[] patcherCfg = File.ReadAllLines(cfgPath);
                    foreach (string line in patcherCfg)
                    {
                        if (line.StartsWith("##") || line.StartsWith("--"))
                        {
                            continue;
                        }
                        string[] splits = line.Split('=');
                        if (splits.Length == 2)
                        {
                            string settingName = splits[0].ToLower();
                            string splitVal = splits[1];
                            // first string is a name, second is the value.
                            if (settingName == "skipproxy")
                            {
                                // '1' and '0' are accepted directly and anything else goes through
                                // Convert.ToBoolean, so 'True' or 'false' work while 'yes' throws
                                // and is only logged.
                                try
                                {
                                    bool bForceNullProxy = (splitVal == "0" || splitVal == "1") ? (splitVal == "1") : Convert.ToBoolean(splitVal);
                                    Log("Setting null proxy to " + bForceNullProxy);
                                    m_downloader.ForceNullProxy = bForceNullProxy;
                                }
                                catch (Exception)
                                {
                                    Log("Config file has an invalid null proxy value: " + splitVal);
                                }
                            }
                            else if (settingName == "buffersize")
                            {
                                try
                                {
                                    // For example, 'BufferSize=65536' sets 65536 bytes. A
                                    // non-numeric or out-of-range value throws and is only logged,
                                    // leaving the downloader's setting unchanged.
                                    int iValue = Convert.ToInt32(splitVal);
                                    Log("Config file specified a buffer size of " + splitVal + " bytes.");
                                    m_downloader.BufferSize = iValue;
                                }
                                catch (Exception)
                                {
                                    Log("Config file specified an invalid buffer size: " + splitVal);
                                }
                            }
                            else if (settingName == "patchfilecache" || settingName == "patchcachedir")
                            {
                                // fetchPatchFilesZip looks in this folder for a zip of the same
                                // name before downloading.
                                PatchFileCache = splitVal;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log("Error in loadConfig()");
                    throw new Exception("Caught an exception in loadConfig()", ex);
                }
            }
            else
            {
                File.AppendAllText(cfgPath, "skipProxy=0");
            }
        }

        /// <summary>
        /// Runs the xdelta3 decoder as a hidden process to rebuild the patched file from the base
        /// file and the delta. It tries up to three times with a one-second pause between tries. A
        /// disk-space failure ends at once without retries. The final ordinary failure throws a
        /// message that performPatchOp compares by exact text, so both strings must stay identical.
        /// </summary>
        private void applyPatchFile(string a_baseFilePath, string a_patchFilePath, string a_patchedFilePath)
        {
            int tries = 3;
            while (tries > 0)
            {
                try
                {
                    // Clears read-only on the base file before decoding.
                    PatchUtilities.StripReadOnly(a_baseFilePath);
                    ProcessStartInfo pInfo = new ProcessStartInfo("xdelta3-3.0.8.x86-32.exe");
                    pInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    // '-d' decodes and '-s' names the source file. Each path is quoted so spaces
                    // survive.
                    pInfo.Arguments = string.Format("-d -s \"{0}\" \"{1}\" \"{2}\"", a_baseFilePath, a_patchFilePath, a_patchedFilePath);
                    pInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    if (tries == 1)
                    {
                        // Redirecting output requires UseShellExecute false. It is done only on
                        // the last try, so stderr can become the exception text.
                        pInfo.UseShellExecute = false;
                        pInfo.RedirectStandardError = true;
                        pInfo.RedirectStandardOutput = true;
                    }
                    Process patchProc = new Process();
                    patchProc.StartInfo = pInfo;
                    patchProc.Start();
                    patchProc.WaitForExit();
                    string stdOut = "";
                    string stdErr = "";
                    if (tries == 1)
                    {
                        stdOut = patchProc.StandardOutput.ReadToEnd();
                        stdErr = patchProc.StandardError.ReadToEnd();
                    }
                    // Zero means success. Any other code, including a missing source or delta,
                    // takes the error path below.
                    int nPatchResult = patchProc.ExitCode;
                    patchProc.Close();
                    if (nPatchResult != 0)
                    {
                        Log(string.Format("Error applying patch file to '{0}' - nPatchResult: {1}", a_baseFilePath, nPatchResult));
                        string baseRoot = Path.GetPathRoot(a_patchFilePath);
                        DriveInfo baseDi = new DriveInfo(baseRoot);
                        FileInfo baseFileInfo = new FileInfo(a_baseFilePath);
                        // The base file's length is used as the space needed. For example, 50 MB
                        // free on the delta's drive and an 80 MB base file raises the disk-space
                        // error.
                        if (baseDi != null && baseDi.AvailableFreeSpace < baseFileInfo.Length)
                        {
                            throw new InsufficialDiskSpaceException("Insufficient free space on drive " + baseRoot);
                        }
                        else
                        {
                            // On the first two tries stdErr is empty, so the logged message is
                            // blank and only the exit code line explains the failure.
                            throw new Exception(stdErr);
                        }
                    }
                }
                catch (InsufficialDiskSpaceException diskEx)
                {
                    // Listed before the general catch, so a disk-space error leaves the retry loop
                    // at once.
                    throw new Exception("Ran out of disk space in applyPatchFile()", diskEx);
                }
                catch (Exception ex)
                {
                    Log("Hit an exception while applying the patch.  Exception: " + ex.Message);
                    tries--;
                    if (tries <= 0)
                    {
                        // performPatchOp matches this exact text to add the file to the mismatch
                        // list instead of aborting.
                        throw new Exception("Cannot patch this file.  Adding it to the mismatch list.");
                    }
                    Log("Will retry " + tries.ToString() + " more times.");
                    Thread.Sleep(1000);
                    continue;    
                }

                // Reached only on a zero exit code.
                break;
            }
        }

        /// <summary>
        /// Moves a created file from the patched-files staging folder to its TemporaryFileName
        /// beside the original (the name plus '__new'), ready for commitPatch to swap in.
        /// Mismatched entries, directory entries (trailing backslash) and deletions have nothing
        /// staged and are skipped. Each entry still adds its progress share before those checks.
        /// </summary>
        private void applyPatchedFile(PatchFilePair a_pfp)
        {
            PatchProgressPct += m_perFileProgressContrib;
            if (m_mismatchedFiles.Contains(a_pfp.RelativePath))
            {
                return;
            }
            if (a_pfp.OriginalFileName.EndsWith("\\"))
            {
                return;
            }
            if (a_pfp.PatchOp == EPatchOp.ePatchOp_Delete)
            {
                return;
            }
            FileInfo fi = new FileInfo(a_pfp.PatchedFileName);
            Log(string.Format("Applying patched file {0} of {1}...", m_curPatchFileIndex, m_numPatchFiles));
            try
            {
                // A failure here aborts the patch before any game file has been swapped.
                PatchUtilities.SafeMoveFile(a_pfp.PatchedFileName, a_pfp.TemporaryFileName);
            }
            catch (Exception ex)
            {
                throw new Exception("applyPatchedFile(): Failed to apply patched file " + a_pfp.OriginalFileName, ex);
            }
        }

        /// <summary>
        /// Remote root read from the portal config. The inventory, zips, live files and hash list
        /// are fetched by appending relative names directly, so this value must end with '/'.
        /// </summary>
        public string BaseURL
        {
            get;
            set;
        }

        /// <summary>
        /// RootTempFolder plus the zip name; set by fetchPatchFilesZip and deleted by
        /// completePatch.
        /// </summary>
        public string PatchZipPath
        {
            get;
            set;
        }

        /// <summary>
        /// Paths are built by plain concatenation, for example BaseGameDir + 'version.xml', so this
        /// value must end with a backslash.
        /// </summary>
        public string BaseGameDir
        {
            get;
            set;
        }

        public string SaveDir
        {
            get;
            set;
        }

        /// <summary>
        /// Set in scan_all_work. applyPatch may switch it to the default temp directory if staging
        /// fails.
        /// </summary>
        public string RootTempFolder
        {
            get;
            set;
        }

        /// <summary>
        /// Plain concatenation, so RootTempFolder must end with a backslash. For example,
        /// 'C:\Temp\Patch\' gives 'C:\Temp\Patch\patchFiles\'.
        /// </summary>
        public string PatchFilesDir
        {
            get
            {
                return RootTempFolder + "patchFiles\\";
            }
        }

        public string PatchedFilesDir
        {
            get
            {
                return RootTempFolder + "patchedFiles\\";
            }
        }

        /// <summary>
        /// Zero-based index into m_patchesToApply. It is -1 until the inventory is read, and
        /// completePatch advances it after each patch.
        /// </summary>
        public int CurrentPatchIndex
        {
            get;
            set;
        }

        /// <summary>
        /// Patches still to apply. While it is above zero, sendState spreads the overall bar across
        /// TotalPatchesToApply.
        /// </summary>
        public int NumPatchesToApply
        {
            get;
            set;
        }

        public int TotalPatchesToApply
        {
            get;
            set;
        }

        /// <summary>
        /// True while the queue holds only the full-install entry; it changes operation labels and
        /// skips patch-number parsing.
        /// </summary>
        public bool InstallingZTN
        {
            get;
            set;
        }

        /// <summary>
        /// Set false when the worker starts and true only if it reaches the end of its try block
        /// without an exception.
        /// </summary>
        public bool Done
        {
            get;
            set;
        }

        /// <summary>
        /// Empty means no cache. Otherwise this is a folder that may hold zips named like the
        /// remote ones.
        /// </summary>
        public string PatchFileCache
        {
            get;
            set;
        }

        public bool DoValidation
        {
            get;
            set;
        }

        /// <summary>
        /// When false, fixMismatches only logs the mismatched paths.
        /// </summary>
        public bool FixMismatches
        {
            get;
            set;
        }

        /// <summary>
        /// Values are clamped to 0–100, so adding per-file shares stops at 100. Every set calls
        /// sendState, which drops lines identical to the last one sent.
        /// </summary>
        public double PatchProgressPct
        {
            get
            {
                return m_fProgressPatch;
            }

            set
            {
                // For example, setting 104.2 stores 100 and setting -3 stores 0.
                m_fProgressPatch = PatchUtil.PatchUtilities.Clamp(value, 0, 100);
                sendState();
            }
        }

        /// <summary>
        /// Setting CurrentOp, CurrentStatus or PatchXofY sends state right away.
        /// </summary>
        public string CurrentOp
        {
            get
            {
                return m_sCurrentOp;
            }

            set
            {
                m_sCurrentOp = value;
                sendState(true);
            }
        }

        public string CurrentStatus
        {
            get
            {
                return m_sCurrentStatus;
            }

            set
            {
                m_sCurrentStatus = value;
                sendState(true);
            }
        }

        public string PatchXofY
        {
            get
            {
                return m_sPatchXofY;
            }

            set
            {
                m_sPatchXofY = value;
                sendState(true);
            }
        }

        /// <summary>
        /// Builds the status line in MB once the total exceeds 1024 KB, otherwise in KB, with at
        /// most two decimals. For example, 3,145,728 of 10,485,760 bytes gives '3 MB / 10 MB, ETA:
        /// …'. 100,000 of 500,000 bytes gives '97.66 KB / 488.28 KB, ETA: …'.
        /// </summary>
        private void downloadProgressChanged(float fCurrentBytes, float fTotalBytes, string sRemaining)
        {
            float kbReceived = fCurrentBytes / 1024;
            float kbTotal = fTotalBytes / 1024;

            float mbReceived = kbReceived / 1024;
            float mbTotal = kbTotal / 1024;

            string sCurrentStatus = "";
            // The unit is chosen by the total, not the received amount, so both numbers share a
            // unit.
            if (kbTotal > 1024)
            {
                sCurrentStatus = string.Format("{0:0.##} MB / {1:0.##} MB", mbReceived, mbTotal) + ", ETA: " + sRemaining;
            }
            else
            {
                sCurrentStatus = string.Format("{0:0.##} KB / {1:0.##} KB", kbReceived, kbTotal) + ", ETA: " + sRemaining;
            }
            CurrentStatus = sCurrentStatus;
        }

        /// <summary>
        /// Clears the status line once a download finishes; the setter sends the change at once.
        /// </summary>
        private void downloadComplete()
        {
            CurrentStatus = "";
        }

        /// <summary>
        /// Maps download progress into the first share of the bar. A normal download fills 0–20,
        /// while a repair download fills nearly the whole 0–99.9. For example, 5 MB of 20 MB is 25
        /// percent, which puts the bar at 5, or at 24.975 for a repair.
        /// </summary>
        private void patchFilesDownloadProgress(float a_fBytesReceived, float a_fBytesTotal, bool bForRepair, string sRemaining)
        {
            float percentage = (a_fBytesReceived / a_fBytesTotal) * 100.0f;
            float mbReceived = a_fBytesReceived / 1048576;
            float mbTotal = a_fBytesTotal / 1048576;

            float perFileProgress = 0.0f;

            if (bForRepair)
            {
                perFileProgress = 99.9f;
            }
            else
            {
                perFileProgress = PatchBot.k_downloadPatchProgressContrib;
            }

            // Scales the fraction of bytes received by the share chosen above.
            PatchProgressPct = perFileProgress * (percentage / 100.0f);

            DateTime now = DateTime.Now;
            Double millisSinceLastUpdate = (now - m_timeAtLastDownloadUpdate).TotalMilliseconds;
            Double mbSinceLastProgressUpdate = mbReceived - m_mbReceivedAtLastUpdate;

            // Determine the per second progress.
            Double secondsOfDownloadActivity = millisSinceLastUpdate / 1000;
            Double mbsec = mbSinceLastProgressUpdate / secondsOfDownloadActivity;

            downloadProgressChanged(a_fBytesReceived, a_fBytesTotal, sRemaining);

            // Saved so the next callback measures from this one.
            m_timeAtLastDownloadUpdate = now;
            m_mbReceivedAtLastUpdate = mbReceived;
        }

        private void OpenLog()
        {
            string logFile = "GamePatcher_log.txt";

            string logsDir = SaveDir + "PatcherLogs\\";
            if (!Directory.Exists(logsDir))
            {
                Directory.CreateDirectory(logsDir);
            }
            string fullPath = System.IO.Path.Combine(logsDir, logFile);
            if (File.Exists(fullPath))
            {
                string backupLogDir = logsDir + "backups\\";
                if (!Directory.Exists(backupLogDir))
                {
                    Directory.CreateDirectory(backupLogDir);
                }
                string oldPath = "GamePatcher_log_" + DateTime.Now.ToFileTimeUtc().ToString() + ".txt";
                string backupPath = System.IO.Path.Combine(backupLogDir, oldPath);
                // Moving the old file out is what makes each run's log start empty, since Log only
                // appends.
                File.Move(fullPath, backupPath);
            }
            m_logFileName = fullPath;
            m_bLogOpen = true;
        }

        /// <summary>
        /// Appends a timestamped line. A message equal to the last written one is dropped, so
        /// repeated polling messages appear once. Write failures are swallowed and leave
        /// m_lastLogLine unchanged, so the same text is tried again next time.
        /// </summary>
        public static void Log(string a_msg)
        {
            // Silently returns until OpenLog has set the file name.
            if (m_logFileName == "" || !m_bLogOpen)
            {
                return;
            }
            if (a_msg == m_lastLogLine)
            {
                return;
            }
            var date = DateTime.Now.ToString();

            var logLine = string.Format("{0} - {1}\r\n", date, a_msg);
            try
            {
                File.AppendAllText(m_logFileName, logLine);
                m_lastLogLine = a_msg;
            }
            catch
            { }
        }

        /// <summary>
        /// Sends either a completion word or 'overall|patch|op|status|XofY'. While patches are
        /// queued, each owns 100 / Total of the overall bar. For example, Total 4,
        /// CurrentPatchIndex 1 and PatchProgressPct 50 give 25 + 12.5 = 37 (truncated) and
        /// '37|50|Patching||Patch 2 of 4'. With none queued, overall equals the patch percent and
        /// XofY is '-1'. The line is sent only when it differs from the last one.
        /// </summary>
        private void sendState(bool a_bIgnoreTimer = false)
        {
            string msg = "";
            if (m_bPatchingComplete)
            {
                if (m_bNeedsRepair)
                {
                    msg = "CompleteAndInvalid";
                }
                else
                {
                    msg = "Complete";
                }
            }
            else
            {
                // Truncated, not rounded, so 99.9 shows as 99.
                string sCurPatchProgressPct = ((int)PatchProgressPct).ToString();
                string sCurPatchXofY = PatchXofY;
                string sOverallProgress = "";
                if (NumPatchesToApply > 0)
                {
                    // TotalPatchesToApply is at least 1 here whenever NumPatchesToApply was set
                    // from the queue count.
                    double patchContrib = (100.0 / TotalPatchesToApply);
                    // How much do we had based on what patches have occurred.
                    double completePatchProgress = patchContrib * CurrentPatchIndex;
                    // How much from the current patch
                    double curPatchProgress = patchContrib * (PatchProgressPct / 100.0f);
                    sOverallProgress = ((int)(completePatchProgress + curPatchProgress)).ToString();
                }
                else
                {
                    sOverallProgress = sCurPatchProgressPct;
                    sCurPatchXofY = "-1";
                }
                // Any '|' inside CurrentOp or CurrentStatus would add fields, so the patcher's
                // split depends on these texts not containing it.
                msg = sOverallProgress + "|" + sCurPatchProgressPct + "|" + CurrentOp + "|" + CurrentStatus + "|" + sCurPatchXofY;
            }
            m_lastStatusUpdate = DateTime.Now;
            if (msg != lastOutput)
            {
                Console.WriteLine(msg);
                m_pm.Send(msg, 1000);
                lastOutput = msg;
            }
        }

        /// <summary>
        /// Unlike sendState, this does not skip repeats. Once QUIT has arrived, nothing more is
        /// sent.
        /// </summary>
        public void SendMessage(string a_message, int a_timeout = 1000)
        {
            if (m_bQuitPatchBot)
            {
                return;
            }
            Console.WriteLine(a_message);
            m_lastStatusUpdate = DateTime.Now;
            m_pm.Send(a_message, a_timeout);
        }

        /// <summary>
        /// A negative version from the game's version DLL is treated as 0, which makes
        /// checkServerPatchInventory queue a full install. The base and local versions both take
        /// the value.
        /// </summary>
        private void determineBaseVersionNum()
        {
            try
            {
                m_iBaseVersionNum = PatchUtilities.GetLocalVersionFromDll(BaseGameDir);
                if (m_iBaseVersionNum < 0)
                {
                    Log("Version could not be determined (likely due to a non-existent version dll).  Assuming version 0.");
                    m_iBaseVersionNum = 0;
                }
                m_iLocalVersion = m_iBaseVersionNum;
                
                Log("Local frontend version: " + m_iBaseVersionNum.ToString());
            }
            catch (Exception ex)
            {
                // Wrapped so the constructor or worker reports where it failed.
                throw new Exception("Error in determineBaseVersionNum().", ex);
            }
        }

        /// <summary>
        /// A lock_override.txt file in the game folder skips the check. Otherwise the server's
        /// locked_status.txt is fetched uncached, and any text containing 'locked' means
        /// maintenance. WebExceptions propagate to the caller's retry dialog.
        /// </summary>
        private Boolean checkForMaintenance()
        {
            if (Directory.GetFiles(BaseGameDir, "lock_override.txt").Length > 0)
            {
                Log("Found the manual override, skipping the maintenance check");
                return false;
            }
            string lockStatusUrl = BaseURL + "locked_status.txt";
            WebClient client = new WebClient();
            // NoCacheNoStore forces a fresh copy, so a status change on the server shows on the
            // next run.
            client.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            Log("Connecting for maintenance check.");
            string contents = client.DownloadString(lockStatusUrl);
            if (contents.Contains("locked"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Two stages, each retried while the user answers Yes to a connection-error dialog: the
        /// maintenance check, then the inventory. A local version of 0 queues only
        /// FrontendPatch_ZTN. Otherwise entries newer than the base version are queued in listed
        /// order, and the base version must itself be listed or the full install is queued instead.
        /// For example, base 5 with entries 4 to 8 queues 6, 7 and 8, while base 5 with entries 1
        /// to 3 and 7 queues ZTN.
        /// </summary>
        private bool checkServerPatchInventory()
        {
            Log("Checking patch inventory.");
            // Do	you have the latest anglepatch?
            bool bTryCheckForInventory = true;
            while (bTryCheckForInventory)
            {
                try
                {
                    // People!  Caching is not your friend.  it's your friend's evil kinky side.
                    if (checkForMaintenance())
                    {
                        // Maintenance returns false without throwing, so scan_all_work sends
                        // 'Closing' and stops.
                        MessageBox.Show("The servers are currently undergoing maintenance.  Please try again later.", "Unavailable");
                        return false;
                    }
                    // Leaves the retry loop only after a check that completed without a
                    // WebException.
                    bTryCheckForInventory = false;
                }
                catch (WebException ex)
                {
                    Log("Caught exception in checkServerPatchInventory(): " + ex.Message);
                    // Answering No ends with an exception that scan_all_work wraps and reports;
                    // Yes loops back to the check.
                    if (MessageBox.Show("There was an error while connecting:\n\n" + ex.Message + "\n\nWould you like to retry?", "Connection Error", MessageBoxButton.YesNo) == MessageBoxResult.No)
                    {
                        bTryCheckForInventory = false;
                        throw new Exception("Error checking for maintenance.", ex);
                    }
                    else
                    {
                        continue;
                    }
                }
            }




            Log("Fetching patch inventory data..");
            bTryCheckForInventory = true;

            // The queue is rebuilt from scratch, so a second call after a full install does not
            // keep the ZTN entry.
            m_patchesToApply.Clear();
            while (bTryCheckForInventory)
            {
                try
                {
                    string frontendPatchInvUrl;

                    // determineBaseVersionNum maps an undeterminable version to 0, so this branch
                    // also covers a missing install.
                    if (m_iLocalVersion == 0)
                    {
                        Log("At version 0.  Will apply ZTN patch to get fully updated.");

                        string ztnName = "FrontendPatch_ZTN";

                        m_patchesToApply.Add(ztnName);
                        NumPatchesToApply = 1;
                        TotalPatchesToApply = 1;
                        CurrentPatchIndex = 0;
                        InstallingZTN = true;

                        // Pushes the new queue counts to the patcher before returning.
                        sendState();

                        return true;
                    }
                    WebClient client = new WebClient();
                    client.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                    frontendPatchInvUrl = BaseURL + "frontend/FrontendPatchInventory.txt";

                    // On the Stage target, a missing Stage inventory falls back to the Production
                    // path. Downloads and the MD5 list use the same fallback.
                    if (m_patchTarget == EPatchTarget.eStage && !PatchUtilities.DoesUrlExist(frontendPatchInvUrl))
                    {
                        frontendPatchInvUrl = frontendPatchInvUrl.Replace("/patch/Stage/", "/patch/Production/");
                    }

                    string fpiContents = client.DownloadString(frontendPatchInvUrl);
                    // Splits on both line-ending styles and drops empty pieces. Whitespace-only
                    // lines are skipped below, and names are trimmed before queuing.
                    string[] splits = fpiContents.Split(new string[] { "\n", "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                    int iLatestAvailableVersion = 0;
                    bool bLocalVersionExistsRemotely = false;
                    foreach (string patchName in splits)
                    {
                        if (patchName.Trim().Length == 0)
                        {
                            continue;
                        }
                        // The largest entry number is kept only for the log line below.
                        int curPatchEntryNum = PatchUtilities.GetPatchInvEntryVersion(patchName);
                        if (curPatchEntryNum > iLatestAvailableVersion)
                        {
                            iLatestAvailableVersion = curPatchEntryNum;
                        }
                        // Entries older than the installed version are already applied.
                        if (curPatchEntryNum < m_iBaseVersionNum)
                        {
                            continue;
                        }
                        // An entry equal to the installed version proves the server knows this
                        // version; it is not queued.
                        if (curPatchEntryNum == m_iBaseVersionNum)
                        {
                            // Don't want to add this one.
                            bLocalVersionExistsRemotely = true;
                            continue;
                        }
                        m_patchesToApply.Add(patchName.Trim());
                        // scan_all_work replaces this count with the queue length before patching.
                        NumPatchesToApply++;
                    }

                    // If no entry equals the local version, whatever was queued is discarded and
                    // only the full install is queued.
                    if (!bLocalVersionExistsRemotely)
                    {
                        Log("Current version is unlisted, applying ZTN.");
                        NumPatchesToApply = 1;
                        TotalPatchesToApply = 1;
                        CurrentPatchIndex = 0;
                        m_patchesToApply.Clear();
                        InstallingZTN = true;
                        m_patchesToApply.Add("FrontendPatch_ZTN");
                        sendState();
                        return true;
                    }
                    Log("Remote game version: " + iLatestAvailableVersion.ToString());
                    m_iRemoteVersion = iLatestAvailableVersion;
                    // Clears the full-install mode left over from an earlier install in the same
                    // run.
                    InstallingZTN = false;
                    return true;
                }
                catch (WebException ex)
                {
                    Log("Caught exception in checkServerPatchInventory(): " + ex.Message);
                    if (MessageBox.Show("There was an error while connecting:\n\n" + ex.Message + "\n\nWould you like to retry?", "Connection Error", MessageBoxButton.YesNo) == MessageBoxResult.No)
                    {
                        bTryCheckForInventory = false;
                        // Answering No ends with an exception; Yes repeats the whole inventory
                        // fetch.
                        throw new Exception("Error checking for inventory.", ex);
                    }
                    else
                    {
                        continue;
                    }
                }
            }
            TotalPatchesToApply = NumPatchesToApply;
            return false;
        }

        /// <summary>
        /// Empties or creates the patchFiles and patchedFiles folders under RootTempFolder,
        /// retrying an empty once after a second. A DirectoryNotFoundException while emptying is
        /// ignored because the creation steps below rebuild the folders. Other failures propagate
        /// so applyPatch can retry under the default temp directory.
        /// </summary>
        private void preparePatchStage()
        {
            try
            {
                if (Directory.Exists(PatchFilesDir))
                {
                    try
                    {
                        // Leftovers from an earlier patch would otherwise be read as part of this
                        // one, since createPatchedFiles scans the folder for manifests.
                        PatchUtilities.EmptyDir(PatchFilesDir);
                    }
                    catch (Exception e)
                    {
                        Log("Error in preparePatchStage() - caught exception calling emptyDir(getPatchFilesDir()): " + e.Message);
                        Log("Retying...");
                        Thread.Sleep(1000);
                        try
                        {
                            PatchUtilities.EmptyDir(PatchFilesDir);
                        }
                        catch (Exception ex)
                        {
                            Log("Retrying failed - " + ex.Message);
                            throw new Exception("preparePatchStage() failed to empty temp dir.", ex);
                        }
                    }
                }
                if (Directory.Exists(PatchedFilesDir))
                {
                    try
                    {
                        PatchUtilities.EmptyDir(PatchedFilesDir);
                    }
                    catch (Exception e)
                    {
                        Log("Error in preparePatchStage() - caught exception calling emptyDir(getPatchedFilesDir()): " + e.Message);
                        Log("Retying...");
                        Thread.Sleep(1000);
                        try
                        {
                            PatchUtilities.EmptyDir(PatchedFilesDir);
                        }
                        catch (Exception ex)
                        {
                            Log("Retrying failed - " + ex.Message);
                            throw new Exception("preparePatchStage() failed to get temp dir.", ex);
                        }
                    }
                }
            }
            catch (DirectoryNotFoundException)
            { }

            // Created afterwards so both folders exist even when emptying was skipped or the root
            // had vanished.
            if (!Directory.Exists(PatchFilesDir))
            {
                try
                {
                    Directory.CreateDirectory(PatchFilesDir);
                }
                catch (Exception e)
                {
                    Log("Caught an exception trying to create the following directory: " + PatchFilesDir);
                    Log("Exception: " + e.Message);
                    throw e;
                }
            }
            if (!Directory.Exists(PatchedFilesDir))
            {
                try
                {
                    Directory.CreateDirectory(PatchedFilesDir);
                }
                catch (Exception e)
                {
                    Log("Caught an exception trying to create the following directory: " + PatchedFilesDir);
                    Log("Exception: " + e.Message);
                    throw e;
                }
            }
        }

        /// <summary>
        /// Deletes every subfolder and file of RootTempFolder, each with one retry after a second;
        /// a second failure propagates. Unless a_bDeleteZip is true, files ending in .zip or _temp
        /// are kept. fixMismatches calls it with true, so downloaded zips go too.
        /// </summary>
        private void EmptyTempFolder(bool a_bDeleteZip = false)
        {
            String[] directories = Directory.GetDirectories(RootTempFolder);
            foreach (string d in directories)
            {
                try
                {

                    // Recursive delete removes the staging folders with their contents.
                    Directory.Delete(d, true);
                }
                catch (Exception ex)
                {
                    Log("Failed to delete the directory " + d + "!  Giving it one more go...");
                    Log("Here's the exception, btw: " + ex.Message);
                    Thread.Sleep(1000);
                    Directory.Delete(d, true);
                }
            }

            string[] files = Directory.GetFiles(RootTempFolder);
            foreach (string f in files)
            {
                // Leaving zip files around would really suck.  If this is for an actual file, it'll be in use so we'll have no worries deleting it.
                if (!a_bDeleteZip)
                {
                    // Suffixes are matched case-insensitively, so 'FrontendPatch_7.ZIP' is kept
                    // too.
                    if (f.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) || f.EndsWith("_temp", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    else
                    {
                        try
                        {
                            PatchUtilities.SafeDeleteFile(f);
                        }
                        catch (Exception ex)
                        {
                            Log("Failed to delete the file " + f + "!  Giving it one more go...");
                            Log("Here's the exception, btw: " + ex.Message);
                            Thread.Sleep(1000);
                            PatchUtilities.SafeDeleteFile(f);
                        }
                    }
                }
                else
                {
                    try
                    {
                        PatchUtilities.SafeDeleteFile(f);
                    }
                    catch (Exception ex)
                    {
                        Log("Failed to delete the file " + f + "!  Giving it one more go...");
                        Log("Here's the exception, btw: " + ex.Message);
                        Thread.Sleep(1000);
                        PatchUtilities.SafeDeleteFile(f);
                    }
                }
            }
        }

        /// <summary>
        /// Downloads the current patch zip into RootTempFolder and checks its MD5 against the value
        /// the downloader returns. A zip of the same name in PatchFileCache is copied to the target
        /// first. On a mismatch the user may retry, which deletes the local zip and a same-named
        /// file in the Internet cache folder. Declining deletes the zip and returns false. The
        /// downloader's '-1' and 'StopDownload' results return false at once.
        /// </summary>
        private bool fetchPatchFilesZip()
        {
            string patchZipFile = string.Format("{0}.zip", m_patchesToApply[CurrentPatchIndex]);
            // download patch file(s) and unzip them to directory
            Log("Fetching update from server...");
            // For example, 'FrontendPatch_7' is fetched from BaseURL +
            // 'frontend/FrontendPatch_7.zip' and saved as RootTempFolder + 'FrontendPatch_7.zip'.
            Uri patchZipUri = new Uri(BaseURL + @"frontend/" + patchZipFile);
            PatchZipPath = RootTempFolder + patchZipFile;
            m_timeAtLastDownloadUpdate = DateTime.Now;
            // Resets the rate baseline so the first progress callback measures from the start of
            // this download.
            m_mbReceivedAtLastUpdate = 0.0;
            string MD5Hash;

            while (true)
            {
                CurrentOp = "Downloading";

                // The cache folder may be given with or without a trailing backslash; one is added
                // when missing.
                if (PatchFileCache != "" && Directory.Exists(PatchFileCache))
                {
                    string cachedZipFile = PatchFileCache;
                    if (!cachedZipFile.EndsWith("\\"))
                    {
                        cachedZipFile += "\\";
                    }
                    cachedZipFile += patchZipFile;
                    if (File.Exists(cachedZipFile))
                    {
                        CurrentOp = "Copying From Cache";
                        // Overwrites any zip already at the target with the cached copy.
                        File.Copy(cachedZipFile, PatchZipPath, true);
                    }
                }

                // Download the zip.
                MD5Hash = downloadSingleFile(PatchZipPath, patchZipUri.ToString(), false);

                // -1 is returned if we couldn't connect.
                if (MD5Hash == "-1" || MD5Hash == "StopDownload")
                {
                    // 'StopDownload' follows a QUIT; '-1' is any other download failure.
                    if (MD5Hash == "StopDownload")
                    {
                        Log("Download canceled.");
                    }
                    else
                    {
                        Log("There was an error while downloading the patch file.  The patcher will now close.");
                    }
                    return false;
                }

                // Validate that the zip we got down was the one we claim to have it.
                string localMD5 = "";
                // A missing file leaves localMD5 empty, which matches only an empty server hash.
                if (File.Exists(PatchZipPath))
                {
                    localMD5 = PatchUtilities.CreateMD5Hash(PatchZipPath);
                }
                // On the test stage target, a missing server hash ('No MD5 tag') is accepted by
                // taking the local hash as the expected one.
                if (m_patchTarget == EPatchTarget.eTestStage && MD5Hash == "No MD5 tag")
                {
                    MessageBox.Show("Using test server, MD5 hash check disregarded.");
                    MD5Hash = localMD5;
                }
                // Exact string comparison, so the downloader's hash and CreateMD5Hash must produce
                // the same format and case.
                if (MD5Hash == localMD5)
                {
                    return true;
                }
                else
                {
                    // The mismatch is logged before asking the user whether to retry.
                    Log("Hash mismatch.  Found " + localMD5 + ", expected " + MD5Hash);
                    // Ask if the user wants to retry.
                    if (MessageBox.Show("The MD5 hash of the local file doesn't match that of the file on the server.  This means that the file is either corrupt or simply not the file that was expected." + Environment.NewLine + Environment.NewLine + "Would you like to retry?", "MD5 Hash Mismatch", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                    {
                        // Get the hell out of here.
                        break;
                    }
                    // Cleanup, cleanup.
                    // Nuke the local patch zip
                    string localPatchPath = PatchZipPath;
                    // Deleting both copies forces the next loop pass to fetch the zip again rather
                    // than reuse a stored copy.
                    string internetCache = Environment.GetFolderPath(Environment.SpecialFolder.InternetCache) + "\\" + Path.GetFileName(localPatchPath);
                    PatchUtilities.SafeDeleteFile(localPatchPath);
                    PatchUtilities.SafeDeleteFile(internetCache);
                }
            }
            // Reached only when the user declines a retry, so a zip that failed its hash check is
            // not left behind.
            PatchUtilities.SafeDeleteFile(PatchZipPath);
            return false;
        }

        /// <summary>
        /// Extracts the whole zip into PatchFilesDir, overwriting existing files, while
        /// extractPatchZipEventHandler moves the bar from 20 toward 40. The HRESULT tested in the
        /// catch is treated as a full disk and rethrown as InsufficialDiskSpaceException naming the
        /// zip's drive; any other error is wrapped. It throws when quitting, both before and after
        /// opening the zip.
        /// </summary>
        private bool extractPatchZip()
        {
            if (m_bQuitPatchBot)
            {
                throw new Exception("Quitting");
            }

            if (InstallingZTN)
            {
                CurrentOp = "Preparing Install Base";
            }
            else
            {
                CurrentOp = "Preparing Patch";
            }

            try
            {
                using (ZipFile zip = new ZipFile(PatchZipPath))
                {
                    if (m_bQuitPatchBot)
                    {
                        throw new Exception("Quitting");
                    }
                    Log("Extracting patch zip...");
                    // Progress is reported per extracted entry, not per byte.
                    zip.ExtractProgress += new EventHandler<Ionic.Zip.ExtractProgressEventArgs>(extractPatchZipEventHandler);
                    try
                    {
                        zip.ExtractAll(PatchFilesDir, ExtractExistingFileAction.OverwriteSilently);
                        zip.Dispose();
                    }
                    catch (Exception e)
                    {
                        Log("Caught an exception while trying to extract patch data (usually caused by archive corruption).");
                        Log("Exception info: " + e.Message);
                        throw e;
                    }
                }
            }
            catch (Exception ex)
            {
                // The HRESULT is derived from the exception, which here may be the zip library's
                // own.
                if (Marshal.GetHRForException(ex) == -2147024784)
                {
                    string pathRoot = System.IO.Path.GetPathRoot(PatchZipPath);

                    throw new InsufficialDiskSpaceException("Insufficient disk space on " + pathRoot, ex);
                }
                throw new Exception("Caught an exception in extractPatchZip()", ex);
            }

            // Clears the operation label; performPatch sets the next one.
            CurrentOp = "";
            Log("Download and extract is complete, now to process the patch...");

            return true;
        }

        /// <summary>
        /// Counts only after-entry events. For example, 30 of 60 entries extracted gives 20 + 0.5 ×
        /// 20 = 30 on the bar. A zero ratio is skipped so the bar does not drop below the download
        /// share.
        /// </summary>
        private void extractPatchZipEventHandler(object a_sender, Ionic.Zip.ExtractProgressEventArgs a_eventArgs)
        {
            if (a_eventArgs.EventType != ZipProgressEventType.Extracting_AfterExtractEntry)
            {
                return;
            }

            int alreadyExtracted = a_eventArgs.EntriesExtracted;
            int size = a_eventArgs.EntriesTotal;
            float extractpctdone = (float)alreadyExtracted / size;

            if (extractpctdone > 0.0f)
            {
                PatchProgressPct = PatchBot.k_downloadPatchProgressContrib + extractpctdone * PatchBot.k_preparePatchProgressContrib;
            }
        }

        /// <summary>
        /// Builds the patched files, then commits them, pausing briefly after each step. A false
        /// from either returns false, and any exception is wrapped.
        /// </summary>
        private bool performPatch()
        {
            if (m_bQuitPatchBot)
            {
                throw new Exception("Quitting");
            }

            if (InstallingZTN)
            {
                CurrentOp = "Installing Game";
            }
            else
            {
                CurrentOp = "Patching";
            }

            try
            {
                if (!createPatchedFiles())
                {
                    return false;
                }
                Thread.Sleep(750);
                if (!commitPatch())
                {
                    return false;
                }
                Thread.Sleep(750);
            }
            catch (Exception ex)
            {
                throw new Exception("Caught exception in performPatch().", ex);
            }
            return true;
        }

        /// <summary>
        /// Removes the downloaded zip, resets the bar and advances CurrentPatchIndex to the next
        /// queued patch. It then re-reads the game's version into m_iLocalVersion without the
        /// negative-to-zero mapping of determineBaseVersionNum.
        /// </summary>
        private bool completePatch()
        {
            // Clean up our patch file(s)
            try
            {
                if (File.Exists(PatchZipPath))
                {
                    PatchUtilities.SafeDeleteFile(PatchZipPath);
                }

                PatchProgressPct = 0.0;
                // This increment is what moves applyPatch to the next queue entry and what
                // fixMismatches compares with the queue length.
                CurrentPatchIndex++;
            }
            catch (Exception ex)
            {
                throw new Exception("Caught exception in completePatch().", ex);
            }
            m_iLocalVersion = PatchUtilities.GetLocalVersionFromDll(BaseGameDir);
            return true;
        }

        /// <summary>
        /// Writes patchNum on versioninfo/game in version.xml. A missing file, node or attribute
        /// surfaces as a wrapped exception.
        /// </summary>
        private void setPatchNumberXml(int a_iPatchNum)
        {
            try
            {
                string versionXmlPath = BaseGameDir + "version.xml";
                XmlDocument doc = new XmlDocument();
                doc.Load(versionXmlPath);
                XmlNode n = doc.SelectSingleNode("versioninfo").SelectSingleNode("game");
                n.Attributes["patchNum"].Value = a_iPatchNum.ToString();
                doc.Save(versionXmlPath);
            }
            catch (Exception ex)
            {
                throw new Exception("Caught an exception in setPatchNumberXml()", ex);
            }
        }

        /// <summary>
        /// Reads validation_required as a boolean. Values like 'True' or 'false' parse; anything
        /// else, or a missing node or attribute, throws wrapped.
        /// </summary>
        private bool isValidationRequried()
        {
            try
            {
                string versionXmlPath = BaseGameDir + "version.xml";
                XmlDocument doc = new XmlDocument();
                doc.Load(versionXmlPath);
                XmlNode n = doc.SelectSingleNode("versioninfo").SelectSingleNode("game");
                return Convert.ToBoolean(n.Attributes["validation_required"].Value);
            }
            catch (Exception ex)
            {
                throw new Exception("Caught an exception in isValidationRequried()", ex);
            }
        }

        /// <summary>
        /// Writes 'True' or 'False' only when version.xml exists. A missing node or attribute still
        /// throws, which aborts the run in scan_all_work.
        /// </summary>
        private void setValidationRequired(bool a_bValidationRequired)
        {
            try
            {
                string versionXmlPath = BaseGameDir + "version.xml";
                if (File.Exists(versionXmlPath))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(versionXmlPath);
                    XmlNode n = doc.SelectSingleNode("versioninfo").SelectSingleNode("game");
                    n.Attributes["validation_required"].Value = a_bValidationRequired.ToString();
                    doc.Save(versionXmlPath);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Caught and exception in setValidationRequired()", ex);
            }
        }

        /// <summary>
        /// On the Stage target, a URL that does not exist is retried under the Production path, so
        /// '…/patch/Stage/frontend/x.zip' becomes '…/patch/Production/frontend/x.zip'. The
        /// downloader's result string is returned as is: a hash, '-1' or 'StopDownload', as
        /// fetchPatchFilesZip reads it.
        /// </summary>
        private string downloadSingleFile(string a_downloadTarget, string a_downloadUrl, bool a_bForRepair = false, bool a_bDeleteOriginal = false)
        {
            if (m_patchTarget == EPatchTarget.eStage)
            {
                string testUrl = a_downloadUrl;

                if (!PatchUtilities.DoesUrlExist(a_downloadUrl))
                {
                    testUrl = testUrl.Replace("/patch/Stage/", "/patch/Production/");
                }

                return m_downloader.DownloadSingleFile(a_downloadTarget, testUrl, a_bForRepair, a_bDeleteOriginal);
            }

            return m_downloader.DownloadSingleFile(a_downloadTarget, a_downloadUrl, a_bForRepair, a_bDeleteOriginal);
        }

        /// <summary>
        /// Loads the patch's file list from manifest.xml when present, otherwise from the single
        /// *.manifest text file in the top folder; with none or several, the list stays empty. Each
        /// entry is then staged by performPatchOp, adding 20 / file count to the bar per entry. On
        /// the Stage target, system.cfg is added to the mismatch list on every call, so the repair
        /// pass fetches it.
        /// </summary>
        private bool createPatchedFiles()
        {
            DirectoryInfo manifestFilesDir = new DirectoryInfo(PatchFilesDir);
            m_numPatchFiles = 0;
            m_curPatchFileIndex = 0;

            string patchManifestPath = System.IO.Path.Combine(PatchFilesDir, "manifest.xml");
            if (File.Exists(patchManifestPath))
            {
                Log("Using XML manifest.");
                loadXmlManifest(patchManifestPath);
            }
            else
            {
                // TopDirectoryOnly limits the search to the extracted zip's root; manifests in
                // subfolders are not considered.
                string[] txtManifestFiles = Directory.GetFiles(PatchFilesDir, "*" + PatchBot.ManifestFileExt, SearchOption.TopDirectoryOnly);
                if (txtManifestFiles.Length == 1)
                {
                    Log("Using text manifest - " + txtManifestFiles[0]);
                    loadTextManifest(txtManifestFiles[0]);
                }
            }

            // For example, 20 / 40 entries adds 0.5 per entry.
            m_perFileProgressContrib = PatchBot.k_createPatchedProgressContrib / m_numPatchFiles;
            Log("Starting to process patch file list.");
            foreach (PatchFilePair pfp in m_patchFileList)
            {
                if (m_bQuitPatchBot)
                {
                    throw new Exception("Quitting");
                }
                // Incremented before staging so log lines count from 1.
                m_curPatchFileIndex++;
                performPatchOp(pfp);
                PatchProgressPct += m_perFileProgressContrib;
            }

            if (m_patchTarget == EPatchTarget.eStage)
            {
                // system.cfg....blah.
                m_mismatchedFiles.Add("system.cfg");
            }
            return true;
        }

        /// <summary>
        /// Each line starting with '-', '+' or '~' is parsed into a PatchOperation; other lines are
        /// ignored. Entries outside the game folder, already mismatched, or with no operation are
        /// dropped. The payload path is the relative path as presented when a file exists there,
        /// otherwise that path plus the operation's suffix. For example, 'bin\a.dll' as a patch
        /// becomes 'patchFiles\bin\a.dll.patch', with its expected hash read from
        /// 'patchFiles\bin\a.dll.hash'. A missing hash file puts the entry on the mismatch list but
        /// keeps it queued.
        /// </summary>
        private void loadTextManifest(string a_manifestPath)
        {
            string[] manifestEntries = File.ReadAllLines(a_manifestPath);
            Log("Manifest file loaded.");
            foreach (string manifestEntry in manifestEntries)
            {
                Log("Processing this entry - " + manifestEntry);
                if (m_bQuitPatchBot)
                {
                    throw new Exception("Quitting");
                }

                if (manifestEntry.StartsWith("-") ||
                    manifestEntry.StartsWith("+") ||
                    manifestEntry.StartsWith("~"))
                {

                    PatchOperation manifestOp = new PatchOperation(manifestEntry);
                    // Keeps entries whose relative path resolves outside the game folder from
                    // being staged or swapped.
                    if (!isWithinDir(BaseGameDir, manifestOp.RelativePath))
                    {
                        Log("Skipping manifest entry outside of the game directory: " + manifestOp.RelativePath);
                        continue;
                    }
                    if (!m_mismatchedFiles.Contains(manifestOp.RelativePath) && manifestOp.PatchOp != EPatchOp.ePatchOp_None)
                    {
                        m_numPatchFiles++;
                        PatchFilePair pfp = new PatchFilePair();
                        // All four paths share the relative path, so staging, the '__new'
                        // temporary name and the swap refer to the same file.
                        pfp.OriginalFileName = BaseGameDir + manifestOp.RelativePath;
                        pfp.PatchFileName = PatchFilesDir + manifestOp.RelativePath;
                        // If the file exists as presented, there's no patch file for it (filename is untouched).
                        if (manifestOp.IsFile && !File.Exists(pfp.PatchFileName))
                        {
                            pfp.PatchFileName += PatchExtensionOps[manifestOp.PatchOp];
                        }
                        pfp.PatchedFileName = PatchedFilesDir + manifestOp.RelativePath;
                        pfp.RelativePath = manifestOp.RelativePath;
                        pfp.TemporaryFileName = pfp.OriginalFileName + "__new";
                        pfp.PatchOp = manifestOp.PatchOp;
                        if (manifestOp.IsFile)
                        {
                            // The hash file sits beside the patch file's name without its extension,
                            // which a file that exists as presented never had.
                            string MD5Source = PatchFilesDir + manifestOp.RelativePath + PatchBot.HashFileExt;
                            if (!File.Exists(MD5Source))
                            {
                                // The entry stays in the list, and performPatchOp then skips it
                                // because it is mismatched.
                                m_mismatchedFiles.Add(pfp.RelativePath);
                            }
                            else
                            {
                                // ReadAllText keeps the file exactly, so performPatchOp's exact
                                // comparison needs the hash file to hold nothing but the hash in
                                // CreateMD5Hash's format.
                                pfp.ExpectedSourceMD5 = File.ReadAllText(MD5Source);
                            }
                        }

                        m_patchFileList.Add(pfp);
                    }
                }
            }
        }

        /// <summary>
        /// Reads Manifest/Entry nodes with PatchOp, Filename, RelativeDir and SourceMD5 attributes.
        /// A missing attribute makes the indexer return null and the load throws. Entries with no
        /// operation or outside the game folder are skipped. Payloads here carry a '.delta' suffix
        /// whatever the operation. Unlike the text form, entries already on the mismatch list are
        /// still queued; performPatchOp then skips them.
        /// </summary>
        private void loadXmlManifest(string a_manifestPath)
        {
            XmlDocument xd = new XmlDocument();
            xd.Load(a_manifestPath);
            XmlNodeList entryNodes = xd.SelectSingleNode("Manifest").SelectNodes("Entry");
            foreach (XmlNode pfp in entryNodes)
            {
                EPatchOp eop = PatchOperation.PatchOpFromString(pfp.Attributes["PatchOp"].Value);
                if (eop != EPatchOp.ePatchOp_None)
                {
                    string fileName = pfp.Attributes["Filename"].Value;
                    string fileSubDir = pfp.Attributes["RelativeDir"].Value;
                    string sourceMd5 = pfp.Attributes["SourceMD5"].Value;
                    // For example, 'data' and 'a.pak' combine to 'data\a.pak'.
                    string relativePath = System.IO.Path.Combine(fileSubDir, fileName);
                    if (!isWithinDir(BaseGameDir, relativePath))
                    {
                        Log("Skipping manifest entry outside of the game directory: " + relativePath);
                        continue;
                    }
                    m_numPatchFiles++;
                    PatchFilePair newPfp = new PatchFilePair();
                    newPfp.OriginalFileName = BaseGameDir + relativePath;
                    newPfp.PatchFileName = PatchFilesDir + relativePath + ".delta";
                    newPfp.PatchedFileName = PatchedFilesDir + relativePath;
                    // Same temporary name as the text manifest builds: the original path plus
                    // '__new'.
                    newPfp.TemporaryFileName = BaseGameDir + relativePath + "__new";
                    newPfp.PatchOp = eop;
                    newPfp.RelativePath = relativePath;
                    newPfp.ExpectedSourceMD5 = sourceMd5;
                    m_patchFileList.Add(newPfp);
                }
            }
        }

        /// <summary>
        /// Resolves the base plus the relative path and checks, case-insensitively, that the result
        /// stays under the base folder. A trailing backslash is added to the base so that
        /// 'C:\Game2\x' is not counted as under 'C:\Game'. For example, base 'C:\Game\' with
        /// '..\x.dll' resolves to 'C:\x.dll' and is rejected. Any path GetFullPath rejects also
        /// returns false, and an empty base is taken as the current folder.
        /// </summary>
        private static bool isWithinDir(string a_baseDir, string a_relativePath)
        {
            try
            {
                string baseFull = Path.GetFullPath(string.IsNullOrEmpty(a_baseDir) ? "." : a_baseDir);
                if (!baseFull.EndsWith("\\"))
                {
                    baseFull += "\\";
                }
                // Concatenated rather than combined, so a rooted relative path does not replace
                // the base; it becomes part of one longer path.
                string full = Path.GetFullPath((a_baseDir ?? "") + a_relativePath);
                return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Removes one known suffix, so 'a.dll.patch' gives 'a.dll'; any other ending throws.
        /// </summary>
        private string stripPatchFileExt(string a_patchFilePath)
        {
            // patch
            string suffix;
            if (a_patchFilePath.EndsWith(PatchBot.PatchFileExt))
            {
                suffix = PatchBot.PatchFileExt;
            }
            else if (a_patchFilePath.EndsWith(PatchBot.NewFileExt))
            {
                suffix = PatchBot.NewFileExt;
            }
            else if (a_patchFilePath.EndsWith(DeleteFileExt))
            {
                // DEL
                suffix = PatchBot.DeleteFileExt;
            }
            else
            {
                throw new Exception(string.Format("File {0} is not a patch file!?", a_patchFilePath));
            }
            // Cuts exactly the suffix's length from the end.
            return a_patchFilePath.Remove(a_patchFilePath.Length - suffix.Length);
        }

        /// <summary>
        /// Stages one entry into the patched-files folder. A patch entry's source must exist and
        /// match its expected MD5 before the delta is applied; new files are copied, and deletions
        /// only create the target folder. Source problems (missing, unreadable, hash mismatch,
        /// delta failing after retries) and zip errors add the path to the mismatch list and are
        /// swallowed, so the run continues and the repair pass fetches the file. Other failures are
        /// wrapped and abort the patch.
        /// </summary>
        private void performPatchOp(PatchFilePair a_pfp)
        {
            EPatchOp patchOp = a_pfp.PatchOp;
            string patchFilePath = a_pfp.PatchFileName;
            string patchRelativePath = a_pfp.RelativePath;
            string patchedFilePath = a_pfp.PatchedFileName;
            string patchFileDir = System.IO.Path.GetDirectoryName(patchedFilePath);
            string baseOriginalFilePath = a_pfp.OriginalFileName;
            // Directory entries end in a backslash. A new directory needs no staging because
            // commitPatch creates it.
            bool isPatchFileDir = patchRelativePath.EndsWith("\\");
            // We don't need to do anything when the pfp is a directory.
            if (a_pfp.PatchOp == EPatchOp.ePatchOp_New && isPatchFileDir)
            {
                return;
            }

            // Logged after the directory check, so new directories produce no line.
            Log(string.Format("Patching file {0} of {1} - {2}", m_curPatchFileIndex, m_numPatchFiles, patchRelativePath));

            try
            {
                // Thrown and caught within this method; it only skips the entry with a log line.
                if (m_mismatchedFiles.Contains(patchRelativePath))
                {
                    throw new MismatchedFileException("File already placed in mismatch list, skipping patch operation.");
                }

                if (patchOp == EPatchOp.ePatchOp_Patch)
                {
                    // Only Patch entries need an existing source, since the delta is applied to
                    // it.
                    if (!File.Exists(baseOriginalFilePath))
                    {
                        m_mismatchedFiles.Add(patchRelativePath);
                        throw new MismatchedFileException("Source version of patch file doesn't exist!  Adding to mismatch list.");
                    }
                    string currentSourceHash = "";
                    try
                    {
                        currentSourceHash = PatchUtilities.CreateMD5Hash(baseOriginalFilePath);
                    }
                    catch (Exception e)
                    {
                        m_mismatchedFiles.Add(patchRelativePath);
                        throw new MismatchedFileException("Caught an exception while trying to calculate file hash.  Assuming the worst and adding the file to the mismatch list.", e);
                    }
                    // Exact, case-sensitive comparison with the manifest's hash.
                    if (a_pfp.ExpectedSourceMD5 != currentSourceHash)
                    {
                        m_mismatchedFiles.Add(patchRelativePath);
                        throw new MismatchedFileException("Source file hash didn't match expectation!  Adding to mismatch list.");
                    }
                }
                // Creates the entry's folder inside patchedFiles before the decoder or the copy
                // writes there.
                Directory.CreateDirectory(patchFileDir);

                switch (patchOp)
                {
                    case EPatchOp.ePatchOp_Patch:
                        // A delta that still fails after the retries lands in the mismatch list
                        // instead of aborting the patch.
                        try
                        {
                            // Apply the patch using xdelta3 tool.
                            applyPatchFile(baseOriginalFilePath, patchFilePath, patchedFilePath);
                        }
                        catch (Exception ex)
                        {
                            if (ex.Message == "Cannot patch this file.  Adding it to the mismatch list.")
                            {
                                m_mismatchedFiles.Add(patchRelativePath);
                            }
                            else
                            {
                                throw;
                            }
                        }
                        break;

                    case EPatchOp.ePatchOp_New:
                        if (!isPatchFileDir)
                        {
                            // Just copy it over.
                            try
                            {
                                // A new file's payload is copied as is into the patched-files
                                // folder.
                                PatchUtilities.SafeCopyFile(patchFilePath, a_pfp.PatchedFileName);
                            }
                            catch (Exception copyEx)
                            {
                                Log("Caught exception while copying new file " + patchRelativePath);
                                Log("Exception: " + copyEx.Message);
                                throw new Exception("Caught an exception in performPatchOp()", copyEx);
                            }
                        }
                        break;
                }
            }
            catch (ZipException e)
            {
                // A zip error affects only this entry, which is then fetched from the server
                // during repair.
                Log("Caught an exception from the zip, archive is likely corrupt.  Adding it to the repair list...");
                Log("Exception: " + e.Message);
                m_mismatchedFiles.Add(patchRelativePath);
                Log(patchRelativePath + " has been added to the repair list.");
            }
            catch (MismatchedFileException e)
            {
                Log("Caught a file mismatch exception.  File will be downloaded after patching process completes.  Exception details:" + Environment.NewLine + e.Explode());
            }
            catch (Exception e)
            {
                // Anything else, such as running out of disk, aborts this patch.
                throw new Exception("Caught exception in performPatchOp().", e);
            }
        }

        /// <summary>
        /// Makes two passes over the entries. First, each staged file is moved to its '__new' name
        /// (a 20 percent share). Then each is swapped into the game folder (another 20). During the
        /// swap, every replaced or removed original is kept as '&lt;name&gt;__old' and recorded; if
        /// any step throws, the recorded backups are put back and the error is rethrown. Backups
        /// are deleted only after every entry has succeeded.
        /// </summary>
        private bool commitPatch()
        {
            m_curPatchFileIndex = 0;
            // Recounted from the list; zero entries set the share to 0 below, so nothing is
            // divided by zero.
            m_numPatchFiles = m_patchFileList.Count;
            if (m_numPatchFiles > 0)
            {
                m_perFileProgressContrib = PatchBot.k_applyPatchedProgressContrib / m_numPatchFiles;
            }
            else
            {
                m_perFileProgressContrib = 0.0f;
            }

            foreach (PatchFilePair patchedFile in m_patchFileList)
            {
                if (m_bQuitPatchBot)
                {
                    throw new Exception("Quitting");
                }
                m_curPatchFileIndex++;

                applyPatchedFile(patchedFile);
            }
            // Checked again so a quit during staging does not start swapping.
            if (m_bQuitPatchBot)
            {
                throw new Exception("Quitting");
            }

            if (InstallingZTN)
            {
                CurrentOp = "Finalizing Installation";
            }
            else
            {
                CurrentOp = "Finalizing Patch";
            }

            // Each record says what to restore: the '__old' backup for Patch and Delete, the
            // installed path itself for New.
            List<CompletedPatchOp> backupList = new List<CompletedPatchOp>();

            if (m_bQuitPatchBot)
            {
                Log("Got order to quit!");
                throw new Exception("Quitting");
            }
            if (m_numPatchFiles > 0)
            {
                m_perFileProgressContrib = PatchBot.k_finalizePatchedProgressContrib / m_numPatchFiles;
            }
            else
            {
                m_perFileProgressContrib = 0.0f;
            }
            foreach (PatchFilePair pfp in m_patchFileList)
            {
                PatchProgressPct += m_perFileProgressContrib;
                // Mismatched entries keep their current game file, and the repair pass replaces it
                // later.
                if (m_mismatchedFiles.Contains(pfp.RelativePath))
                {
                    continue;
                }
                CompletedPatchOp bkp = new CompletedPatchOp();
                bkp.PatchOp = pfp.PatchOp;
                // Directory entries end in a backslash.
                bkp.IsDir = pfp.OriginalFileName.EndsWith("\\");
                try
                {
                    if (m_bQuitPatchBot)
                    {
                        Log("User chose to quit while swapping was taking place.  Firing exception to force a rollback...");
                        // Throwing here, rather than returning, sends the quit through the
                        // rollback below.
                        throw new Exception("User aborted patch while file swapping was happening.");
                    }
                    switch (pfp.PatchOp)
                    {
                        case EPatchOp.ePatchOp_New:
                            // Create a backup and move the new file into place
                            if (bkp.IsDir)
                            {
                                // A new directory only needs creating. Rollback deletes it again
                                // if it is on the backup list.
                                if (!Directory.Exists(pfp.OriginalFileName))
                                {
                                    Directory.CreateDirectory(pfp.OriginalFileName);
                                }
                            }
                            else
                            {
                                // A new file that replaces an existing one keeps the old copy as
                                // '__old' until cleanup.
                                string backupFileName = pfp.OriginalFileName + "__old";
                                if (File.Exists(pfp.OriginalFileName))
                                {
                                    Log("Create a backup of " + pfp.OriginalFileName);
                                    PatchUtilities.SafeMoveFile(pfp.OriginalFileName, backupFileName);
                                }
                                // Copies rather than moves the staged '__new' file, then deletes
                                // it.
                                PatchUtilities.SafeCopyFile(pfp.TemporaryFileName, pfp.OriginalFileName);
                                PatchUtilities.SafeDeleteFile(pfp.TemporaryFileName);
                            }
                            bkp.BackupFileName = pfp.OriginalFileName;
                            backupList.Add(bkp);
                            break;
                        case EPatchOp.ePatchOp_Patch:
                            // Remove any old backups of this file.
                            
                            string backupFile = pfp.OriginalFileName + "__old";
                            // A leftover '__old' from an earlier run is removed first so the move
                            // below can take its name.
                            if (File.Exists(backupFile))
                            {
                                // We have an old backup, cyo.
                                Log("Found an old backup " + backupFile + ", deleting it.");
                                PatchUtilities.SafeDeleteFile(backupFile);
                            }
                            // Create a backup
                            Log("Create a backup of " + pfp.OriginalFileName);
                            // Recorded before the new file moves in, so a failure from here on can
                            // restore the original.
                            PatchUtilities.SafeMoveFile(pfp.OriginalFileName, backupFile);
                            bkp.BackupFileName = backupFile;
                            backupList.Add(bkp);

                            // move patched file to base game dir
                            Log("Replacing base file " + pfp.OriginalFileName);
                            // The staged '__new' file takes the original's name.
                            PatchUtilities.SafeMoveFile(pfp.TemporaryFileName, pfp.OriginalFileName);
                            PatchUtilities.SafeDeleteFile(pfp.TemporaryFileName);

                            Log("Re-instating read-only.");
                            FileAttributes bf = File.GetAttributes(pfp.OriginalFileName);
                            // Adds read-only to whatever attributes the moved file carries.
                            File.SetAttributes(pfp.OriginalFileName, bf | FileAttributes.ReadOnly);

                            break;
                        case EPatchOp.ePatchOp_Delete:
                            // MOVE CURRENT FILE TO BACKUP
                            if (pfp.OriginalFileName.EndsWith("\\"))
                            {
                                // A deleted directory is recorded as is and removed only at
                                // cleanup, so a rollback leaves it in place.
                                bkp.BackupFileName = pfp.OriginalFileName;
                                backupList.Add(bkp);
                            }
                            else if (File.Exists(pfp.OriginalFileName))
                            {
                                // A deleted file is only renamed for now; cleanup removes it once
                                // all entries have succeeded.
                                string backupFileName = pfp.OriginalFileName + "__old";
                                Log("Create a backup of " + pfp.OriginalFileName);
                                PatchUtilities.SafeMoveFile(pfp.OriginalFileName, backupFileName);
                                bkp.BackupFileName = backupFileName;
                                backupList.Add(bkp);
                            }
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception during the swap triggers a rollback of every entry recorded so
                    // far.
                    Log("Failed swapping files!!!");
                    Log("Exception: " + ex.Message);
                    Log("Rolling back to the pre-patch state for integrity purposes.");
                    // Restore backups.
                    foreach (var bu in backupList)
                    {
                        // Each restore runs in its own try, so one failing restore does not stop
                        // the others.
                        try
                        {
                            switch (bu.PatchOp)
                            {
                                case EPatchOp.ePatchOp_Patch:
                                case EPatchOp.ePatchOp_Delete:
                                    // Deleted directories were never moved, so there is nothing to
                                    // restore.
                                    if (bu.IsDir)
                                    {
                                        continue;
                                    }
                                    if (File.Exists(bu.BackupFileName))
                                    {
                                        // Removes the suffix to get the original path, so
                                        // 'C:\Game\a.dll__old' goes back to 'C:\Game\a.dll'.
                                        string originalFileName = bu.BackupFileName.Replace("__old", "");
                                        PatchUtilities.SafeCopyFile(bu.BackupFileName, originalFileName);
                                        PatchUtilities.SafeDeleteFile(bu.BackupFileName);
                                    }
                                    break;
                                case EPatchOp.ePatchOp_New:
                                    // Restoring a New entry means deleting what was installed and
                                    // moving any '__old' original back.
                                    if (bu.IsDir)
                                    {
                                        if (Directory.Exists(bu.BackupFileName))
                                        {
                                            PatchUtilities.SafeDeleteDir(bu.BackupFileName);
                                        }
                                    }
                                    else
                                    {
                                        string backupFileName = bu.BackupFileName + "__old";
                                        if (File.Exists(bu.BackupFileName))
                                        {
                                            PatchUtilities.SafeDeleteFile(bu.BackupFileName);
                                        }
                                        if (File.Exists(backupFileName))
                                        {
                                            PatchUtilities.SafeMoveFile(backupFileName, bu.BackupFileName);
                                        }
                                    }
                                    break;
                            }
                        }
                        catch (Exception)
                        {
                            // Ignore any exceptions here, we're well into failure land.
                        }
                    }
                    // Throw the exception and craw in the closet and die.
                    throw new Exception("Failed swapping files!!!", ex);
                }
            }
            // Reached only when every entry swapped without error, so the backups can go. Patch
            // backups are deleted, Delete targets are removed for good, and New entries drop the
            // originals they replaced.
            if (backupList.Count > 0)
            {
                // Patching this far means that all files properly.  We can go ahead and cleanup the old versions now!
                foreach (var bu in backupList)
                {
                    switch (bu.PatchOp)
                    {
                        case EPatchOp.ePatchOp_Patch:
                            // Delete backup patched file
                            Log("Removing backup file " + bu.BackupFileName);
                            PatchUtilities.SafeDeleteFile(bu.BackupFileName);
                            break;
                        case EPatchOp.ePatchOp_Delete:
                            // Delete the original file
                            Log("Deleting file/dir marked for deletion");
                            if (bu.IsDir)
                            {
                                PatchUtilities.SafeDeleteDir(bu.BackupFileName);
                            }
                            else
                            {
                                PatchUtilities.SafeDeleteFile(bu.BackupFileName);
                            }
                            break;
                        case EPatchOp.ePatchOp_New:
                            // Delete the old original file
                            string backupFileName = bu.BackupFileName + "__old";
                            if (File.Exists(backupFileName))
                            {
                                PatchUtilities.SafeDeleteFile(backupFileName);
                            }
                            break;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Runs only once CurrentPatchIndex equals the queue length. It empties the temp folder,
        /// zips included. If FixMismatches is on, it downloads every listed file from BaseURL +
        /// 'live/' into RootTempFolder's mismatch folder and copies each over the game folder; if
        /// it is off, the paths are only logged. For example, 'data\maps\a.pak' is fetched from
        /// BaseURL + 'live/data/maps/a.pak'.
        /// </summary>
        private void fixMismatches()
        {
            try
            {
                if (CurrentPatchIndex == m_patchesToApply.Count)
                {
                    // Clean up
                    NumPatchesToApply = 0;
                    try
                    {
                        // A temp folder that no longer exists is not an error here.
                        EmptyTempFolder(true);
                    }
                    catch (System.IO.DirectoryNotFoundException)
                    { }
                    if (m_mismatchedFiles.Count > 0)
                    {
                        if (FixMismatches)
                        {
                            PatchProgressPct = 0.0f;
                            string remoteURI = BaseURL + "live/";
                            string mismatchDir = RootTempFolder + @"mismatch\";
                            CurrentOp = "Repairing";
                            Log("Hash mismatch(es) found.  Repairing install base...");
                            int i = 1;
                            foreach (string mismatchedFile in m_mismatchedFiles)
                            {
                                if (m_bQuitPatchBot)
                                {
                                    throw new Exception("Quitting");
                                }
                                CurrentOp = "Repairing - Downloading " + mismatchedFile + " - File " + i.ToString() + " of " + m_mismatchedFiles.Count.ToString();
                                // Backslashes become URL separators; the local target keeps the
                                // backslashed path.
                                string patchStr = mismatchedFile.Replace("\\", "/");
                                Log("Downloading fresh file: " + mismatchedFile);
                                // Repair downloads scale the bar toward 99.9 through
                                // patchFilesDownloadProgress.
                                downloadSingleFile(mismatchDir + mismatchedFile, remoteURI + patchStr, true);
                                i++;
                            }
                            if (m_bQuitPatchBot)
                            {
                                throw new Exception("Quitting");
                            }
                            // Copying starts only after all downloads, so a quit during downloads
                            // leaves the game files untouched.
                            foreach (string mismatchedFile in m_mismatchedFiles)
                            {
                                try
                                {
                                    CurrentOp = "Finishing Repairs";
                                    // Overwrites the game file with the fresh server copy.
                                    PatchUtilities.SafeCopyFile(mismatchDir + mismatchedFile, BaseGameDir + mismatchedFile);
                                }
                                catch (Exception ex)
                                {
                                    Log("Caught exception while repairing in completePatch(): " + ex.Message);
                                    throw new Exception("Caught an exception in fixMismatches()", ex);
                                }
                            }
                        }
                        else
                        {
                            Log("Found mismatched files:");
                            foreach (string mismatchedFile in m_mismatchedFiles)
                            {
                                Log(mismatchedFile);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Caught exception in finishPatchProcess().", ex);
            }
        }

        /// <summary>
        /// Fetches the server's MD5 list, whose lines have the form 'path|-|hash'. It hashes every
        /// local file the list names and treats any server line without an identical local entry,
        /// compared in lower case, as a mismatch, so files missing locally count too. Files under
        /// binutil\ and user\, and system.cfg on the Stage target, are left out. Mismatches go to
        /// m_mismatchedFiles and set m_bNeedsRepair, which makes the completion word
        /// 'CompleteAndInvalid'. scan_all_work calls this after fixMismatches, so they are not
        /// repaired in the same run.
        /// </summary>
        private void validateInstallBase()
        {
            WebClient client = new WebClient();
            client.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            string validateUrl;
            List<string> validationFileList = new List<string>();
            CurrentOp = "Validating Patch";
            validateUrl = BaseURL + "GameMD5s.txt";

            // Same Stage-to-Production fallback as the inventory and downloads.
            if (m_patchTarget == EPatchTarget.eStage && !PatchUtilities.DoesUrlExist(validateUrl))
            {
                validateUrl = validateUrl.Replace("/patch/Stage/", "/patch/Production/");
            }

            byte[] content = client.DownloadData(validateUrl);
            // Decoded with the system's default code page.
            string md5ListText = System.Text.Encoding.Default.GetString(content);
            List<string> remoteList = new List<string>();
            List<string> listedPaths = new List<string>();
            remoteList.Clear();
            // Splitting on both '\n' and '\r' with empty entries removed handles either
            // line-ending style.
            string[] lines = md5ListText.Split(new char[2] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in lines)
            {
                // We're not interested in repairing the bootstrap!
                if (line.ToLower().Contains("mworepairtool.exe"))
                {
                    continue;
                }
                remoteList.Add(line);
                // The path is everything before the first '|'. A line without '|' makes Substring
                // throw, which ends the run through scan_all_work's catch.
                string listedPath = line.Substring(0, line.IndexOf('|'));

                if (!listedPaths.Contains(listedPath))
                {
                    listedPaths.Add(listedPath.ToLower());
                }
            }
            PatchProgressPct = 0.0f;
            if (Directory.Exists(BaseGameDir))
            {
                // Floats so the percentage below is not truncated by integer division.
                float scannedCount = 0;
                DirectoryInfo di = new DirectoryInfo(BaseGameDir);
                // Lists every file under the game folder, at any depth.
                FileInfo[] allFiles = di.GetFiles("*", SearchOption.AllDirectories);
                float count = allFiles.Length;
                foreach (FileInfo fi in allFiles)
                {
                    if (m_patchTarget == EPatchTarget.eStage && fi.Name.ToLower().Contains("system.cfg"))
                    {
                        continue;
                    }
                    scannedCount++;
                    // For example, 150 of 600 files scanned puts the bar at 25.
                    PatchProgressPct = (scannedCount / count) * 100.0f;
                    if (m_bQuitPatchBot)
                    {
                        throw new Exception("Quitting");
                    }
                    // Removing BaseGameDir leaves the relative path, so 'C:\Game\Data\A.pak' gives
                    // 'data\a.pak', matching the list's lower-cased paths.
                    string md5FileName = fi.FullName.Replace(BaseGameDir, "").ToLower();
                    if (md5FileName.StartsWith("binutil\\") || md5FileName.StartsWith("user\\"))
                    {
                        continue;
                    }
                    // Only files the list names are hashed, which avoids hashing the rest of the
                    // folder.
                    if (listedPaths.Contains(md5FileName))
                    {
                        string hash = PatchUtilities.CreateMD5Hash(fi.FullName);
                        // Built in the same 'path|-|hash' shape as the server lines so whole lines
                        // can be compared.
                        string hashEntry = md5FileName + "|-|" + hash;
                        // Add this entry only for files that the MD5 list names.
                        validationFileList.Add(hashEntry.ToLower());
                    }
                }
            }
            validationFileList.Sort();
            // Collect the entries whose local hash doesn't match.
            int mismatchCount = 0;
            List<string> removedValues = new List<string>();
            foreach (string md5FileName in remoteList)
            {
                if (md5FileName == "")
                {
                    continue;
                }
                if (m_patchTarget == EPatchTarget.eStage && md5FileName.Contains("system.cfg"))
                {
                    continue;
                }
                // Exact line match after lower-casing both sides, so path and hash must both
                // agree.
                if (validationFileList.Contains(md5FileName.ToLower()))
                {
                    continue;
                }
                // Collected for every unmatched line, including ones skipped below.
                removedValues.Add(md5FileName);
                mismatchCount++;
                int sepIdx = md5FileName.IndexOf("|-|");
                string relativePath = md5FileName.Substring(0, sepIdx);
                // A path that resolves outside the game folder still counts as a mismatch but is
                // not queued for repair.
                if (!isWithinDir(BaseGameDir, relativePath))
                {
                    Log("Skipping validation entry outside of the game directory: " + relativePath);
                    continue;
                }
                // Avoids adding a path that patching already put on the list.
                if (!m_mismatchedFiles.Contains(relativePath))
                {
                    m_mismatchedFiles.Add(relativePath);
                }
            }
            // A single unmatched line is enough to mark the install as needing repair.
            if (mismatchCount > 0)
            {
                m_bNeedsRepair = true;
            }
        }

        /// <summary>
        /// Signals inside performPatchOp that an entry should be left for the repair pass rather
        /// than fail the patch.
        /// </summary>
        public class MismatchedFileException : Exception
        {
            public MismatchedFileException()
            {
            }

            public MismatchedFileException(string message) : base(message)
            {
            }

            public MismatchedFileException(string message, Exception inner) : base(message, inner)
            {
            }
        }
    }
}
