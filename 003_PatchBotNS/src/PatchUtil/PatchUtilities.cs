/*
 * Static helpers a patcher uses to locate its folders, read and write its KEY=value config files,
 * read local and remote version numbers, and copy, move or delete files. Install roots come from
 * the registry per EPatchTarget. The per-target save folder and patcher.cfg path are derived from
 * that root, so every helper that reaches GetBaseGameDir throws when the install is not registered
 * or its folder is gone. Setters rewrite a config file whole, keeping unrelated lines. The copy,
 * move and delete helpers retry once after clearing read-only attributes, and copy and move turn
 * the HRESULT tied to insufficient disk space into InsufficialDiskSpaceException. Exception
 * flattening, a WebClient with a request timeout and the shell32 known-folder import sit
 * alongside.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Text;
using System.Xml;
using Microsoft.Win32;
using System.Windows;
using System.Net.Cache;

namespace PatchUtil
{
  public class PatchUtilities
  {
    /// <summary>
    /// Maps each target except eInvalidTarget to the name used in the registry path and the
    /// save-folder name, e.g. eTestStage gives "Test". eInvalidTarget, or any out-of-range value,
    /// throws.
    /// </summary>
    public static string getPatchTargetString(EPatchTarget patchTarget)
    {
      switch (patchTarget)
      {
        case EPatchTarget.eDevStage:
          return "Dev";
        case EPatchTarget.eProduction:
          return "Production";
        case EPatchTarget.eStage:
          return "Stage";
        case EPatchTarget.eStable:
          return "Stable";
        case EPatchTarget.ePublicTest:
          return "PublicTest";
        case EPatchTarget.eTestStage:
          return "Test";
        case EPatchTarget.eTournament:
          return "Tournament";
        default:
          throw new Exception("Unhandled EPatchTarget in getPatchTargetString()!?");
      }
    }

    //-----------------------------------------------------------------------------------------------------------
    public static EPatchTarget GetPatchTargetFromString(string a_patchTarget)
    {
      // Case-insensitive inverse of getPatchTargetString, with "pts" as an extra alias for
      // ePublicTest, so "TEST" returns eTestStage. Unmatched text throws, and a null argument
      // throws from ToLower.
      if (a_patchTarget.ToLower() == "dev")
        return EPatchTarget.eDevStage;

      if (a_patchTarget.ToLower() == "production")
        return EPatchTarget.eProduction;

      if (a_patchTarget.ToLower() == "stage")
        return EPatchTarget.eStage;

      if (a_patchTarget.ToLower() == "stable")
        return EPatchTarget.eStable;

      if (a_patchTarget.ToLower() == "publictest" || a_patchTarget.ToLower() == "pts")
        return EPatchTarget.ePublicTest;

      if (a_patchTarget.ToLower() == "tournament")
        return EPatchTarget.eTournament;

      if (a_patchTarget.ToLower() == "test")
        return EPatchTarget.eTestStage;

      throw new Exception("Could not determine the target enum from the string: " + a_patchTarget);
    }

    //-----------------------------------------------------------------------------------------------------------
    public static double Clamp(double value, double min, double max)
    {
      // Tests min first, then max, e.g. Clamp(7.5, 0, 5) returns 5 and Clamp(-1, 0, 5) returns 0.
      return (value < min) ? min : (value > max) ? max : value;
    }
    /// <summary>
    /// Integer overload, with the tests in the same order.
    /// </summary>
    public static int Clamp(int value, int min, int max)
    {
      return (value < min) ? min : (value > max) ? max : value;
    }

    //-----------------------------------------------------------------------------------------------------------
    public static string CreateMD5Hash(string a_srcFilePath)
    {

      // Streams the whole file through the shared m_cryptoService. Each of the 16 digest bytes is
      // written as two lowercase hex digits, so the result is a 32-character string.
      FileStream fStream = File.OpenRead(a_srcFilePath);
      byte[] data = m_cryptoService.ComputeHash(fStream);
      fStream.Close();

      StringBuilder sBuilder = new StringBuilder();
      foreach (byte t in data)
        sBuilder.Append(t.ToString("x2").ToLower());
      return sBuilder.ToString();
    }

    //-----------------------------------------------------------------------------------------------------------
    public static string GetBaseGameDir(EPatchTarget a_patchTarget)
    {
      // The key path embeds getPatchTargetString, so eInvalidTarget throws here before the
      // registry is read.
      string registryPath = @"SOFTWARE\ZenteTra\MechWarrior Online\" + getPatchTargetString(a_patchTarget) + @"\Install";
      string regKey = @"INSTALL_LOCATION";
      string gameDir = "";

      RegistryKey localUser = Registry.CurrentUser;
      RegistryKey localMachine = Registry.LocalMachine;
      RegistryKey userPath = localUser.OpenSubKey(registryPath);
      RegistryKey machinePath = localMachine.OpenSubKey(registryPath);

      // The machine-wide key wins when both exist; the current-user key is used only when the
      // machine key is missing.
      bool foundPath = (machinePath != null);
      if (userPath == null && !foundPath)
        throw new Exception("Registry doesn't contain an install subkey in either user or machine space!");

      RegistryKey actualRegPath = (foundPath) ? machinePath : userPath;

      // Any read failure, including a blank or non-string value, is rethrown wrapped. The finally
      // block closes whichever keys were opened, on success and on failure.
      try
      {
        gameDir = (string) actualRegPath.GetValue(regKey);
        if (string.IsNullOrWhiteSpace(gameDir))
          throw new Exception("Registry key doesn't contain an install location subkey");
      }
      catch (Exception ex)
      {
        throw new Exception("Caught an exception while trying to find the install location subkey", ex);
      }
      finally
      {
        if (userPath != null)
          userPath.Close();
        if (machinePath != null)
          machinePath.Close();
      }

      // A registered path that no longer exists on disk is an error, not an empty result.
      if (!Directory.Exists(gameDir))
      {
        throw new Exception("Found a registry key but the specified location doesn't exist: " + gameDir);
      }

      return gameDir;
    }

    //-----------------------------------------------------------------------------------------------------------
    public static string GetPatchCacheDir(EPatchTarget a_patchTarget)
    {
      // Stays empty when the config file is missing or holds neither key.
      string patchCacheDir = "";

      // Resolving the config path reads the registry, so this throws when the install is not
      // registered.
      string configPath = GetPatcherConfigPath(a_patchTarget);
      if (File.Exists(configPath))
      {
        string[] lines = File.ReadAllLines(configPath);
        for (int i = 0; i < lines.Length; ++i)
        {
          string line = lines[i];

          if (line.StartsWith("PATCHFILECACHE")) // this key takes precedence over the legacy one
          {
            patchCacheDir = line.Split(new char[]{'='})[1];
          }
          else if (line.StartsWith("PATCHCACHEDIR") && patchCacheDir == "")
          {
            // The legacy key is taken only while nothing has been set yet. PATCHFILECACHE
            // therefore wins whichever line comes first, and a later PATCHFILECACHE line
            // overwrites an earlier one.
            patchCacheDir = line.Split(new char[] {'='})[1];
          }
        }
      }

      return patchCacheDir;
    }

    //-----------------------------------------------------------------------------------------------------------
    public static void SetPatchCacheDir(EPatchTarget a_patchTarget, string a_newCacheDir)
    {
      // Every PATCHFILECACHE line gets the new value, legacy PATCHCACHEDIR lines are dropped, and
      // all other lines keep their order.
      string patchConfigPath = GetPatcherConfigPath(a_patchTarget);

      bool foundKey = false;
      List<string> writeBuffer = new List<string>();
      if (File.Exists(patchConfigPath))
      {
        string[] lines = File.ReadAllLines(patchConfigPath);
        for (int i = 0; i < lines.Length; ++i)
        {
          string line = lines[i];

          if (line.StartsWith("PATCHFILECACHE"))
          {
            string modifiedLine = "PATCHFILECACHE=" + a_newCacheDir; 
            writeBuffer.Add(modifiedLine);
            foundKey = true;
          }
          else if (line.StartsWith("PATCHCACHEDIR"))
          {
            // ignore the legacy patchcachedir in favor of the new key
            continue;
          }
          else
          {
            writeBuffer.Add(line);
          }
        }
      }

      // A missing key, including the case of no file at all, is appended at the end.
      if (!foundKey)
      {
        string modifiedLine = "PATCHFILECACHE=" + a_newCacheDir;
        writeBuffer.Add(modifiedLine);
      }

      // Creates the folder for a first-time config, so WriteAllLines has a place to write.
      FileInfo fi = new FileInfo(patchConfigPath);
      if (!fi.Exists && !Directory.Exists(fi.DirectoryName))
      {
        Directory.CreateDirectory(fi.DirectoryName);
      }

      File.WriteAllLines(patchConfigPath, writeBuffer.ToArray());
    }

    //-----------------------------------------------------------------------------------------------------------
    public static string GetPatcherConfigPath(EPatchTarget a_patchTarget)
    {
      // Built from the install root found in the registry and the save folder derived from it.
      return GetSaveDir(GetBaseGameDir(a_patchTarget), a_patchTarget) + @"\Patcher\patcher.cfg";
    }

    //-----------------------------------------------------------------------------------------------------------
    public static string GetPortalConfigPath()
    {
      // Sits under the machine-wide application data folder and does not depend on the target, so
      // one TEMPPATCHDIR setting serves every target.
      string programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
      string configPath = @"\ZenteTra\JALTEVO Portal\Portal.cfg";

      return programData + configPath;
    }

    //-----------------------------------------------------------------------------------------------------------
    public static string GetTempDirectory(EPatchTarget a_patchTarget)
    {
      string tempPatchDir = "";
      string portalCfgPath = GetPortalConfigPath();
      bool writeDefault = true;

      if (File.Exists(portalCfgPath))
      {
        string[] lines = File.ReadAllLines(portalCfgPath);
        for (int i = 0; i < lines.Length; ++i)
        {
          string line = lines[i];

          if (line.StartsWith("TEMPPATCHDIR"))
          {
            // RemoveEmptyEntries makes "TEMPPATCHDIR=" split into one part, so an empty value
            // falls back to the default. With several matching lines, the last one with a value
            // wins.
            string[] splitLine = line.Split(new char[] {'='}, StringSplitOptions.RemoveEmptyEntries);
            if (splitLine.Length > 1)
            {
              tempPatchDir = splitLine[1];
              writeDefault = false;
            }
          }
        }
      }

      // The default is an update folder under the install root. eInvalidTarget skips it, because
      // GetBaseGameDir would throw for that target, and then an empty string is returned.
      if (writeDefault && a_patchTarget != EPatchTarget.eInvalidTarget)
      {
        DirectoryInfo tempDir = new DirectoryInfo(GetBaseGameDir(a_patchTarget) + @"\JALTEVOUpdate");
        tempPatchDir = tempDir.FullName;
      }

      // Non-empty results always end in a backslash so callers can append file names, e.g. C:\Tmp
      // becomes C:\Tmp\.
      if (tempPatchDir != "" && !tempPatchDir.EndsWith(@"\"))
      {
        tempPatchDir = tempPatchDir + @"\";
      }

      return tempPatchDir;
    }

    //-----------------------------------------------------------------------------------------------------------
    public static string GetDefaultTempDirectory(EPatchTarget a_patchTarget)
    {
      // Same default folder as GetTempDirectory, but it ignores Portal.cfg and has no trailing
      // backslash added.
      DirectoryInfo tempDir = new DirectoryInfo(GetBaseGameDir(a_patchTarget) + @"\JALTEVOUpdate");
      return tempDir.FullName;
    }

    //-----------------------------------------------------------------------------------------------------------
    public static void SetTempDirectory(string a_newTempDir)
    {
      // Same rewrite scheme as SetPatchCacheDir, applied to Portal.cfg: every TEMPPATCHDIR line
      // gets the new value, other lines are kept, and a missing key is appended.
      string portalCfgPath = GetPortalConfigPath();

      bool foundKey = false;
      List<string> writeBuffer = new List<string>();
      if (File.Exists(portalCfgPath))
      {
        string[] lines = File.ReadAllLines(portalCfgPath);
        for (int i = 0; i < lines.Length; ++i)
        {
          string line = lines[i];

          if (line.StartsWith("TEMPPATCHDIR"))
          {
            string modifiedLine = "TEMPPATCHDIR=" + a_newTempDir; 
            writeBuffer.Add(modifiedLine);
            foundKey = true;
          }
          else
          {
            writeBuffer.Add(line);
          }
        }
      }

      if (!foundKey)
      {
        string modifiedLine = "TEMPPATCHDIR=" + a_newTempDir;
        writeBuffer.Add(modifiedLine);
      }

      FileInfo fi = new FileInfo(portalCfgPath);
      if (!fi.Exists && !Directory.Exists(fi.DirectoryName))
      {
        Directory.CreateDirectory(fi.DirectoryName);
      }

      File.WriteAllLines(portalCfgPath, writeBuffer.ToArray());
    }

    //-----------------------------------------------------------------------------------------------------------
    public static int GetLocalVersionFromXml(string a_baseGameDir)
    {
      // a_baseGameDir must end with a path separator, since the file name is appended directly.
      try
      {
        // Load the version info from the version.xml file
        string versionFilePath = a_baseGameDir + "version.xml";
        XmlDocument xml = new XmlDocument();
        xml.Load(versionFilePath);
        // Reads the patchNum attribute of <versioninfo><game>. A missing node or attribute makes
        // the chain throw, and that is wrapped like any other failure.
        return Convert.ToInt32(xml.SelectSingleNode("versioninfo").SelectSingleNode("game").Attributes["patchNum"].Value);
      }
      catch(Exception ex)
      {
        throw new Exception("Caught an exception in GetLocalVersionFromXml()", ex);
      }
    }

    //-----------------------------------------------------------------------------------------------------------
    public static int GetLocalVersionFromDll(string a_baseGameDir)
    {
      // Looks for game_version.dll first, then bin32\frontend_version.dll; both paths need a
      // trailing separator on a_baseGameDir.
      string versionDllPath = a_baseGameDir + "game_version.dll";
      if (!File.Exists(versionDllPath))
      {
        versionDllPath = a_baseGameDir + @"bin32\frontend_version.dll";
      }

      if (!File.Exists(versionDllPath))
      {
        // -1 means no version DLL was found, which is distinct from a failed read, since a failed
        // read throws.
        return -1;
      }

      int gameVersion = -1;
      try
      {
        AppDomain helperDom = AppDomain.CreateDomain("VersionDomain", null);

        byte[] dllBuffer = File.ReadAllBytes(versionDllPath);
        Assembly gameAssem = Assembly.Load(dllBuffer);

        // The version comes from calling the static, parameterless getVersion on type
        // VersionDll.Version, cast to Int32. A missing type throws because of the throw flag.
        Type vType = gameAssem.GetType("VersionDll.Version", /*throw*/true);
        MethodInfo getVersion = vType.GetMethod("getVersion");
        gameVersion = (Int32) getVersion.Invoke(null, null);

        AppDomain.Unload(helperDom);
      }
      catch(Exception ex)
      {
        throw new Exception("Caught an exception in GetLocalVersionFromDll()", ex);
      }

      return gameVersion;
    }

    //-----------------------------------------------------------------------------------------------------------
    public static int GetLatestRemoteVersion(string a_baseTargetURL)
    {
      int latestBinaryVersion = -1;
      try
      {
        WebClient client = new WebClient();
        // Bypasses caches so a newly published inventory is seen at once.
        client.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);

        // a_baseTargetURL must end with '/', since the relative path is appended directly.
        string remoteVersionUrl = a_baseTargetURL + @"frontend/FrontendPatchInventory.txt";
        string downloadString = client.DownloadString(remoteVersionUrl);

        // Takes the last non-empty line as the latest version, e.g. "FrontendPatch_42\r" trims and
        // strips to 42. Trailing blank lines are dropped, but an empty download leaves no line and
        // throws, wrapped below.
        string[] patchInvVersions = downloadString.Split(new char[] {'\n'}, StringSplitOptions.RemoveEmptyEntries);
        string remoteVersionString = patchInvVersions[patchInvVersions.Length - 1];
        latestBinaryVersion = Convert.ToInt32(remoteVersionString.Trim().Replace("FrontendPatch_", ""));
      }
      catch (Exception ex)
      {
        throw new Exception("Error in GetRemoteVersion().", ex);
      }

      return latestBinaryVersion;
    }

    //-----------------------------------------------------------------------------------------------------------
    public static int GetPatchInvEntryVersion(string a_patchInvEntry)
    {
      // Returns the number after the first '_', e.g. "FrontendPatch_42" gives 42. Strings of two
      // characters or fewer give -1, and a non-numeric part throws.
      if (a_patchInvEntry.Length > 2)
        return Convert.ToInt32(a_patchInvEntry.Split(new char[] {'_'})[1]);

      return -1;
    }

    //-----------------------------------------------------------------------------------------------------------
    public static void SafeCopyFile(string sourcePath, string destPath)
    {
      try {
        // Overwrites the destination. On failure, the disk-space HRESULT is checked first, then
        // one retry is made with read-only cleared.
        File.Copy(sourcePath, destPath, true);
      }
      catch(Exception ex) {
        // there is a known HRESULT for this particular disk condition...
        // https://msdn.microsoft.com/en-us/library/windows/desktop/aa378137(v=vs.85).aspx
        if (Marshal.GetHRForException(ex) == -2147024784)
        {
          string driveLetter = Path.GetPathRoot(destPath);
          // Constructing this exception also shows a message box.
          throw new InsufficialDiskSpaceException("Insufficient disk space on " + driveLetter, ex);
        }

        // The retry runs only when the destination exists; otherwise the original exception is
        // rethrown with its stack intact.
        if (File.Exists(destPath)) {
            // Temporarily remove read-only attributes so we can copy
          FileAttributes originalAttrs = File.GetAttributes(destPath);
          if ((File.GetAttributes(destPath) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly) {
            File.SetAttributes(destPath, originalAttrs & ~FileAttributes.ReadOnly);
          }
          File.Copy(sourcePath, destPath, true);
          // Puts the destination's earlier attributes, read-only included, back onto the copied
          // file.
          File.SetAttributes(destPath, originalAttrs);
        }
        else {
          throw;
        }
      }
    }

    //-----------------------------------------------------------------------------------------------------------
    public static void SafeMoveFile(string sourcePath, string destPath)
    {
      try
      {
        // Creates the destination's parent folder so a move into a new subtree works.
        string parentDir = Path.GetDirectoryName(destPath);
        if (!Directory.Exists(parentDir))
        {
          Directory.CreateDirectory(parentDir);
        }

        // File.Move does not overwrite, so an existing destination ends up in the catch below.
        File.Move(sourcePath, destPath);
      }
      catch (Exception ex)
      {
        // there is a known HRESULT for this particular disk condition...
        // https://msdn.microsoft.com/en-us/library/windows/desktop/aa378137(v=vs.85).aspx
        if (Marshal.GetHRForException(ex) == -2147024784)
        {
          string driveLetter = Path.GetPathRoot(destPath);
          throw new InsufficialDiskSpaceException("Insufficient disk space on " + driveLetter, ex);
        }

        // An existing destination has read-only cleared and is deleted, then the move is repeated.
        // The old destination's attributes are applied to the moved file.
        if (File.Exists(destPath))
        {
          // Temporarily remove read-only attributes
          FileAttributes originalAttrs = File.GetAttributes(destPath);
          if ((File.GetAttributes(destPath) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
          {
            File.SetAttributes(destPath, originalAttrs & ~FileAttributes.ReadOnly);
          }
          File.Delete(destPath);
          File.Move(sourcePath, destPath);
          File.SetAttributes(destPath, originalAttrs);
        }
        else
        {
          throw;
        }
      }
    }

    //-----------------------------------------------------------------------------------------------------------
    public static void SafeDeleteFile(string filePath)
    {
      // A missing file is not an error.
      if (!File.Exists(filePath))
        return;

      try
      {
        File.Delete(filePath);
      }
      catch
      {
        // Temporarily remove read-only attributes
        FileAttributes originalAttrs = File.GetAttributes(filePath);
        // The retry deletes after clearing read-only; if that also fails, the exception
        // propagates.
        if ((File.GetAttributes(filePath) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
        {
          File.SetAttributes(filePath, originalAttrs & ~FileAttributes.ReadOnly);
        }
        File.Delete(filePath);
      }
    }

    //-----------------------------------------------------------------------------------------------------------
    public static void SafeDeleteDir(string dirPath)
    {
      try
      {
        // Recursive delete. On failure, read-only is cleared on every file beneath and the delete
        // is tried once more; a second failure propagates.
        Directory.Delete(dirPath, true);
      }
      catch
      {
        // Temporarily remove read-only attributes from all files
        string[] allFiles = Directory.GetFiles(dirPath, "*", SearchOption.AllDirectories);
        for (int i = 0; i < allFiles.Length; ++i)
        {
          string fileName = allFiles[i];

          if ((File.GetAttributes(fileName) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
          {
            File.SetAttributes(fileName, File.GetAttributes(fileName) & ~FileAttributes.ReadOnly);
          }
        }

        // retry
        Directory.Delete(dirPath, true);
      }
    }

    //-----------------------------------------------------------------------------------------------------------
    public static void StripReadOnly(string filePath)
    {
      // Missing files are ignored, and all other attributes are kept.
      if (File.Exists(filePath))
      {
        FileAttributes currentAttrs = File.GetAttributes(filePath);
        if ((currentAttrs & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
        {
          File.SetAttributes(filePath, currentAttrs & ~FileAttributes.ReadOnly);
        }
      }
    }

    //-----------------------------------------------------------------------------------------------------------
    public static void EmptyDir(string a_dirPath)
    {
      try
      {
        // A missing folder is created and left empty. An existing folder is kept, but all of its
        // content is removed.
        if (!Directory.Exists(a_dirPath))
        {
          Directory.CreateDirectory(a_dirPath);
          return;
        }

        try
        {
          // Both lists are taken before anything is deleted.
          string[] FileNames = Directory.GetFiles(a_dirPath, "*", SearchOption.AllDirectories);
          string[] dirNames = Directory.GetDirectories(a_dirPath, "*", SearchOption.AllDirectories);

          // Delete all the Files
          for (int i = 0; i < FileNames.Length; ++i)
          {
            string fileName = FileNames[i];

            if (File.Exists(fileName))
            {
              SafeDeleteFile(fileName);
            }
          }

          // Nuke Dirs from inside out.  This hopefully avoids `nested dir` exceptions if the disk is slow and doesn't realize that the Files have been deleted yet.
          for (int i = 0; i < dirNames.Length; ++i)
          {
            string dirName = dirNames[i];

            // SafeDeleteDir removes a folder with its contents, so a subfolder already removed
            // along with an earlier-listed parent fails this check and is skipped.
            if (Directory.Exists(dirName))
            {
              SafeDeleteDir(dirName);
            }
          }
        }
        catch (Exception ex)
        {
          // Only the message of the inner failure is kept, and the outer catch wraps this once
          // more.
          throw new Exception(string.Format("Failed to empty dir {0} - {1}!", a_dirPath, ex.Message));
        }
      }
      catch (Exception ex)
      {
        throw new Exception("Caught an exception in EmptyDir()", ex);
      }
    }

    //-----------------------------------------------------------------------------------------------------------
    public static string GetSaveDir(string a_rootGameDir, EPatchTarget a_patchTarget)
    {
      // Production uses a fixed folder name. Other targets use a name ending with
      // getPatchTargetString, e.g. eStage gives one ending in "Stage".
      string defaultPath = "MechWarrior Online";
      if (a_patchTarget != EPatchTarget.eProduction)
      {
        string patchTargetString = getPatchTargetString(a_patchTarget);
        defaultPath = "JALTEVO " + patchTargetString;
      }

      string userFolder = "";
      string savedGamesPath = GetSavedGamesPath();
      // a_rootGameDir must end with a separator, as with the other install-relative paths.
      string sysConfig = a_rootGameDir + @"system.cfg";
      bool foundLine = false;
      if (File.Exists(sysConfig))
      {
        string[] lines = File.ReadAllLines(sysConfig);

        for (int i = 0; i < lines.Length; i++)
        {
          string line = lines[i];
          // The key match is case-insensitive, and the first matching line decides; later ones are
          // ignored.
          if (line.ToLower().StartsWith("sys_user_folder"))
          {
            foundLine = true;

            // RemoveEmptyEntries turns "sys_user_folder=" into a single part, which the check
            // below treats like a blank value.
            string[] userDirSplit = line.Split( new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
            // A missing value, or one of only spaces and quotes, falls back to the default name.
            if (userDirSplit.Length < 2 || userDirSplit[1].Trim().Replace("\"", "") == "") // user str is empty
            {
              userFolder = defaultPath;
              break;
            }

            // E.g. sys_user_folder = "My Saves" yields the part ' "My Saves"', which trims and
            // loses its quotes to My Saves, giving <Saved Games>\My Saves\.
            userFolder = userDirSplit[1].Trim().Replace("\"", "");
            break;
          }
        }
      }

      // A missing system.cfg, or no matching line, also means the default folder.
      if (!foundLine)
      {
        userFolder = defaultPath;
      }

      // Always ends in a backslash.
      return savedGamesPath + "\\" + userFolder + "\\";
    }

    //-----------------------------------------------------------------------------------------------------------
    public static string GetSavedGamesPath()
    {
      IntPtr ppszPath = IntPtr.Zero;
      // On Windows major version 6 or later, asks the shell for the known folder in
      // SavedGamesGuid; a return of 0 means success.
      if (Environment.OSVersion.Version.Major >= 6 &&
          NativeMethods.SHGetKnownFolderPath(SavedGamesGuid, 0, IntPtr.Zero, out ppszPath) == 0)
      {
        string path = Marshal.PtrToStringUni(ppszPath);
        // The shell allocates the string in COM task memory, so it is freed here once copied to a
        // managed string.
        Marshal.FreeCoTaskMem(ppszPath);
        return path;
      }
      else
      {
        // Otherwise assumes a "Saved Games" folder in the parent of the user's documents folder.
        return Path.Combine(Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.Personal)), "Saved Games");
      }
    }

    //-----------------------------------------------------------------------------------------------------------
    public static Uri MakeUri(string a_requestedPath)
    {
      // first try interpreting it as a full uri
      try
      {
        // Absolute inputs parse here; relative ones throw and fall through to be resolved against
        // RootAssetDirectory, which must then hold an absolute URI.
        return new Uri(a_requestedPath);
      }
      catch (Exception)
      {
      }

      // then try just making it relative to the root
      return new Uri(new Uri(RootAssetDirectory), a_requestedPath);

    }

    //-----------------------------------------------------------------------------------------------------------
    public static bool DoesUrlExist(string a_url)
    {
      try
      {
        // A HEAD request checks existence without downloading the body.
        var request = WebRequest.Create(a_url) as HttpWebRequest;
        request.Method = "HEAD";

        var response = request.GetResponse() as HttpWebResponse;
        HttpStatusCode statusCode = response.StatusCode;
        response.Close();

        // Only 200 counts as existing. Error statuses that throw, network failures, and non-HTTP
        // URLs all land in the catch and return false.
        return (statusCode == HttpStatusCode.OK);
      }
      catch
      {
        return false;
      }
    }

    //-----------------------------------------------------------------------------------------------------------
    static MD5CryptoServiceProvider m_cryptoService = new MD5CryptoServiceProvider();
    /// <summary>
    /// Base that MakeUri resolves relative paths against; one value shared by all callers.
    /// </summary>
    public static string RootAssetDirectory = "";
    /// <summary>
    /// Known-folder id handed to SHGetKnownFolderPath in GetSavedGamesPath.
    /// </summary>
    private static Guid SavedGamesGuid = new Guid("4C5C32FF-BB9D-43b0-B5B4-2D72E54EAAA4");
  }

  public static class PatchExtensions
  {
    /// <summary>
    /// Flattens an exception and its InnerException chain into one line per level, indenting each
    /// level one more space and prefixing "-&gt;". E.g. outer "A" with inner "B" gives "A", then "
    /// -&gt;B".
    /// </summary>
    public static string Explode(this Exception a_ex)
    {
      if (a_ex == null)
      {
        return ("No exception provided.  Weird....");
      }

      string result = "";

      Exception currentException = a_ex;
      int indent = 0;

      while (currentException != null)
      {
        for (int i = 0; i < indent; ++i)
        {
          result += " ";
        }

        if (indent > 0)
        {
          result += "->";
        }

        result += currentException.Message + Environment.NewLine;

        currentException = currentException.InnerException;
        ++indent;
      }

      return result;
    }
  }

  /// <summary>
  /// Every constructor shows a modal message box before returning, so creating one blocks that
  /// thread until the user dismisses it.
  /// </summary>
  [Serializable()]
  public class InsufficialDiskSpaceException : Exception
  {
    public InsufficialDiskSpaceException() : base()
    {
      MessageBox.Show("Insufficient disk space!");
    }

    public InsufficialDiskSpaceException(string message) : base(message)
    {
      MessageBox.Show(message);
    }

    public InsufficialDiskSpaceException(string message, Exception innerException) : base(message, innerException)
    {
      MessageBox.Show(message);
    }
  }

  /// <summary>
  /// WebClient whose Timeout, in milliseconds, is applied to every request it creates. The default
  /// is 60000, i.e. 60 seconds, and a change affects only requests made afterwards.
  /// </summary>
  public class CustomWebClient : WebClient
  {
    public int Timeout
    {
      get { return m_timeout; }
      set { m_timeout = value; }
    }

    private int m_timeout;

    public CustomWebClient()
    {
      this.m_timeout = 60000;
    }

    public CustomWebClient(int timeout)
    {
      this.m_timeout = timeout;
    }

    protected override WebRequest GetWebRequest(Uri address)
    {
      var result = base.GetWebRequest(address);
      result.Timeout = this.m_timeout;
      return result;
    }
  }

  /// <summary>
  /// P/Invoke for the shell's known-folder lookup. It returns an HRESULT and hands back a string
  /// the caller must free.
  /// </summary>
  class NativeMethods
  {
    [DllImport("shell32.dll")]
    public static extern int SHGetKnownFolderPath(
      [MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, IntPtr hToken, out IntPtr pszPath);
  }
}
