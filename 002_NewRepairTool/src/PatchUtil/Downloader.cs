using System;
using System.Net;
using System.Net.Cache;
using System.IO;
using System.Windows;
using System.Timers;

namespace PatchUtil
{
    /// Performs the actual downloads using HttpWebRequest
    public class Downloader : IDisposable
    {
        /// <summary>
        /// The received count already includes bytes resumed from a partial file; sRemaining is
        /// "mm:ss", "hh:mm:ss" or "--:--".
        /// </summary>
        public delegate void ReportProgress(float fBytesReceived, float fBytesTotal, bool bForRepair, string sRemaining);
        public delegate void Log(string logLine);
        public delegate void ReportProgressComplete();

        // Let the user tell us to stop downloading
        private static bool m_bStopDownload = false;

        //size of data to grab during each chunk (4096 is default)
        private static int m_iBufferSize = 4096;

        // Let the user tell us to force the downloader to use no proxy
        private bool m_bForceNullProxy = false;

        // Vars that are required to to the requests
        private static long m_totalBytes = 0;
        /// <summary>
        /// These counters are static and shared by every Downloader; m_receivedBytes counts only
        /// this session's bytes, m_startingBytes the bytes already on disk.
        /// </summary>
        private static long m_receivedBytes = 0;
        private static long m_startingBytes = 0;
        private static bool m_bForRepair = false;

        /// <summary>
        /// Set when the timer starts, so time left is measured from this session, not from an
        /// earlier attempt.
        /// </summary>
        private static DateTime m_DownloadStartTime;

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so reportProgress handlers
        /// run off the UI thread and must marshal to it themselves.
        /// </summary>
        private Timer m_DownloadTimer = new Timer();

        // This is the shadow HttpWebRequest that we will use
        private static HttpWebRequest webReq = null;

        // These are all the different callback methods we have
        public ReportProgress reportProgress;
        public Log log;
        public ReportProgressComplete reportProgressComplete;

        public bool ForceNullProxy
        {
            get { return m_bForceNullProxy; }
            set { m_bForceNullProxy = value; }
        }

        /// <summary>
        /// Backed by a static field, so setting it on one instance changes the chunk size for every
        /// Downloader.
        /// </summary>
        public int BufferSize
        {
            get { return m_iBufferSize; }
            set { m_iBufferSize = value; }
        }

