using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Reflection;
using System.Xml;
using System.Security.Policy;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Net.Cache;

/// <summary>
/// Declaration order matters: getPatchTargetString maps every value except eInvalidTarget and
/// throws for it.
/// </summary>
public enum EPatchTarget
{
    eDevStage,
    eStable,
    eStage,
    eProduction,
    ePublicTest,
    eTestStage,
    eTournament,
    eInvalidTarget
}

public enum EServerStatus
{
    eServerStatus_Unavailable,
    eServerStatus_Online,
    eServerStatus_Unknown,
}

namespace PatchUtil
{
    public class PatchUtilities
    {
        private static MD5CryptoServiceProvider m_cryptoService = new MD5CryptoServiceProvider();

        public static string RootAssetDirectory = "";

        /// <summary>
        /// Inverse of GetPatchTargetFromString. The returned name is part of registry key paths and
        /// of the default save folder name.
        /// </summary>
        public static string getPatchTargetString( EPatchTarget patchTarget )
        {
            switch ( patchTarget )
            {
                case EPatchTarget.eDevStage:
                    {
                        return "Dev";
                    }
                case EPatchTarget.eProduction:
                    {
                        return "Production";
                    }
                case EPatchTarget.eStage:
                    {
                        return "Stage";
                    }
                case EPatchTarget.eStable:
                    {
                        return "Stable";
                    }
                case EPatchTarget.ePublicTest:
                    {
                        return "PublicTest";
                    }
                case EPatchTarget.eTestStage:
                    {
                        return "Test";
                    }
                case EPatchTarget.eTournament:
                    {
                        return "Tournament";
                    }
            }

            throw new Exception( "Unhandled EPatchTarget in getPatchTargetString()!?" );
        }

        /// <summary>
        /// Case-insensitive match. "pts" is accepted as an alias for PublicTest. An unknown string
        /// throws, and so does a null argument, from ToLower.
        /// </summary>
        public static EPatchTarget GetPatchTargetFromString( String a_patchTarget )
        {
            if ( a_patchTarget.ToLower() == "dev" )
            {
                return EPatchTarget.eDevStage;
            }
            else if ( a_patchTarget.ToLower() == "production" )
            {
                return EPatchTarget.eProduction;
            }
            else if ( a_patchTarget.ToLower() == "stage" )
            {
                return EPatchTarget.eStage;
            }
            else if ( a_patchTarget.ToLower() == "stable" )
            {
                return EPatchTarget.eStable;
            }
            else if ( a_patchTarget.ToLower() == "publictest" || a_patchTarget.ToLower() == "pts" )
            {
                return EPatchTarget.ePublicTest;
            }
            else if ( a_patchTarget.ToLower() == "tournament" )
            {
                return EPatchTarget.eTournament;
            }
            else if ( a_patchTarget.ToLower() == "test" )
            {
                return EPatchTarget.eTestStage;
            }
            else
            {
                throw new Exception( "Could not determine the target enum from the string: " + a_patchTarget );
            }
        }

        /// <summary>
        /// No check that min &lt;= max. If min &gt; max, values below min return min and all others
        /// return max.
        /// </summary>
        public static double Clamp( double value, double min, double max )
        {
            if ( value < min )
            {
                return min;
            }
            return ( value > max ) ? max : value;
        }

        public static int Clamp( int value, int min, int max )
        {
            if ( value < min )
            {
                return min;
            }
            return ( value > max ) ? max : value;
        }

