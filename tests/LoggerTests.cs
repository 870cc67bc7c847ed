/*
 * Points the portal's static Logger at a unique temp path, logs two lines, and checks that the
 * folder was created and that each line ends with its message after a timestamp.
 */
using System;
using System.IO;
using NorsaRex;
using Xunit;

namespace JaltevoTests
{
    public class LoggerTests
    {
        [Fact]
        public void StartLoggingMakesTheFolderAndEachLogLeavesADatedLine()
        {
            string root = Path.Combine(Path.GetTempPath(), "LoggerTests" + Guid.NewGuid().ToString("N"));
            try
            {
                Logger.LogFilePath = Path.Combine(root, "Portal", "Portal.log");
                Logger.StartLogging();
                Assert.True(Directory.Exists(Path.Combine(root, "Portal")));

                Logger.Log("first");
                Logger.Log("second");

                string[] lines = File.ReadAllLines(Logger.LogFilePath);
                Assert.Equal(2, lines.Length);
                Assert.EndsWith(" - first", lines[0]);
                Assert.EndsWith(" - second", lines[1]);
                // Parse throws if the text before " - second" is not a date, and that fails the
                // test.
                DateTime.Parse(lines[1].Substring(0, lines[1].Length - " - second".Length));
            }
            finally
            {
                // Deleting root removes the log folder even when an assertion has failed.
                Directory.Delete(root, true);
            }
        }
    }
}
