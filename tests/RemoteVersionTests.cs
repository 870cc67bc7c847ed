/*
 * These tests read version.xml from a TempDir, and they serve inventory and file bodies from a
 * TestHttpServer on the loopback address, so no outside server is contacted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PatchUtil;
using Xunit;

namespace JaltevoTests
{
    /// <summary>
    /// The local and remote versions that decide a release's state, and the server checks the
    /// patch bot and the repair tool rest on.
    /// </summary>
    public class RemoteVersionTests
    {
        [Fact]
        public void GetLocalVersionFromXmlReadsPatchNumAndWrapsAMissingFile()
        {
            using (TempDir game = new TempDir())
            {
                // patchNum is the attribute read; validation_required is present in the file but
                // is not checked.
                File.WriteAllText(game.Path + "version.xml", "<versioninfo><game patchNum=\"42\" validation_required=\"False\"/></versioninfo>");
                Assert.Equal(42, PatchUtilities.GetLocalVersionFromXml(game.Path));

                File.Delete(game.Path + "version.xml");
                Exception e = Assert.ThrowsAny<Exception>(() => PatchUtilities.GetLocalVersionFromXml(game.Path));
                // A missing file surfaces as an outer exception whose InnerException is the IO
                // error, so callers see a wrapped failure.
                Assert.IsAssignableFrom<IOException>(e.InnerException);
            }
        }

        [Fact]
        public void RemoteVersionAndUrlChecksReadTheServedInventory()
        {
            Dictionary<string, string> bodies = new Dictionary<string, string>();
            bodies["frontend/FrontendPatchInventory.txt"] = "FrontendPatch_100\nFrontendPatch_101\n";
            using (TestHttpServer server = new TestHttpServer(bodies))
            {
                // The expected 101 is the number after the underscore in the entry
                // FrontendPatch_101.
                Assert.Equal(101, PatchUtilities.GetLatestRemoteVersion(server.BaseUrl));
                Assert.True(PatchUtilities.DoesUrlExist(server.BaseUrl + "frontend/FrontendPatchInventory.txt"));
                // An unserved path gets a 404 from the test server, and the method must report
                // false rather than throw.
                Assert.False(PatchUtilities.DoesUrlExist(server.BaseUrl + "frontend/missing.txt"));
            }
        }

        [Fact]
        public void GetPatchInvEntryVersionReadsTheNumberAfterTheUnderscore()
        {
            Assert.Equal(57, PatchUtilities.GetPatchInvEntryVersion("FrontendPatch_57"));
            // A name with no underscore and number yields -1 rather than an exception.
            Assert.Equal(-1, PatchUtilities.GetPatchInvEntryVersion("ab"));
        }

        [Fact]
        public void GetRemoteMD5HashTakesTheETagUpToItsColon()
        {
            Dictionary<string, string> bodies = new Dictionary<string, string>();
            bodies["live/tagged.pak"] = "tagged";
            bodies["live/plain.pak"] = "plain";
            bodies["live/quoted.pak"] = "quoted";
            using (TestHttpServer server = new TestHttpServer(bodies))
            {
                // The ETags are quoted, as a server sends them. The hash is the text inside the
                // quotes up to any colon, so "abc:12" gives abc and "def" gives def.
                server.ETags["live/tagged.pak"] = "\"abc:12\"";
                server.ETags["live/quoted.pak"] = "\"def\"";
                Downloader downloader = new Downloader();

                Assert.Equal("abc", downloader.GetRemoteMD5Hash(server.BaseUrl + "live/tagged.pak"));
                Assert.Equal("def", downloader.GetRemoteMD5Hash(server.BaseUrl + "live/quoted.pak"));
                // With no ETag header, the method returns the text No MD5 tag instead of throwing.
                Assert.Equal("No MD5 tag", downloader.GetRemoteMD5Hash(server.BaseUrl + "live/plain.pak"));
            }
        }
    }
}