        protected virtual void Dispose(bool a_disposing)
        {
            if (a_disposing == true)
            {
                // stop this timer
                m_DownloadTimer.Close();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        // Some basic constructor stuff
        public Downloader()
        {
            // Progress and time left are reported once per second.
            m_DownloadTimer.Interval = 1000;
            m_DownloadTimer.Elapsed += new ElapsedEventHandler(downloadTimerElapsed);
        }

        /// <summary>
        /// With no reportProgress handler the timer is never started. A restart resets the start
        /// time for the new download.
        /// </summary>
        private void startDownloadTimer()
        {
            if (null == reportProgress)
                return;
            
            if (m_DownloadTimer.Enabled)
            {
                m_DownloadTimer.Stop();
                m_DownloadTimer.Enabled = false;
            }

            m_DownloadTimer.Enabled = true;
            m_DownloadTimer.Start();
            m_DownloadStartTime = DateTime.Now;
        }

        private void stopDownloadTimer()
        {
            if (m_DownloadTimer.Enabled)
            {
                m_DownloadTimer.Stop();
                m_DownloadTimer.Enabled = false;
            }
        }

        /// <summary>
        /// After 10 s with 25% of this session's bytes received, 10 / 0.25 - 10 = 30 s left, shown
        /// as "00:30"; 3723 s shows as "01:02:03".
        /// </summary>
        private void downloadTimerElapsed(Object a_source, ElapsedEventArgs a_elapsedArgs)
        {
            // Before the first response sets m_totalBytes, and after ResetEverything, nothing is
            // reported.
            if (m_totalBytes <= 0)
                return;
            // Only the part still to fetch counts toward the percentage, so a resumed download
            // isn't credited for bytes it already had.
            long totalToDownload = m_totalBytes - m_startingBytes;
            
            if (m_receivedBytes > 0 && totalToDownload > 0)
            {
                float fPercentDownloaded = (float)m_receivedBytes / totalToDownload;

                TimeSpan s = DateTime.Now - m_DownloadStartTime;
                double timeLeftSeconds = s.TotalSeconds / fPercentDownloaded - s.TotalSeconds;

                TimeSpan remainingEstimatedTime = new TimeSpan(0, 0, (int)timeLeftSeconds);

                string sRemainingEstimatedTime = "";
                if (remainingEstimatedTime.Hours > 0)
                    sRemainingEstimatedTime = remainingEstimatedTime.Hours.ToString("D2") + ":" + remainingEstimatedTime.Minutes.ToString("D2") + ":" + remainingEstimatedTime.Seconds.ToString("D2");
                else
                    sRemainingEstimatedTime = remainingEstimatedTime.Minutes.ToString("D2") + ":" + remainingEstimatedTime.Seconds.ToString("D2");

                updateProgress(m_receivedBytes + m_startingBytes, m_totalBytes, m_bForRepair, sRemainingEstimatedTime);
                return;
            }

            // If we don't return, that means the m_receivedBytes is 0so we just assume that we haven't beat the starting point yet
            updateProgress(m_receivedBytes + m_startingBytes, m_totalBytes, m_bForRepair, "--:--");
        }

        /// Gets the ETag from the file at a certain URL
        public string GetRemoteMD5Hash(string a_downloadUrl)
        {
            string md5Hash = "-1";
            HttpRequestCachePolicy noCachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
            // This sets the process-wide default for every HttpWebRequest, not just this one.
            HttpWebRequest.DefaultCachePolicy = noCachePolicy;     // create a new web request (this is the object that will actually perform the download

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(a_downloadUrl);
            request.CachePolicy = noCachePolicy;
            request.KeepAlive = false;
            request.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
            bool hasMd5 = false;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) // try to connect ;
            {
                // Header names are compared case-sensitively, and only the first "ETag" is used.
                for (int i = 0; i < response.Headers.Count; i++)
                {
                    if (response.Headers.Keys[i] == "ETag")
                    {
                        md5Hash = md5FromETag(response.Headers[i]);
                        hasMd5 = true;
                        break;
                    }
                }
            }
            
            // Callers get "No MD5 tag", not "-1", when the server sends no ETag.
            if(!hasMd5)
                md5Hash = "No MD5 tag";
            return md5Hash;
        }
        
        /// <summary>
        /// Takes the text after the first character up to the first ':'; a header of "\"abc:1\""
        /// gives "abc". One without a ':', such as "\"abc\"", gives the tag without its quotes.
        /// </summary>
        private static string md5FromETag(string a_eTag)
        {
            int colon = a_eTag.IndexOf(':');
            return (colon > 0) ? a_eTag.Substring(1, colon - 1) : a_eTag.Trim('"');
        }

        /// <summary>
        /// Called at the start of every download so the timer never mixes counts from two files.
        /// </summary>
        public void ResetEverything()
        {
            m_totalBytes = 0;
            m_receivedBytes = 0;
            m_startingBytes = 0;
        }

        // Download a single file and stick all the logging information in a log file
        public string DownloadSingleFile(string a_downloadTarget, string a_downloadUrl, bool bForRepair = false, bool bDeleteOriginal = false)
        {
            // Returns the ETag-derived version, or "No MD5 tag", on success or skip; "-1" when
            // space runs out or a retry is declined; "StopDownload" when StopDownload() is called
            // during it.
            ResetEverything();
            m_bStopDownload = false;

            long totalBytesReceived = 0;

            //reset the md5 number
            string md5Hash = "-1";

            m_bForRepair = bForRepair;

            logLine("Downloading....");

            // Any same-named file in the Internet cache folder is removed; this path isn't used
            // afterward.
            string diskCacheFilePath = Environment.GetFolderPath(Environment.SpecialFolder.InternetCache) + "\\" + Path.GetFileName(a_downloadTarget);
            
            // Delete the file that's in our bytes cache, if one already exists there.
            if (File.Exists(diskCacheFilePath) == true)
                PatchUtilities.SafeDeleteFile(diskCacheFilePath);

            // Create the directory if it doesn't exist already, needs to happen so that the file copy below doesn't blow up
            if( false == Directory.Exists( Path.GetDirectoryName( a_downloadTarget ) ) )
                Directory.CreateDirectory( Path.GetDirectoryName( a_downloadTarget ) );

            // create a new web request (this is the object that will actually perform the download
            HttpRequestCachePolicy noCachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
            HttpWebRequest.DefaultCachePolicy = noCachePolicy;                      // global policy NO CACHE

            // Declared outside the loop because the rename after the loop needs it.
            string orphanFilePath;
            // Every pass, including a retry after a connection error, re-reads size and ETag and
            // continues from whatever the partial file holds.
            do
            {
                webReq = (HttpWebRequest)WebRequest.Create(a_downloadUrl);
                webReq.CachePolicy = noCachePolicy;
                webReq.KeepAlive = false;                                           // in our scenario, we just want one request per object
                if (m_bForceNullProxy)
                    webReq.Proxy = null;

                long totalBytesToWrite = -1;

                bool hasMd5 = false;
                // This first request is only for Content-Length and the ETag; its body isn't read.
                using (HttpWebResponse response = (HttpWebResponse)webReq.GetResponse()) // try to connect 
                {
                    totalBytesToWrite = response.ContentLength;
                    m_totalBytes = response.ContentLength;

                    // Technically, this can be redundant (except for the case of finding an orphaned file due to a previously cancelled thing)
                    for (int j = 0; j < response.Headers.Count; j++)
                    {
                        if (response.Headers.Keys[j] == "ETag")
                        {
                            md5Hash = md5FromETag(response.Headers[j]);
                            hasMd5 = true;
                            break;
                        }
                    }
                }

                if (!hasMd5)
                    md5Hash = "No MD5 tag";
                
                // check for a file that's been whole-downloaded, but not renamed
                // This is possible if a download was cancelled right at the last second, or another edge case
                orphanFilePath = a_downloadTarget;
                // The partial file is named after the remote ETag, e.g. "game.pak.abc", so a
                // partial from another server version isn't appended to; without an ETag all
                // versions share "game.pak.temp".
                if (hasMd5)
                    orphanFilePath = orphanFilePath + "." + md5Hash;
                else
                    orphanFilePath += ".temp";

                // Check the size of a file that's already there under the original name
                if (File.Exists(a_downloadTarget) == true)
                {
                    // bDeleteOriginal forces a fresh download even when the existing file would
                    // pass the size check.
                    if (bDeleteOriginal)
                    {
                        PatchUtilities.SafeDeleteFile(a_downloadTarget);                        
                    }
                    else 
                    {
                        FileInfo localFile = new FileInfo(a_downloadTarget);

                        // Only the length is compared, not the content. This early return leaves
                        // any partial file in place.
                        if (localFile.Length == totalBytesToWrite)
                        {
                            logLine("Found a file of the exact same size, so skipping the download.");
                            updateProgressComplete();
                            return md5Hash;
                        }
                        else
                        {
                            logLine("Found a file with the same name, but sizes were different!");
                            logLine("Local: " + localFile.Length.ToString());
                            logLine("Remote: " + totalBytesToWrite.ToString());
                            // This block either returns or deletes the existing target, leaving
                            // the path free for the final File.Move, which throws if the
                            // destination exists.
                            PatchUtilities.SafeDeleteFile(a_downloadTarget);
                        }
                    }
                }

                long totalBytesWrittenToFile = 0;

                bool hasOrphanFile = File.Exists(orphanFilePath);

                FileStream writeFile = null;
                try
                {
                    // OpenOrCreate keeps an existing partial file's bytes so the download can
                    // continue after them.
                    writeFile = new FileStream(orphanFilePath, FileMode.OpenOrCreate);
                }
                catch (Exception ex)
                {
                    logLine("Caught exception: " + ex.Message);
                    throw new Exception("Caught an exception in DownloadSingleFile()", ex);
                }

                webReq = (HttpWebRequest)WebRequest.Create(a_downloadUrl);
                webReq.CachePolicy = noCachePolicy;
                webReq.KeepAlive = false;
                // 200000 ms is 200 s to get the response; stream reads are governed by
                // ReadWriteTimeout instead.
                webReq.Timeout = 200000;
                if (m_bForceNullProxy)
                    webReq.Proxy = null;
                
                if (hasOrphanFile)
                {
                    // We're resuming, so start writing where we left off
                    totalBytesWrittenToFile = writeFile.Length;
                    writeFile.Seek(totalBytesWrittenToFile, SeekOrigin.Begin);
                    // With 1000 bytes already on disk, m_startingBytes is 1000, so the first
                    // progress report starts at 1000, not 0.
                    m_startingBytes = writeFile.Length;     // Tell the downloader what our file starting size was so we can have accurate timing stuff
                }

                try
                {
                    // AddRange(n) asks for byte n to the end; an empty partial file sends a plain
                    // request.
                    if (totalBytesWrittenToFile > 0)
                    {
                        // And then finish downloading the rest of the file
                        webReq.AddRange(totalBytesWrittenToFile);
                        totalBytesReceived = totalBytesWrittenToFile;
                    }

                    // try to connect to the server.  
                    using (HttpWebResponse response = (HttpWebResponse)webReq.GetResponse())
                    {
                        // Start the download timer
                        startDownloadTimer();

                        // Any status other than 206 means the whole body is coming, so writing
                        // restarts at offset 0.
                        if ((totalBytesWrittenToFile > 0) && (System.Net.HttpStatusCode.PartialContent != response.StatusCode))
                        {
                            // The server somehow didn't accept the partial range, meaning it probably doesn't support it.
                            // so we should just start fresh
                            MessageBox.Show("Server doesn't support resuming, downloading entire file.");
                            writeFile.Seek(0, SeekOrigin.Begin);
                            totalBytesWrittenToFile = 0;
                            m_startingBytes = 0;
                            totalBytesReceived = 0;
                        }

                        // Tell the file how big it will be
                        m_totalBytes = (response.ContentLength + totalBytesWrittenToFile);

                        // Determine whether there's enough space on the main HD to support this download
                        // https://msdn.microsoft.com/en-us/library/system.io.driveinfo(v=vs.110).aspx
                        DriveInfo tempDriveInfo = new DriveInfo(Path.GetPathRoot(orphanFilePath));

                        // With a range, Content-Length is only the remainder: 1000 written and
                        // 4000 remaining makes m_totalBytes 5000, and only the 4000 is checked
                        // against free space.
                        if (tempDriveInfo.TotalFreeSpace < response.ContentLength)
                        {
                            logLine("Not enough room on " + Path.GetPathRoot(orphanFilePath) + " drive!");
                            MessageBox.Show("The drive containing your temp folder doesn't have enough space for the download.  Please restart the patcher and specify a new location for your temp folder, or free up space on your " + Path.GetPathRoot(orphanFilePath) + " drive.", "Not Enough Space!", MessageBoxButton.OK);
                            writeFile.Close();
                            stopDownloadTimer();
                            // "-1" is returned without the rename; the partial file stays for a
                            // later resume.
                            return "-1";
                        }
                        
                        // get the response stream, and prepare the array to hold the bytes
                        Stream stream = response.GetResponseStream();
                        // Read returns at most m_iBufferSize bytes and returns 0 only at the end
                        // of the body.
                        byte[] dataBuffer = new byte[m_iBufferSize];
                        int Size = 0;

                        // get the stream and read however many bytes of data we're going to get at a time
                        Size = stream.Read(dataBuffer, 0, m_iBufferSize);
                        // The first chunk is read before the loop so its condition can test both
                        // end of stream and the stop flag before each write.
                        totalBytesReceived += Size;
                        m_receivedBytes += Size;

                        // At the end of the previous code, Size == number of bytes just read.
                        while (Size != 0 && !m_bStopDownload)
                        {
                            // write as many bytes as we just grabbed
                            writeFile.Write(dataBuffer, 0, Size);

                            // read in another chunk
                            Size = stream.Read(dataBuffer, 0, m_iBufferSize);

                            // set our variable for monitoring how many bytes we have received
                            totalBytesReceived += Size;
                            // StopDownload takes effect only between chunks, after the current
                            // Read returns.
                            m_receivedBytes += Size;                           
                        }

                        // A size mismatch is only logged; the file is still renamed below.
                        if ((totalBytesReceived != m_totalBytes) && (m_bStopDownload == false))
                        {
                            logLine("Well, then... For some reason the downloaded size is smaller than it should be.  This ain't good!");
                        }

                        // Stopped before the completion report whether the body finished or
                        // StopDownload was called.
                        stopDownloadTimer();
                        updateProgressComplete();

                        if (m_bStopDownload)
                            logLine("Shutting down on demand!");
                        writeFile.Close();                        
                        stream.Close();
                    }
                }
                catch (WebException e)
                {
                    // Closed before the dialog so the partial file isn't held open while the user
                    // decides, and a retry can reopen it.
                    writeFile.Close();

                    MessageBoxResult boxResult = MessageBox.Show("There was an error while connecting:\n\n" + e.Message + "\n\nWould you like to retry?", "Connection Error", MessageBoxButton.YesNo);
                    logLine("Error downloading:  " + e.Message + "\nwebReq: " +  webReq.RequestUri.ToString());

                    if (boxResult == MessageBoxResult.No)
                    {
                        logLine(string.Format("Could not connect to patch server - {0}", e.Message));
                    }
                    else
                    {
                        logLine("Retrying...");
                        // The retry re-enters the loop, which re-queries the server and resumes
                        // from the bytes already written, which m_startingBytes then counts.
                        m_receivedBytes = 0;
                        continue;
                    }

                    logLine(string.Format("Error downloading files - {0}", e.Message));
                    stopDownloadTimer();
                    // Declining keeps the partial file, so a later call resumes from it.
                    return "-1";
                }
                catch (Exception ex)
                {
                    writeFile.Close();
                    stopDownloadTimer();
                    logLine("Caught an unexpected error: " + ex.Message);
                    throw new Exception("Caught an exception in DownloadSingleFile()", ex);
                }

                // Success or stop leaves the loop; only a retried WebException repeats it.
                break;
            } while (true == true);                       // End web response grabbing loop

            // A stopped download keeps its partial file under the ETag-based name so the next call
            // resumes it.
            if (false == m_bStopDownload)
            {
                // Tell the EXE that we just completed the download and move whatever the temporary name of the file to its proper name
                File.Move(orphanFilePath, a_downloadTarget);
                return md5Hash;
            }
            else
                return "StopDownload";
        }

        /// Just a hacky function to return how big the file we're going to download is, so we can initialize locally in the patcher if we want
        public long GetDownloadSize(string a_downloadUrl)
        {
            // ContentLength is -1 when the server sends no Content-Length. This also sets the
            // process-wide cache policy and replaces the shared static webReq.
            HttpRequestCachePolicy noCachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
            HttpWebRequest.DefaultCachePolicy = noCachePolicy;     // global policy NO CACHE
            webReq = (HttpWebRequest)WebRequest.Create(a_downloadUrl);
            webReq.CachePolicy = noCachePolicy;
            webReq.KeepAlive = false;                                           // in our scenario, we just want one request per object

            long totalBytesToWrite = -1;

            using (HttpWebResponse response = (HttpWebResponse)webReq.GetResponse()) // try to connect 
            {
                totalBytesToWrite = response.ContentLength;
            }

            return totalBytesToWrite;
        }

        private void logLine(string logLine)
        {
            if (log != null)
                log(logLine);
        }

        private void updateProgress(float fBytesReceived, float fBytesTotal, bool bForRepair, string sRemaining)
        {
            if (reportProgress != null)
                reportProgress(fBytesReceived, fBytesTotal, bForRepair, sRemaining);
        }

        private void updateProgressComplete()
        {
            if (reportProgressComplete != null)
                reportProgressComplete();
        }

        /// <summary>
        /// Static, so it affects every instance; the flag is read between chunks of the read loop
        /// and before the final rename, and the next DownloadSingleFile clears it.
        /// </summary>
        public static void StopDownload()
        {
            m_bStopDownload = true;
        }
    }
}
