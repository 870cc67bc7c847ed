/*
 * Each test makes files under a fresh TempDir, calls one PatchUtilities file helper and then
 * checks the folder. The last test needs no folder and checks the Explode extension on an
 * exception chain. TempDir's Path ends with a separator, so plain concatenation such as dir.Path +
 * "game.pak" gives a path inside the folder. Its Dispose clears read-only attributes first, so
 * files left read-only by a failing test are still removed.
 */
using System;
using System.IO;
using PatchUtil;
using Xunit;

namespace JaltevoTests
{
    /// <summary>
    /// The file operations the patch bot and the repair tool rest on.
    /// </summary>
    public class FileOperationTests
    {
        [Fact]
        public void SafeCopyFileReplacesAReadOnlyFile()
        {
            using (TempDir dir = new TempDir())
            {
                File.WriteAllText(dir.Path + "new.pak", "new");
                File.WriteAllText(dir.Path + "game.pak", "old");
                // The read-only target is the point of this test: the copy must still overwrite
                // it.
                File.SetAttributes(dir.Path + "game.pak", FileAttributes.ReadOnly);

                PatchUtilities.SafeCopyFile(dir.Path + "new.pak", dir.Path + "game.pak");

                Assert.Equal("new", File.ReadAllText(dir.Path + "game.pak"));
                // The copy leaves its source in place, unlike SafeMoveFile in the next test.
                Assert.True(File.Exists(dir.Path + "new.pak"));
            }
        }

        [Fact]
        public void SafeMoveFileReplacesAnExistingFile()
        {
            using (TempDir dir = new TempDir())
            {
                File.WriteAllText(dir.Path + "game.pak__new", "new");
                File.WriteAllText(dir.Path + "game.pak", "old");

                // The target already exists, and File.Move without an overwrite flag throws in
                // that case, so the test requires the helper to replace it.
                PatchUtilities.SafeMoveFile(dir.Path + "game.pak__new", dir.Path + "game.pak");

                Assert.Equal("new", File.ReadAllText(dir.Path + "game.pak"));
                Assert.False(File.Exists(dir.Path + "game.pak__new"));
            }
        }

        [Fact]
        public void SafeCopyFileAndSafeMoveFileThrowWhenTheSourceIsMissing()
        {
            using (TempDir dir = new TempDir())
            {
                // ThrowsAny accepts any IOException subtype, such as FileNotFoundException, so the
                // test does not depend on which one is raised.
                Assert.ThrowsAny<IOException>(() => PatchUtilities.SafeCopyFile(dir.Path + "missing.pak", dir.Path + "game.pak"));
                Assert.ThrowsAny<IOException>(() => PatchUtilities.SafeMoveFile(dir.Path + "missing.pak", dir.Path + "game.pak"));
            }
        }

        [Fact]
        public void SafeDeleteDirRemovesAFolderOfReadOnlyFiles()
        {
            using (TempDir dir = new TempDir())
            {
                string shaders = Path.Combine(dir.Path, "Shaders", "Cache");
                Directory.CreateDirectory(shaders);
                File.WriteAllText(Path.Combine(shaders, "a.bin"), "a");
                // The read-only file sits two folder levels down, so the helper must remove a
                // read-only file inside a nested folder as well as the folders themselves.
                File.SetAttributes(Path.Combine(shaders, "a.bin"), FileAttributes.ReadOnly);

                PatchUtilities.SafeDeleteDir(Path.Combine(dir.Path, "Shaders"));

                Assert.False(Directory.Exists(Path.Combine(dir.Path, "Shaders")));
            }
        }

        [Fact]
        public void EmptyDirEmptiesAFolderAndKeepsIt()
        {
            using (TempDir dir = new TempDir())
            {
                string patchFiles = Path.Combine(dir.Path, "patchFiles");
                Directory.CreateDirectory(Path.Combine(patchFiles, "data"));
                File.WriteAllText(Path.Combine(patchFiles, "a.patch"), "a");
                File.WriteAllText(Path.Combine(patchFiles, "data", "b.patch"), "b");

                PatchUtilities.EmptyDir(patchFiles);

                // The folder itself must survive, while both the loose file and the data subfolder
                // with its file are gone.
                Assert.True(Directory.Exists(patchFiles));
                Assert.Empty(Directory.GetFileSystemEntries(patchFiles));
            }
        }

        [Fact]
        public void CreateMD5HashGivesLowercaseHex()
        {
            using (TempDir dir = new TempDir())
            {
                File.WriteAllText(dir.Path + "abc.txt", "abc");

                // WriteAllText writes no byte order mark here, so the hash covers exactly the
                // three bytes of "abc", and the expected digest is all lowercase hex.
                Assert.Equal("900150983cd24fb0d6963f7d28e17f72", PatchUtilities.CreateMD5Hash(dir.Path + "abc.txt"));
            }
        }

        [Fact]
        public void ExplodeNestsInnerExceptionsMessages()
        {
            Exception e = new Exception("outer", new Exception("middle", new Exception("inner")));
            string nl = Environment.NewLine;

            // Each level of nesting adds one more space of indent before "->", and every message
            // ends with a newline, so three exceptions give three lines.
            Assert.Equal("outer" + nl + " ->middle" + nl + "  ->inner" + nl, e.Explode());
        }
    }
}