        /// <summary>
        /// Returns 32 lowercase hex characters, two per hash byte. The shared static provider is
        /// not synchronised, so concurrent callers from different threads can interfere.
        /// </summary>
        public static string CreateMD5Hash( string a_srcFilePath )
        {
            using ( var stream = File.OpenRead( a_srcFilePath ) )
            {
                byte[] hash = m_cryptoService.ComputeHash( stream );

                stream.Close();

                var sb = new StringBuilder();
                foreach ( byte hashByte in hash )
                {
                    sb.Append( hashByte.ToString( "x2" ).ToLower() );
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// The machine-wide key wins over the per-user key when both exist. Throws if neither key
        /// exists, if the value is empty, or if the folder it names is missing.
        /// </summary>
        public static string GetBaseGameDir( EPatchTarget a_patchTarget )
        {
            //Registry key for mech warrior.  The 32 bit version location will be found under Wow6432Node key
            string registryKeyHeader = @"SOFTWARE\ZenteTra\MechWarrior Online\" + getPatchTargetString( a_patchTarget ) + @"\Install";
            string registryKeyValue = @"INSTALL_LOCATION";
            string jaltevoDir = "";

            Microsoft.Win32.RegistryKey userKey = Microsoft.Win32.Registry.CurrentUser;
            Microsoft.Win32.RegistryKey machineKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey( registryKeyHeader );
            Microsoft.Win32.RegistryKey gameKey = userKey.OpenSubKey( registryKeyHeader );

            bool bMachineKey = machineKey != null;
            if ( gameKey == null && !bMachineKey )
            {
                throw new Exception( "Registry doesn't contain an install subkey in either user or machine space!" );
            }

            Microsoft.Win32.RegistryKey subKey = bMachineKey ? machineKey : gameKey;
            try
            {
                // A non-string registry value makes this cast throw, and the catch below wraps
                // that error.
                jaltevoDir = (string)subKey.GetValue( registryKeyValue );
                if ( String.IsNullOrWhiteSpace( jaltevoDir ) )
                {
                    throw new Exception( "Registry key doesn't contain an install location subkey" );
                }
            }
            catch ( Exception ex )
            {
                throw new Exception( "Caught an exception while trying to find the install location subkey", ex );
            }
            finally
            {
                if ( machineKey != null )
                {
                    machineKey.Close();
                }
                if ( gameKey != null )
                {
                    gameKey.Close();
                }
            }

            if ( !Directory.Exists( jaltevoDir ) )
            {
                throw new Exception( "Found a registry key but the specified location doesn't exist: " + jaltevoDir );
            }
            return jaltevoDir;
        }

        /// <summary>
        /// The value is everything after the first '='. The last PATCHFILECACHE line wins.
        /// PATCHCACHEDIR is used only while no PATCHFILECACHE has been read, so an earlier
        /// PATCHCACHEDIR can still be replaced by a later PATCHFILECACHE. Returns "" when the file
        /// or both keys are missing.
        /// </summary>
        public static string GetPatchCacheDir( EPatchTarget a_patchTarget )
        {
            string cacheDir = "";
            string configPath = GetPatcherConfigPath( a_patchTarget );
            if ( File.Exists( configPath ) )
            {
                foreach ( string line in File.ReadAllLines( configPath ) )
                {
                    if ( line.StartsWith( "PATCHFILECACHE" ) )
                    {
                        // A line with no '=' makes [1] throw IndexOutOfRangeException.
                        cacheDir = line.Split( '=' )[1];
                    }
                    else if ( line.StartsWith( "PATCHCACHEDIR" ) )
                    {
                        if ( cacheDir == "" )
                        {
                            cacheDir = line.Split( '=' )[1];
                        }
                    }
                }
            }
            return cacheDir;
        }

        /// <summary>
        /// Rewrites the whole file and keeps every other line in order. Every PATCHFILECACHE line
        /// is replaced, so duplicates stay duplicated.
        /// </summary>
        public static void SetPatchCacheDir( EPatchTarget a_patchTarget, string a_newCacheDir )
        {
            //Write the new cache path into the configuration file
            string configPath = GetPatcherConfigPath( a_patchTarget );
            bool foundPatchFileCache = false;
            List<string> lines = new List<string>();
            if ( File.Exists( configPath ) )
            {
                //Already existing config file - parse and update existing line, or add new line
                foreach ( string line in File.ReadAllLines( configPath ) )
                {
                    if ( line.StartsWith( "PATCHFILECACHE" ) )
                    {
                        //Found existing line in config file - update it
                        string newCacheLine = "PATCHFILECACHE=" + a_newCacheDir;
                        lines.Add( newCacheLine );
                        foundPatchFileCache = true;
                    }
                    else if ( !line.StartsWith( "PATCHCACHEDIR" ) ) //Dump legacy patch cache lines, since the official patcher uses patchFileCache now
                    {
                        lines.Add( line );
                    }
                }
            }

            if ( !foundPatchFileCache )
            {
                //Add the cache dir line since we didn't find it in the config file
                string newCacheLine = "PATCHFILECACHE=" + a_newCacheDir;
                lines.Add( newCacheLine );
            }

            FileInfo configFileInfo = new FileInfo( configPath );
            if ( !configFileInfo.Exists && !Directory.Exists( configFileInfo.DirectoryName ) )
            {
                Directory.CreateDirectory( configFileInfo.DirectoryName );
            }
            File.WriteAllLines( configPath, lines.ToArray() );            
        }

        /// <summary>
        /// Depends on GetBaseGameDir, so it throws whenever the install cannot be located.
        /// </summary>
        public static string GetPatcherConfigPath( EPatchTarget a_patchTarget )
        {
            string configPath = GetSaveDir( GetBaseGameDir( a_patchTarget ), a_patchTarget ) + @"\Patcher\patcher.cfg";
            return configPath;
        }

        public static string GetPortalConfigPath()
        {
            string machineDataFolder = System.Environment.GetFolderPath( System.Environment.SpecialFolder.CommonApplicationData );
            string portalConfigPath = @"\ZenteTra\JALTEVO Portal\Portal.cfg";

            string fullPortalConfigPath = machineDataFolder + portalConfigPath;
            return fullPortalConfigPath;
        }

        /// <summary>
        /// A TEMPPATCHDIR line with an empty value leaves the default in place. Only eInvalidTarget
        /// can return "", and only when no config value exists. Any non-empty result ends in a
        /// backslash, e.g. "D:\Tmp" becomes "D:\Tmp\".
        /// </summary>
        public static string GetTempDirectory( EPatchTarget a_patchTarget )
        {
            string tempDir = "";
            string configPath = GetPortalConfigPath();
            bool bDefaultedValue = true;
            if ( File.Exists( configPath ) )
            {
                foreach ( string line in File.ReadAllLines( configPath ) )
                {
                    if ( line.StartsWith( "TEMPPATCHDIR" ) )
                    {
                        string[] parts = line.Split( new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries );
                        if ( parts.Length > 1 )
                        {
                            tempDir = parts[1];
                            bDefaultedValue = false;
                        }
                    }
                }
            }

            //If the config file doesn't contain or specify a temp patch directory, default it to the game install location + JALTEVOUpdate
            if ( bDefaultedValue && a_patchTarget != EPatchTarget.eInvalidTarget )
            {
                // DirectoryInfo.FullName normalises the joined path. For an install "C:\Game\" the
                // doubled separator collapses, giving "C:\Game\JALTEVOUpdate".
                tempDir = new DirectoryInfo( GetBaseGameDir( a_patchTarget ) + @"\JALTEVOUpdate" ).FullName;
            }

            //Make sure the path ends with "\"
            if ( tempDir != "" && !tempDir.EndsWith( @"\" ) )
            {
                tempDir += @"\";
            }

            return tempDir;
        }

        public static string GetDefaultTempDirectory( EPatchTarget a_patchTarget )
        {
            return new DirectoryInfo( GetBaseGameDir( a_patchTarget ) + @"\JALTEVOUpdate" ).FullName;
        }

        /// <summary>
        /// The value is written as given, without a trailing backslash. GetTempDirectory adds that
        /// when reading.
        /// </summary>
        public static void SetTempDirectory( string a_newTempDir )
        {
            //Write the config entry into the config file
            string configPath = GetPortalConfigPath();
            bool tempPatchDirFound = false;
            List<string> lines = new List<string>();
            if ( File.Exists( configPath ) )
            {
                //Already existing config file - parse and update existing line, or add new line
                foreach ( string line in File.ReadAllLines( configPath ) )
                {
                    if ( line.StartsWith( "TEMPPATCHDIR" ) )
                    {
                        //Found existing line in config file - update it
                        string newCacheLine = "TEMPPATCHDIR=" + a_newTempDir;
                        lines.Add( newCacheLine );
                        tempPatchDirFound = true;
                    }
                    else
                    {
                        lines.Add( line );
                    }
                }
            }

            if ( !tempPatchDirFound )
            {
                //Add the cache dir line since we didn't find it in the config file
                string newCacheLine = "TEMPPATCHDIR=" + a_newTempDir;
                lines.Add( newCacheLine );
            }

            FileInfo configFileInfo = new FileInfo( configPath );
            if ( !configFileInfo.Exists && !Directory.Exists( configFileInfo.DirectoryName ) )
            {
                Directory.CreateDirectory( configFileInfo.DirectoryName );
            }
            File.WriteAllLines( configPath, lines.ToArray() );
        }

        /// <summary>
        /// a_baseGameDir must already end with a separator, because the path is built by plain
        /// concatenation. Any load or parse failure is rethrown wrapped.
        /// </summary>
        public static int GetLocalVersionFromXml( string a_baseGameDir )
        {
            try
            {
                string versionXmlPath = a_baseGameDir + "version.xml";
                XmlDocument versionXml = new XmlDocument();
                versionXml.Load( versionXmlPath );

                //Figure out the version.  This'll be the version on the website, and the 'expected' version of the game and patcher
                int version = Convert.ToInt32( versionXml.SelectSingleNode( "versioninfo" ).SelectSingleNode( "game" ).Attributes["patchNum"].Value );
                return version;
            }
            catch ( Exception ex )
            {
                throw new Exception( "Caught an exception in GetLocalVersionFromXml()", ex );
            }
        }

        /// <summary>
        /// Returns -1 only when neither version DLL exists. Load and invoke errors throw instead.
        /// Like GetLocalVersionFromXml, a_baseGameDir needs a trailing separator.
        /// </summary>
        public static int GetLocalVersionFromDll( string a_baseGameDir )
        {
            string versionDllPath = a_baseGameDir + "game_version.dll";
            if ( !File.Exists( versionDllPath ) )
            {
                versionDllPath = a_baseGameDir + @"bin32\frontend_version.dll";
            }

            if ( !File.Exists( versionDllPath ) )
            {
                return -1;
            }

            int version = -1;
            try
            {
                //load in the version library, get its version and unload
                AppDomain newDomain = AppDomain.CreateDomain( "VersionDomain", null );
                // Assembly.Load runs in the current domain, not newDomain, so unloading newDomain
                // does not unload this assembly. Loading from bytes keeps the file unlocked.
                version = (int)Assembly.Load( File.ReadAllBytes( versionDllPath ) ).GetType( "VersionDll.Version", true ).GetMethod( "getVersion" ).Invoke( null, null );
                AppDomain.Unload( newDomain );
            }
            catch ( Exception ex )
            {
                throw new Exception( "Caught an exception in GetLocalVersionFromDll()", ex );
            }
            return version;
        }

        /// <summary>
        /// a_baseTargetURL must end with '/'. An empty inventory makes the index negative, and the
        /// resulting error is wrapped and rethrown.
        /// </summary>
        public static int GetLatestRemoteVersion( string a_baseTargetURL )
        {
            int remoteVersion = -1;
            try
            {
                //Cannot trust headers for caching, as we aren't always getting an active download, 
                //  but we do want to avoid the cached version from cloudflare
                WebClient client = new WebClient();
                client.CachePolicy = new RequestCachePolicy( RequestCacheLevel.NoCacheNoStore );

                string fileInventoryUrl = a_baseTargetURL + @"frontend/FrontendPatchInventory.txt";
                string[] patchInventoryEntries = client.DownloadString( fileInventoryUrl ).Split( new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries );

                //Last entry of the inventory should contain the 'current remote' version
                remoteVersion = Convert.ToInt32( patchInventoryEntries[patchInventoryEntries.Length - 1].Trim().Replace( "FrontendPatch_", "" ) );
            }
            catch ( Exception ex )
            {
                throw new Exception( "Error in GetRemoteVersion().", ex );
            }

            return remoteVersion;
        }

        // Returns -1 on invalid entries, potentially throws but we'll assume the site we're hitting gives us valid entries
        public static int GetPatchInvEntryVersion( string a_patchInvEntry )
        {
            // Entries of length 3 or more with no '_' throw on [1]. The text after the first '_'
            // must be purely numeric.
            if ( a_patchInvEntry.Length > 2 )
            {
                return Convert.ToInt32( a_patchInvEntry.Split( '_' )[1] );
            }
            else
            {
                return -1;
            }
        }

        public static void SafeCopyFile( string sourcePath, string destPath )
        {
            try
            {
                // Overwrite is allowed, so a read-only destination is a likely cause of failure
                // here.
                File.Copy( sourcePath, destPath, true );
            }
            catch ( Exception ex )
            {
                //Catch not enough disk space
                if ( Marshal.GetHRForException( ex ) == -2147024784 )
                {
                    string driveRoot = Path.GetPathRoot( destPath );
                    throw new InsufficialDiskSpaceException( "Insufficient disk space on " + driveRoot, ex );
                }

                //Copy to destination with lessened permissions and set attributes back, since we are maintaining permissions by 
                //  manifest files and in some cases setting the attributes after the fact isn't going to cut it
                if ( File.Exists( destPath ) )
                {
                    FileAttributes prevAttributes = File.GetAttributes( destPath );
                    if ( ( File.GetAttributes( destPath ) & FileAttributes.ReadOnly ) == FileAttributes.ReadOnly )
                    {
                        File.SetAttributes( destPath, prevAttributes & ~FileAttributes.ReadOnly );
                    }
                    File.Copy( sourcePath, destPath, true );
                    File.SetAttributes( destPath, prevAttributes );
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Creates missing destination folders before moving. File.Move never overwrites, so an
        /// existing destination is deleted in the fallback below.
        /// </summary>
        public static void SafeMoveFile( string sourcePath, string destPath )
        {
            try
            {
                string destDPath = Path.GetDirectoryName( destPath );
                if ( !Directory.Exists( destDPath ) )
                {
                    Directory.CreateDirectory( destDPath );
                }
                File.Move( sourcePath, destPath );
            }
            catch ( Exception ex )
            {
                //Catch not enough disk space
                if ( Marshal.GetHRForException( ex ) == -2147024784 )
                {
                    string driveRoot = Path.GetPathRoot( destPath );
                    throw new InsufficialDiskSpaceException( "Insufficient disk space on " + driveRoot, ex );
                }


                //Copy to destination with lessened permissions and set attributes back, since we are maintaining permissions by 
                //  manifest files and in some cases setting the attributes after the fact isn't going to cut it
                if ( File.Exists( destPath ) )
                {
                    FileAttributes prevAttributes = File.GetAttributes( destPath );
                    if ( ( File.GetAttributes( destPath ) & FileAttributes.ReadOnly ) == FileAttributes.ReadOnly )
                    {
                        File.SetAttributes( destPath, prevAttributes & ~FileAttributes.ReadOnly );
                    }
                    File.Delete( destPath ); //Delete the destination file since we can't move onto it
                    File.Move( sourcePath, destPath );
                    File.SetAttributes( destPath, prevAttributes );
                }
                else
                {
                    throw;
                }
            }

        }

        /// <summary>
        /// A missing file is a no-op. The retry clears only the read-only flag, and a second
        /// failure propagates to the caller.
        /// </summary>
        public static void SafeDeleteFile( String filePath )
        {
            if ( !File.Exists( filePath ) )
            {
                return;
            }

            try
            {
                //Try nice ol raw delete first - this shouldn't normally throw
                //  or maybe for unauthorized access even after we remove read-only attributes?
                File.Delete( filePath );
            }
            catch
            {
                FileAttributes prevAttributes = File.GetAttributes( filePath );
                if ( ( File.GetAttributes( filePath ) & FileAttributes.ReadOnly ) == FileAttributes.ReadOnly )
                {
                    File.SetAttributes( filePath, prevAttributes & ~FileAttributes.ReadOnly );
                }

                //We might throw again here - it's serious so EAT IT!
                File.Delete( filePath );
            }
        }

        /// <summary>
        /// The retry clears read-only flags on files only, not on folders. A missing dirPath makes
        /// GetFiles throw from the catch block.
        /// </summary>
        public static void SafeDeleteDir( String dirPath )
        {
            try
            {
                //Try nice ol raw delete first - this shouldn't normally throw
                Directory.Delete( dirPath, true );
            }
            catch
            {
                //Remove any read-only attributes that might be present
                foreach ( string file in Directory.GetFiles( dirPath, "*", SearchOption.AllDirectories ) )
                {
                    if ( ( File.GetAttributes( file ) & FileAttributes.ReadOnly ) == FileAttributes.ReadOnly )
                    {
                        File.SetAttributes( file, File.GetAttributes( file ) & ~FileAttributes.ReadOnly );
                    }
                }

                //We might throw again here - it's serious so EAT IT!
                Directory.Delete( dirPath, true );
            }
        }

        public static void StripReadOnly( String filePath )
        {
            if ( File.Exists( filePath ) )
            {
                FileAttributes attributes = File.GetAttributes( filePath );
                if ( ( attributes & FileAttributes.ReadOnly ) == FileAttributes.ReadOnly )
                {
                    // make the file RW for recovery
                    File.SetAttributes( filePath, attributes & ~FileAttributes.ReadOnly );
                }
            }
        }

        /// <summary>
        /// Creates the folder if it is absent, otherwise deletes its contents but keeps a_dirPath
        /// itself. Files are deleted before folders. The Exists checks skip entries already removed
        /// along with a parent folder.
        /// </summary>
        public static void EmptyDir( String a_dirPath )
        {
            try
            {
                if ( !Directory.Exists( a_dirPath ) )
                {
                    Directory.CreateDirectory( a_dirPath );
                }
                else
                {
                    try
                    {
                        string[] files = Directory.GetFiles( a_dirPath, "*", SearchOption.AllDirectories );
                        string[] dirs = Directory.GetDirectories( a_dirPath, "*", SearchOption.AllDirectories );

                        foreach ( string file in files )
                        {
                            if ( File.Exists( file ) )
                            {
                                PatchUtilities.SafeDeleteFile( file );
                            }
                        }

                        foreach ( string d in dirs )
                        {
                            if ( Directory.Exists( d ) )
                            {
                                PatchUtilities.SafeDeleteDir( d );
                            }
                        }
                    }
                    catch ( Exception ex )
                    {
                        // Only the inner message is kept here. The outer catch wraps this
                        // exception again.
                        throw new Exception( String.Format( "Failed to empty dir {0} - {1}!", a_dirPath, ex.Message ) );
                    }
                }
            }
            catch ( Exception ex )
            {
                throw new Exception( "Caught an exception in EmptyDir()", ex );
            }
        }

        /// <summary>
        /// a_rootGameDir needs a trailing separator. The first sys_user_folder line decides, and
        /// its key is matched case-insensitively. An empty or "" value uses the default name.
        /// Quotes are removed, so sys_user_folder="Foo" gives "Foo". The result always ends with a
        /// backslash.
        /// </summary>
        public static string GetSaveDir( string a_rootGameDir, EPatchTarget a_patchTarget )
        {
            // eProduction = installed in "MechWarrior Online" folder and would be default used starting 1.9+ on Steam
            string defaultDir = @"MechWarrior Online";
            if ( a_patchTarget != EPatchTarget.eProduction )
            {
                defaultDir = @"JALTEVO " + getPatchTargetString( a_patchTarget );
            }
            string subdir = "";

            string savedGames = GetSavedGamesPath();

            //Read the system cfg to determine the real save game sub-directory
            string systemCfg = a_rootGameDir + @"system.cfg";
            bool foundKey = false;
            if ( File.Exists( systemCfg ) )
            {
                foreach ( string line in File.ReadAllLines( systemCfg ) )
                {
                    if ( line.ToLower().StartsWith( "sys_user_folder" ) )
                    {
                        foundKey = true; //We found a user folder listing (valid or not...)
                        // Splitting on every '=' keeps only the text up to a second '=' in the
                        // value.
                        string[] parts = line.Split( new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries );
                        if ( parts.Length < 2 || parts[1].Trim().Replace( "\"", "" ) == "" )
                        {
                            //The value isn't specified, so use the default directory
                            subdir = defaultDir;
                            break;
                        }
                        else
                        {
                            subdir = parts[1].Trim().Replace( "\"", "" );
                            break;
                        }
                    }
                }
            }

            //sub directory not found!  Use the default directory
            if ( !foundKey )
            {
                subdir = defaultDir;
            }

            string saveGameDir = savedGames + @"\" + subdir + @"\";

            return saveGameDir;
        }

        // For some reason this doesn't appear to have been mapped into the .NET framework... ?!?
        private static Guid SavedGamesGuid = new Guid( "4C5C32FF-BB9D-43b0-B5B4-2D72E54EAAA4" );

        // Gets the 'saved games' path, falling back to the "Saved Games" folder beside the user's documents
        public static string GetSavedGamesPath()
        {
            IntPtr pszPath;

            // Vista && greater OS Version = new win API - backwards compat win API - don't use old since we don't need it
            if ( ( Environment.OSVersion.Version.Major >= 6 ) &&
                ( NativeMethods.SHGetKnownFolderPath( SavedGamesGuid, 0, IntPtr.Zero, out pszPath ) == 0 ) )
            {
                // The shell allocates the string with CoTaskMem, so it must be freed here after
                // copying.
                var path = Marshal.PtrToStringUni( pszPath );
                Marshal.FreeCoTaskMem( pszPath );
                return path;
            }

            // Fallback when the API fails or on Windows older than 6.0: "Saved Games" beside the
            // Documents folder.
            return Path.Combine( Path.GetDirectoryName( Environment.GetFolderPath( Environment.SpecialFolder.Personal ) ), "Saved Games" );
        }

        //////////
        //Hopefully this will become redundant over time...
        //////////
        public static Uri MakeUri( string a_requestedPath )
        {
            try
            {
                return new Uri( a_requestedPath );
            }
            catch ( Exception )
            {
                //Failure, try to make a relative uri based off the app dir - maybe it's not quite correct?
                return new Uri( new Uri( RootAssetDirectory ), a_requestedPath );
            }
        }

        /// <summary>
        /// Uses a HEAD request. Any error, including 404 and other non-success statuses that
        /// GetResponse throws for, returns false.
        /// </summary>
        public static bool DoesUrlExist( string a_url )
        {
            try
            {
                HttpWebRequest request = WebRequest.Create( a_url ) as HttpWebRequest;
                request.Method = "HEAD";
                HttpWebResponse response = request.GetResponse() as HttpWebResponse;
                HttpStatusCode statusCode = response.StatusCode;
                response.Close();
                return ( statusCode == HttpStatusCode.OK );
            }
            catch
            {
                return false;
            }
        }
    }


    /// <summary>
    /// Every constructor shows a modal message box, so constructing one blocks until the user
    /// dismisses it. Create it only on a thread that can show UI.
    /// </summary>
    [Serializable]
    public class InsufficialDiskSpaceException : Exception
    {
        public InsufficialDiskSpaceException()
        {
            MessageBox.Show( "Insufficient disk space!" );
        }

        public InsufficialDiskSpaceException( string message )
            : base( message )
        {
            MessageBox.Show( message );
        }

        public InsufficialDiskSpaceException( string message, Exception innerException )
            : base( message, innerException )
        {
            MessageBox.Show( message );
        }
    }
}
