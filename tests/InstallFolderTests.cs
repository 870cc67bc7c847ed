/*
 * These tests use the current user's registry and the real Saved Games folder. TestInstallKey
 * writes an install location for one target, and TempDir supplies the game folder. GetBaseGameDir
 * is checked with and without a key, and GetSaveDir is checked against several system.cfg texts.
 * The last test writes patcher.cfg through SetPatchCacheDir, reads it back with GetPatchCacheDir
 * and removes what it made in a finally block.
 */
using System;
using System.IO;
using PatchUtil;
using Xunit;

namespace JaltevoTests
{
    /// <summary>
    /// The install folder from the registry, the save folder from system.cfg, and the patcher
    /// config that Set Patch Cache writes there.
    /// </summary>
    public class InstallFolderTests
    {
        [Fact]
        public void GetBaseGameDirReadsTheInstallLocation()
        {
            using (TempDir game = new TempDir())
            using (new TestInstallKey(EPatchTarget.eStable, game.Path))
            {
                Assert.Equal(game.Path, PatchUtilities.GetBaseGameDir(EPatchTarget.eStable));
            }
        }

        [Fact]
        public void GetBaseGameDirThrowsWithoutKeyOrFolder()
        {
            // No key for eTournament is written before this call, so it has nothing to read; the
            // test expects the machine to have no such install.
            Assert.ThrowsAny<Exception>(() => PatchUtilities.GetBaseGameDir(EPatchTarget.eTournament));

            // The folder name is unique and the folder is never created, so the key points at a
            // missing folder and the error message must say so.
            string missing = Path.Combine(Path.GetTempPath(), "JaltevoTests" + Guid.NewGuid().ToString("N")) + "/";
            using (new TestInstallKey(EPatchTarget.eTournament, missing))
            {
                Exception e = Assert.ThrowsAny<Exception>(() => PatchUtilities.GetBaseGameDir(EPatchTarget.eTournament));
                Assert.Contains("doesn't exist", e.Message);
            }
        }

        /// <summary>
        /// With no system.cfg, the save folder falls back to a name per target. The other cases
        /// show that the key is matched in any case and with spaces around the equals sign, that an
        /// empty quoted value also falls back, and that quotes are stripped from the name.
        /// </summary>
        [Theory]
        [InlineData(EPatchTarget.eProduction, null, "MechWarrior Online")]
        [InlineData(EPatchTarget.eStage, null, "JALTEVO Stage")]
        [InlineData(EPatchTarget.eProduction, "sys_user_folder = \"My Saves\"", "My Saves")]
        [InlineData(EPatchTarget.eStage, "r_fullscreen=1\nSYS_USER_FOLDER=\"\"", "JALTEVO Stage")]
        [InlineData(EPatchTarget.eStable, "sys_user_folder = \"\"", "JALTEVO Stable")]
        public void GetSaveDirFollowsSystemCfg(EPatchTarget a_target, string a_systemCfg, string a_expectedSubdir)
        {
            using (TempDir game = new TempDir())
            {
                if (a_systemCfg != null)
                {
                    File.WriteAllText(game.Path + "system.cfg", a_systemCfg);
                }

                Assert.Equal(PatchUtilities.GetSavedGamesPath() + @"\" + a_expectedSubdir + @"\", PatchUtilities.GetSaveDir(game.Path, a_target));
            }
        }

        [Fact]
        public void SetPatchCacheDirWritesThePatcherConfigThatGetPatchCacheDirReads()
        {
            string savedGames = PatchUtilities.GetSavedGamesPath();
            // Cleanup removes all of Saved Games only when this test created it; otherwise it
            // removes just this run's save folder.
            bool madeSavedGames = !Directory.Exists(savedGames);
            string saveFolder = "JaltevoTests" + Guid.NewGuid().ToString("N");
            string configPath = Path.Combine(savedGames, saveFolder, "Patcher", "patcher.cfg");

            using (TempDir game = new TempDir())
            using (new TestInstallKey(EPatchTarget.eStable, game.Path))
            {
                try
                {
                    // An unquoted value names the save folder, so patcher.cfg lands in a folder
                    // unique to this run.
                    File.WriteAllText(game.Path + "system.cfg", "sys_user_folder=" + saveFolder);

                    PatchUtilities.SetPatchCacheDir(EPatchTarget.eStable, "/cache/first");
                    Assert.Equal(new[] { "PATCHFILECACHE=/cache/first" }, File.ReadAllLines(configPath));

                    // The file is rewritten with other keys plus a PATCHCACHEDIR line. The next
                    // call must keep the unrelated lines in order, drop PATCHCACHEDIR and replace
                    // PATCHFILECACHE where it stands.
                    File.WriteAllLines(configPath, new[] { "skipProxy=0", "PATCHCACHEDIR=/cache/legacy", "PATCHFILECACHE=/cache/first", "bufferSize=8192" });
                    PatchUtilities.SetPatchCacheDir(EPatchTarget.eStable, "/cache/second");

                    Assert.Equal(new[] { "skipProxy=0", "PATCHFILECACHE=/cache/second", "bufferSize=8192" }, File.ReadAllLines(configPath));
                    Assert.Equal("/cache/second", PatchUtilities.GetPatchCacheDir(EPatchTarget.eStable));
                }
                finally
                {
                    Directory.Delete(madeSavedGames ? savedGames : Path.Combine(savedGames, saveFolder), true);
                }
            }
        }
    }
}
