/*
 * Defines the data and settings used by a file repair pass that compares local and remote file
 * hashes. FileHashInfo pairs one file's local and remote hashes with its paths and classifies it
 * as matched or as existing on only one side. FileHashList finds entries by path without regard to
 * case and filters out the one-sided ones. OptionSet holds the user's choices as dependency
 * properties so the options dialog can bind to them, and reads and writes them as key=value lines.
 * GetThreadsafeOptions copies those choices into a plain OptionSet_TS that a background thread can
 * read. OptionsWindow edits a copy of the caller's OptionSet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace NewRepairTool
{
    /// <summary>
    /// File hash with associated meta data such as relative path and remote hash vs local hash
    /// </summary>
    public class FileHashInfo
    {
        /// <summary>
        /// An empty string means no hash is known on that side, and IsMatched and both orphan tests
        /// check for "" rather than null.
        /// </summary>
        public String RemoteHash { get; set; }
        public String LocalHash { get; set; }
        public String RelativePath { get; set; }
        public String FullPath { get; set; }
        public String DownloadPath { get; set; }

        /// <summary>
        /// Every string starts as "" rather than null, so the ToLower calls in FileHashList and the
        /// comparisons with "" work without null checks.
        /// </summary>
        public FileHashInfo()
        {
            RemoteHash = "";
            LocalHash = "";
            RelativePath = "";
            FullPath = "";
            DownloadPath = "";
        }

        /// <summary>
        /// With orphans excluded, a file with only one hash counts as matched and only two
        /// differing non-empty hashes fail. For example, Local "" and Remote "abc" returns true by
        /// default but false with a_bIncludeOrphans set. Two empty hashes match either way.
        /// </summary>
        public bool IsMatched(bool a_bIncludeOrphans = false)
        {
            // if we're concerned about remote and local orphenage
            if (a_bIncludeOrphans)
            {
                return LocalHash == RemoteHash;
            }
            else 
            {
                // we're ok with local only assets
                if (LocalHash == "")
                    return true;
                // Reached only when LocalHash is non-empty, so this catches files that exist only
                // locally.
                if (RemoteHash == "")
                    return true;

                // otherwise we must match
                return LocalHash == RemoteHash;
            }
        }

        /// <summary>
        /// True when no local hash exists, meaning the file is known only remotely. An entry with
        /// both hashes empty is both a remote and a local orphan.
        /// </summary>
        public bool IsRemoteOrphan()
        {
            return LocalHash == "";
        }

        public bool IsLocalOrphan()
        {
            return RemoteHash == "";
        }
        
    }

    /// <summary>
    /// This is a generic list of file+hash info that allows us to look for assets via their relative path (which is almost always what we want)
    /// </summary>
    public class FileHashList : List<FileHashInfo>
    {
        /// <summary>
        /// Lowercases both sides to compare without regard to case, scanning the whole list in
        /// order. A null argument throws.
        /// </summary>
        public bool Contains_RelativePath(String a_relPath)
        {
            foreach(FileHashInfo fhi in this)
            {
                if (fhi.RelativePath.ToLower() == a_relPath.ToLower())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the first entry whose path matches without regard to case, or null. A later
        /// duplicate path is never returned.
        /// </summary>
        public FileHashInfo GetByRelativePath(String a_relPath)
        {
            foreach (FileHashInfo fhi in this)
            {
                if (fhi.RelativePath.ToLower() == a_relPath.ToLower())
                {
                    return fhi;
                }
            }
            return null;
        }

        /// <summary>
        /// The same linear, case-blind check as Contains_RelativePath, applied to FullPath instead.
        /// </summary>
        public bool Contains_FullPath(String a_fullPath)
        {
            foreach (FileHashInfo fhi in this)
            {
                if (fhi.FullPath.ToLower() == a_fullPath.ToLower())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds a new list of the same FileHashInfo references in their original order, so
        /// changing an entry in the result also changes it here.
        /// </summary>
        public FileHashList GetLocalOrphans()
        {
            FileHashList orphans = new FileHashList();
            foreach(FileHashInfo fhi in this)
            {
                if (fhi.IsLocalOrphan())
                {
                    orphans.Add(fhi);
                }
            }

            return orphans;
        }

        /// <summary>
        /// Collects entries that have a remote hash but no local one, keeping their order and
        /// sharing the same instances.
        /// </summary>
        public FileHashList GetRemoteOrphans()
        {
            FileHashList orphans = new FileHashList();
            foreach (FileHashInfo fhi in this)
            {
                if (fhi.IsRemoteOrphan())
                {
                    orphans.Add(fhi);
                }
            }
            return orphans;
        }
    }

    /// <summary>
    /// A wrapper class that holds all of the options chosen by the user -- for use in repair manager class (normal not thread safe version)
    /// Why? Because this class implements DependencyProperty stuff that we can't access on a background thread (runtime exception).
    /// </summary>
    public class OptionSet : DependencyObject
    {
        /// <summary>
        /// Each option follows the same pattern: a registered property with a default, wrapped by a
        /// CLR property that goes through GetValue and SetValue, so every read is bound to the
        /// object's owning thread.
        /// </summary>
        private static readonly DependencyProperty ConsolidateProperty =
            DependencyProperty.Register("Consolidate", typeof(bool), typeof(OptionsWindow), new UIPropertyMetadata(true));

        public bool Consolidate
        {
            get { return (bool)GetValue(ConsolidateProperty); }
            set { SetValue(ConsolidateProperty, value); }
        }


        private static readonly DependencyProperty CleanShadersProperty =
        DependencyProperty.Register("CleanShaders", typeof(bool), typeof(OptionsWindow), new UIPropertyMetadata(true));

        public bool CleanShaders
        {
            get { return (bool)GetValue(CleanShadersProperty); }
            set { SetValue(CleanShadersProperty, value); }
        }


        private static readonly DependencyProperty CleanFEProperty =
        DependencyProperty.Register("CleanFE", typeof(bool), typeof(OptionsWindow), new UIPropertyMetadata(true));

        public bool CleanFE
        {
            get { return (bool)GetValue(CleanFEProperty); }
            set { SetValue(CleanFEProperty, value); }
        }

        /// <summary>
        /// CleanProfile and CleanGameCfg are the only options that default to false.
        /// </summary>
        private static readonly DependencyProperty CleanProfileProperty =
        DependencyProperty.Register("CleanProfile", typeof(bool), typeof(OptionsWindow), new UIPropertyMetadata(false));

        public bool CleanProfile
        {
            get { return (bool)GetValue(CleanProfileProperty); }
            set { SetValue(CleanProfileProperty, value); }
        }

        private static readonly DependencyProperty CleanGameCfgProperty =
        DependencyProperty.Register("CleanGameCfg", typeof(bool), typeof(OptionsWindow), new UIPropertyMetadata(false));

        public bool CleanGameCfg
        {
            get { return (bool)GetValue(CleanGameCfgProperty); }
            set { SetValue(CleanGameCfgProperty, value); }
        }


        private static readonly DependencyProperty FetchFilesProperty =
        DependencyProperty.Register("FetchFiles", typeof(bool), typeof(OptionsWindow), new UIPropertyMetadata(true));

        public bool FetchFiles
        {
            get { return (bool)GetValue(FetchFilesProperty); }
            set { SetValue(FetchFilesProperty, value); }
        }

        private static readonly DependencyProperty DoubleCheckProperty =
        DependencyProperty.Register("DoubleCheck", typeof(bool), typeof(OptionsWindow), new UIPropertyMetadata(true));

        public bool DoubleCheck
        {
            get { return (bool)GetValue(DoubleCheckProperty); }
            set { SetValue(DoubleCheckProperty, value); }
        }


        /// <summary>
        /// The registered name matches the CLR property ClearLogBetweenSteps rather than the field
        /// name.
        /// </summary>
        private static readonly DependencyProperty ClearLogProperty =
        DependencyProperty.Register("ClearLogBetweenSteps", typeof(bool), typeof(OptionSet), new PropertyMetadata(true));

        public bool ClearLogBetweenSteps
        {
            get { return (bool)GetValue(ClearLogProperty); }
            set { SetValue(ClearLogProperty, value); }
        }

        /// <summary>
        /// These values repeat the metadata defaults and the OptionSet_TS defaults, so an OptionSet
        /// with no loaded file agrees with a default OptionSet_TS.
        /// </summary>
        public OptionSet()
        {
            Consolidate = true;
            CleanShaders = true;
            CleanFE = true;
            CleanProfile = false;
            CleanGameCfg = false;
            FetchFiles = true;
            DoubleCheck = true;
            ClearLogBetweenSteps = true;
        }

        /// <summary>
        /// Every option is a bool, so the copy is fully independent of a_options after
        /// construction.
        /// </summary>
        public OptionSet(OptionSet a_options)
        {
            Consolidate = a_options.Consolidate;
            CleanShaders = a_options.CleanShaders;
            CleanFE = a_options.CleanFE;
            CleanProfile = a_options.CleanProfile;
            CleanGameCfg = a_options.CleanGameCfg;
            FetchFiles = a_options.FetchFiles;
            DoubleCheck = a_options.DoubleCheck;
            ClearLogBetweenSteps = a_options.ClearLogBetweenSteps;

        }

        /// <summary>
        /// With no file present, every option keeps its current value. Only lines naming a known
        /// key change anything, so a partial file updates just the keys it lists.
        /// </summary>
        public void LoadOptions(string optionsPath)
        {
            if (!System.IO.File.Exists(optionsPath))
                return;
            foreach (string optionLine in System.IO.File.ReadAllLines(optionsPath))
            {
                // Lines with no '=' or with more than one split into a length other than two and
                // are skipped, as are blank lines.
                string[] split = optionLine.Split('=');
                if (split.Length == 2)
                {
                    // A value Convert.ToBoolean cannot parse, such as "yes", throws and is
                    // swallowed here, leaving that option unchanged while later lines are still
                    // read.
                    try
                    {
                        // Keys are compared case-sensitively and use file names that differ from
                        // the property names, for example TwoWayConsolidation for Consolidate.
                        if (split[0] == "TwoWayConsolidation")
                        {
                            Consolidate = Convert.ToBoolean(split[1]);
                        }
                        else if (split[0] == "CleanShaders")
                        {
                            CleanShaders = Convert.ToBoolean(split[1]);
                        }
                        else if (split[0] == "CleanFEData")
                        {
                            CleanFE = Convert.ToBoolean(split[1]);
                        }
                        else if (split[0] == "CleanProfile")
                        {
                            CleanProfile = Convert.ToBoolean(split[1]);
                        }
                        else if (split[0] == "CleanConfig")
                        {
                            CleanGameCfg = Convert.ToBoolean(split[1]);
                        }
                        else if (split[0] == "FetchFilesFromOtherInstalls")
                        {
                            FetchFiles = Convert.ToBoolean(split[1]);
                        }
                        else if (split[0] == "DoubleCheck")
                        {
                            DoubleCheck = Convert.ToBoolean(split[1]);
                        }
                        else if (split[0] == "ClearLogBetweenSteps")
                        {
                            ClearLogBetweenSteps = Convert.ToBoolean(split[1]);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Writes one key=value line per option and overwrites any existing file. bool.ToString
        /// yields "True" or "False", which Convert.ToBoolean reads back in LoadOptions. The line
        /// order differs from the order LoadOptions checks, which does not matter because loading
        /// matches by key.
        /// </summary>
        public void SaveOptions(string optionsPath)
        {
            List<string> outputList = new List<string>();
            outputList.Add("TwoWayConsolidation="+Consolidate.ToString());
            outputList.Add("CleanShaders="+CleanShaders.ToString());
            outputList.Add("CleanProfile="+CleanProfile.ToString());
            outputList.Add("CleanFEData="+CleanFE.ToString());
            outputList.Add("CleanConfig="+CleanGameCfg.ToString());

            outputList.Add("FetchFilesFromOtherInstalls=" + FetchFiles.ToString());
            outputList.Add("DoubleCheck=" + DoubleCheck.ToString());
            outputList.Add("ClearLogBetweenSteps=" + ClearLogBetweenSteps.ToString());

            System.IO.File.WriteAllLines(optionsPath, outputList.ToArray());
        }

        /// <summary>
        /// Must run on the thread that owns this object, since every option is read through
        /// GetValue. The result is a snapshot that does not follow later changes.
        /// </summary>
        public OptionSet_TS GetThreadsafeOptions()
        {
            return new OptionSet_TS(this);
        }
    }

    /// <summary>
    /// A wrapper class that holds all of the options chosen by the user -- for use in repair manager class (on a background thread)
    /// Why? Because the regular option set class implements DependencyProperty stuff that we can't access on a background thread.
    /// </summary>
    public class OptionSet_TS
    {
        public bool Consolidate { get; set; }
        public bool CleanShaders { get; set; }
        public bool CleanFE { get; set; }
        public bool CleanProfile { get; set; }
        public bool CleanGameCfg { get; set; }
        public bool FetchFiles { get; set; }
        public bool DoubleCheck { get; set; }
        public bool ClearLogBetweenSteps { get; set; }

        /// <summary>
        /// These defaults match the OptionSet constructor.
        /// </summary>
        public OptionSet_TS()
        {
            Consolidate = true;
            CleanShaders = true;
            CleanFE = true;
            CleanProfile = false;
            CleanGameCfg = false;
            FetchFiles = true;
            DoubleCheck = true;
            ClearLogBetweenSteps = true;
        }

        /// <summary>
        /// Reads each dependency property of a_options, so it has the same thread requirement as
        /// GetThreadsafeOptions.
        /// </summary>
        public OptionSet_TS(OptionSet a_options)
        {
            Consolidate = a_options.Consolidate;
            CleanShaders = a_options.CleanShaders;
            CleanFE = a_options.CleanFE;
            CleanProfile = a_options.CleanProfile;
            CleanGameCfg = a_options.CleanGameCfg;
            FetchFiles = a_options.FetchFiles;
            DoubleCheck = a_options.DoubleCheck;
            ClearLogBetweenSteps = a_options.ClearLogBetweenSteps;
        }
    }

    /// <summary>
    /// Interaction logic for OptionsWindow.xaml
    /// </summary>
    public partial class OptionsWindow : Window
    {
        #region Fields 

        /// <summary>
        /// Holds the window's own copy of the options, not the instance the caller passed in.
        /// </summary>
        private static readonly DependencyProperty OptionsProperty =
            DependencyProperty.Register("Options", typeof(OptionSet), typeof(OptionsWindow), new UIPropertyMetadata(null));

        public OptionSet Options
        {
            get { return (OptionSet)GetValue(OptionsProperty); }
            set { SetValue(OptionsProperty, value); }
        }

        private static readonly DependencyProperty VersionProperty =
        DependencyProperty.Register("Version", typeof(string), typeof(OptionsWindow), new UIPropertyMetadata("[version]"));

        public string Version
        {
            get { return (string)GetValue(VersionProperty); }
            set { SetValue(VersionProperty, value); }
        }
        
        #endregion 

        public OptionsWindow(OptionSet a_options)
        {
            InitializeComponent();

            // Editing a copy leaves a_options untouched, so cancelling the dialog discards any
            // changes.
            this.Options = new OptionSet(a_options);

            // Reads the file version of the running assembly's file, which is then appended to the
            // caption bound through Version.
            System.Diagnostics.FileVersionInfo fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
            String ver = fvi.FileVersion;

            Version = "JALTEVO Repair Tool v" + ver;
        }

        private void button_ok_Click(object sender, RoutedEventArgs e)
        {
            // A caller using ShowDialog gets true here, which tells it to take the edited values
            // from Options. Cancel returns false instead.
            DialogResult = true;
            Close();
        }

        private void button_cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
