/*
 * Downloads a single file over HTTP to a local path and reports progress through optional
 * callbacks, resuming a partial copy when the server answers a range request with partial content.
 * DownloadSingleFile first reads the response headers to learn the length and the ETag-derived
 * hash. It skips the download when a local file of the same size exists; otherwise it streams into
 * a side file named after the hash and moves that file onto the target only when not stopped. The
 * progress counters and the stop flag are static, so every instance shares them, and a one-second
 * timer reads them to report the fraction done and the remaining time. A connection failure asks
 * the user through a message box whether to retry.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Timers;
using System.Windows;

namespace PatchUtil
{
    public class Downloader : IDisposable
    {
        /// <summary>
        /// Static, so StopDownload halts the copy loop of whichever instance is downloading.
        /// DownloadSingleFile clears it on entry.
        /// </summary>
        private static bool m_bStopDownload = false;
        /// <summary>
        /// Bytes read per call. It is static, so setting BufferSize on one instance changes it for
        /// all of them.
        /// </summary>
        private static int m_iBufferSize = 4096;
        /// <summary>
        /// Expected final size of the target, including any resumed prefix once the body response
        /// arrives. While it is 0 or less, the timer reports nothing.
        /// </summary>
        private static long m_totalBytes = 0;
        /// <summary>
        /// Bytes read in the current pass only, excluding the resumed prefix.
        /// </summary>
        private static long m_receivedBytes = 0;
        /// <summary>
        /// Length of the partial side file already on disk when resuming, or 0.
        /// </summary>
        private static long m_startingBytes = 0;
        private static bool m_bForRepair = false;
        private static DateTime m_DownloadStartTime;
        /// <summary>
        /// Last request built by DownloadSingleFile or GetDownloadSize. Its URI is logged on a
        /// connection error.
        /// </summary>
        private static HttpWebRequest webReq = null;

        private bool m_bForceNullProxy = false;

        /// <summary>
        /// No synchronizing object is set, so Elapsed runs on a thread-pool thread and
        /// reportProgress may be called off the UI thread.
        /// </summary>
        System.Timers.Timer m_DownloadTimer = new System.Timers.Timer();

        /// <summary>
        /// Receives the bytes so far including any resumed prefix, the expected total, and the
        /// repair flag given to DownloadSingleFile. It also receives the remaining time as mm:ss or
        /// hh:mm:ss, or '--:--' before any bytes of the pass arrive.
        /// </summary>
        public delegate void ReportProgress(float fBytesReceived, float fBytesTotal, bool bForRepair, string sRemaining);
        public ReportProgress reportProgress;

        public delegate void Log(string logLine);
        public Log log;

        public delegate void ReportProgressComplete();
        public ReportProgressComplete reportProgressComplete;

        public Downloader()
        {
            // Reports once per second while a download runs.
            m_DownloadTimer.Interval = 1000;
            m_DownloadTimer.Elapsed += new ElapsedEventHandler(downloadTimerElapsed);
        }

        public bool ForceNullProxy
        {
            get { return m_bForceNullProxy; }
            set { m_bForceNullProxy = value; }
        }

        public int BufferSize
        {
            get { return m_iBufferSize; }
            set { m_iBufferSize = value; }
        }

        // Implement IDisposable.
        // Do not make this method virtual.
        // A derived class should not be able to override this method.
        public void Dispose()
        {
            Dispose(true);
            // This object will be cleaned up by the Dispose method.
            // Therefore, you should call GC.SupressFinalize to
            // take this object off the finalization queue
            // and prevent finalization code for this object
            // from executing a second time.
            GC.SuppressFinalize(this);

        }

        // Dispose(bool a_disposing) executes in two distinct scenarios.
        // If a_disposing equals true, the method has been called directly
        // or indirectly by a user's code. Managed and unmanaged resources
        // can be disposed.
        // If a_disposing equals false, the method has been called by the
        // runtime from inside the finalizer and you should not reference
        // other objects. Only unmanaged resources can be disposed.
        protected virtual void Dispose(bool a_disposing)
        {
            if (a_disposing)
            {
                m_DownloadTimer.Close();
            }
        }

        /// <summary>
        /// Does nothing without a progress callback, so timing and progress reports are skipped
        /// entirely. Otherwise it restarts the timer and resets the start time used by the
        /// remaining-time estimate.
        /// </summary>
        private void startDownloadTimer()
        {
            if (reportProgress == null)
            {
                return;
            }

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
        /// Estimates remaining time from the rate of the current pass. With total 1000, starting
        /// 200 and received 400, the fraction is 400/800 = 0.5. After 10 seconds the estimate is 20
        /// seconds with 10 left, shown as 00:10 beside 600 of 1000 bytes. Hours appear only when at
        /// least one hour remains.
        /// </summary>
        private void downloadTimerElapsed(object a_source, ElapsedEventArgs a_elapsedArgs)
        {
            if (m_totalBytes <= 0)
            {
                return;
            }

            long fileSize = m_totalBytes - m_startingBytes;
            if (m_receivedBytes > 0 && fileSize > 0)
            {
                float percentComplete = (float)m_receivedBytes / fileSize;

                TimeSpan span = DateTime.Now - m_DownloadStartTime;
                double totalElapsedSeconds = span.TotalSeconds;
                double totalEstimatedSeconds = (totalElapsedSeconds / percentComplete);
                double totalRemainingSeconds = totalEstimatedSeconds - totalElapsedSeconds;
                TimeSpan remainTime = new TimeSpan(0, 0, (int)totalRemainingSeconds);

                string remainTimeString = "";
                if (remainTime.Hours > 0)
                {
                    remainTimeString = remainTime.Hours.ToString("D2") + ":" + remainTime.Minutes.ToString("D2") + ":" + remainTime.Seconds.ToString("D2");
                }
                else
                {
                    remainTimeString = remainTime.Minutes.ToString("D2") + ":" + remainTime.Seconds.ToString("D2");
                }
                updateProgress(m_receivedBytes + m_startingBytes, m_totalBytes, m_bForRepair, remainTimeString);
            }
            else
            {
                updateProgress(m_receivedBytes + m_startingBytes, m_totalBytes, m_bForRepair, "--:--");
            }
        }

        /// <summary>
        /// Issues a GET but reads only the headers. It returns the value taken from the first
        /// header named exactly ETag, or 'No MD5 tag' when there is none. It also sets the
        /// process-wide default cache policy to no caching, and any WebException from GetResponse
        /// propagates to the caller.
        /// </summary>
        public string GetRemoteMD5Hash(string a_downloadUrl)
        {
            string sMD5Hash = "-1";

            HttpRequestCachePolicy noCachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
            HttpWebRequest.DefaultCachePolicy = noCachePolicy;

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(a_downloadUrl);
            request.CachePolicy = noCachePolicy;
            request.KeepAlive = false;
            request.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);

            bool bHasMD5Tag = false;

            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                for (int i = 0; i < response.Headers.Count; i++)
                {
                    if (response.Headers.Keys[i] == "ETag")
                    {
                        sMD5Hash = md5FromETag(response.Headers[i]);
                        bHasMD5Tag = true;
                        break;
                    }
                }
            }

            if (!bHasMD5Tag)
            {
                sMD5Hash = "No MD5 tag";
            }

            return sMD5Hash;
        }

        // Get MD5 from ETag; one without a ':' is the tag without its quotes
        private static string md5FromETag(string a_eTag)
        {
            // With a colon past index 0, the result is the text between the first char and the
            // colon, so '"abc:12"' gives 'abc'. The first char is dropped whatever it is.
            int colon = a_eTag.IndexOf(':');
            return (colon > 0) ? a_eTag.Substring(1, colon - 1) : a_eTag.Trim('"');
        }

        /// <summary>
        /// Clears only the byte counters. DownloadSingleFile clears the stop flag separately.
        /// </summary>
        public void ResetEverything()
        {
            m_totalBytes = 0;
            m_receivedBytes = 0;
            m_startingBytes = 0;
        }

        /// <summary>
        /// On success, or when a target of the remote size already exists, this returns the hash,
        /// or 'No MD5 tag' when the server sent no ETag. It returns '-1' when the drive is too full
        /// or the user declines a retry. After StopDownload it returns 'StopDownload' and leaves
        /// the side file in place for a later resume. Other failures are rethrown wrapped, and the
        /// target's folder is created if missing.
        /// </summary>
        public string DownloadSingleFile(string a_downloadTarget, string a_downloadUrl, bool bForRepair = false, bool bDeleteOriginal = false)
        {
            ResetEverything();
            m_bStopDownload = false;
            long bytes_received = 0;
            string md5Hash = "-1";
            m_bForRepair = bForRepair;

            logLine("Downloading....");

            // If a temporary download target already exists, delete it.
            string tempCacheFile = Environment.GetFolderPath(Environment.SpecialFolder.InternetCache) + "\\" + Path.GetFileName(a_downloadTarget);
            // Removes a file with the target's name from the Internet cache folder before
            // downloading.
            if (File.Exists(tempCacheFile))
            {
                PatchUtilities.SafeDeleteFile(tempCacheFile);
            }

            // Create a destination folder
            if (!Directory.Exists(Path.GetDirectoryName(a_downloadTarget)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(a_downloadTarget));
            }

            HttpRequestCachePolicy noCachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
            HttpWebRequest.DefaultCachePolicy = noCachePolicy;

            string downloadFileName;

            // Each pass repeats the header request and the resume logic. A retry after a
            // connection error therefore continues from whatever the side file holds by then.
            while (true)
            {
                webReq = (HttpWebRequest)WebRequest.Create(a_downloadUrl);
                webReq.CachePolicy = noCachePolicy;
                webReq.KeepAlive = false;
                if (m_bForceNullProxy)
                {
                    webReq.Proxy = null;
                }

                long realDownloadLength = -1;
                bool bHasMD5Tag = false;

                // First check header to get file size and MD5 checksum
                using (HttpWebResponse response = (HttpWebResponse)webReq.GetResponse())
                {
                    // ContentLength is -1 when the server sends no length, so no local file can
                    // match it in the size check below.
                    realDownloadLength = response.ContentLength;
                    m_totalBytes = response.ContentLength;

                    for (int i = 0; i < response.Headers.Count; i++)
                    {
                        if (response.Headers.Keys[i] == "ETag")
                        {
                            md5Hash = md5FromETag(response.Headers[i]);
                            bHasMD5Tag = true;
                            break;
                        }
                    }
                }

                if (!bHasMD5Tag)
                {
                    md5Hash = "No MD5 tag";
                }

                // Naming the side file after the hash means a partial file is resumed only while
                // the server reports the same ETag. Without an ETag, every download to this target
                // uses the '.temp' name.
                downloadFileName = a_downloadTarget;
                if (bHasMD5Tag)
                {
                    downloadFileName += "." + md5Hash;
                }
                else
                {
                    downloadFileName += ".temp";
                }

                // Check if the file is already downloaded
                if (File.Exists(a_downloadTarget))
                {
                    if (bDeleteOriginal)
                    {
                        PatchUtilities.SafeDeleteFile(a_downloadTarget);
                    }
                    else
                    {
                        FileInfo localFile = new FileInfo(a_downloadTarget);
                        // An equal size alone counts as already downloaded; the content is not
                        // compared.
                        if (localFile.Length == realDownloadLength)
                        {
                            logLine("Found a file of the exact same size, so skipping the download.");
                            updateProgressComplete();
                            return md5Hash;
                        }
                        logLine("Found a file with the same name, but sizes were different!");
                        logLine("Local: " + localFile.Length.ToString());
                        logLine("Remote: " + realDownloadLength.ToString());
                        PatchUtilities.SafeDeleteFile(a_downloadTarget);
                    }
                }

                //  A file with the same name, but not the MD5 has been found. Resume here.
                long existingLength = 0;
                // Checked before opening, because OpenOrCreate makes the file exist either way.
                bool fileExists = File.Exists(downloadFileName);
                FileStream localFileStream = null;
                try
                {
                    // Open the local file
                    localFileStream = new FileStream(downloadFileName, FileMode.OpenOrCreate);
                }
                catch (Exception ex)
                {
                    logLine("Caught exception: " + ex.Message);
                    throw new Exception("Caught an exception in DownloadSingleFile()", ex);
                }

                // Recreate the web request
                webReq = (HttpWebRequest)WebRequest.Create(a_downloadUrl);
                webReq.CachePolicy = noCachePolicy;
                webReq.KeepAlive = false;
                // Allows 200000 ms for the body request.
                webReq.Timeout = 200000;
                if (m_bForceNullProxy)
                {
                    webReq.Proxy = null;
                }

                // File already exists, so resume
                if (fileExists)
                {
                    existingLength = localFileStream.Length;
                    localFileStream.Seek(existingLength, SeekOrigin.Begin);
                    m_startingBytes = localFileStream.Length;
                }

                try
                {
                    // In the header of the web request, set the continue point that was discovered above
                    // from a previously incomplete download
                    if (existingLength > 0)
                    {
                        // Requests bytes from existingLength to the end. A server that honours the
                        // range answers 206 with only the remaining bytes.
                        webReq.AddRange(existingLength);
                        bytes_received = existingLength;
                    }

                    using (HttpWebResponse response = (HttpWebResponse)webReq.GetResponse())
                    {
                        startDownloadTimer();

                        // If the HTTP server doesn't support resuming download, then we'll just delete any
                        // existing files and redownload from the start
                        if (existingLength > 0 && response.StatusCode != System.Net.HttpStatusCode.PartialContent)
                        {
                            MessageBox.Show("Server doesn't support resuming, downloading entire file.");
                            localFileStream.Seek(0, SeekOrigin.Begin);
                            existingLength = 0;

                            m_startingBytes = 0;
                            bytes_received = 0;
                        }

                        // For a 206 reply, ContentLength covers only the remainder, so adding the
                        // prefix gives the full file size.
                        m_totalBytes = response.ContentLength + existingLength;
                        DriveInfo drive = new DriveInfo(Path.GetPathRoot(downloadFileName));
                        // Compares free space with the bytes still to come, not with the full file
                        // size.
                        if (drive.TotalFreeSpace < response.ContentLength)
                        {
                            logLine("Not enough room on " + Path.GetPathRoot(downloadFileName) + " drive!");
                            MessageBox.Show("The drive containing your temp folder doesn't have enough space for the download.  Please restart the patcher and specify a new location for your temp folder, or free up space on your " + Path.GetPathRoot(downloadFileName) + " drive.", "Not Enough Space!", MessageBoxButton.OK);
                            localFileStream.Close();
                            stopDownloadTimer();
                            return "-1";
                        }

                        // Obtain a response stream
                        Stream responseStream = response.GetResponseStream();

                        // Read the bytes
                        byte[] downBuffer = new byte[m_iBufferSize];
                        int bytesSize = 0;
                        bytesSize = responseStream.Read(downBuffer, 0, m_iBufferSize);

                        bytes_received += bytesSize;
                        m_receivedBytes += bytesSize;

                        long progressChunks = response.ContentLength / m_iBufferSize;

                        // Download the whole response and write it to a file
                        while (bytesSize != 0 && !m_bStopDownload)
                        {
                            // Write the downloaded data
                            localFileStream.Write(downBuffer, 0, bytesSize);

                            // Read the next chunk
                            bytesSize = responseStream.Read(downBuffer, 0, m_iBufferSize);

                            bytes_received += bytesSize;
                            m_receivedBytes += bytesSize;
                        }

                        // Both counts include the resumed prefix, so they are compared like for
                        // like.
                        if (bytes_received != m_totalBytes && !m_bStopDownload)
                        {
                            logLine("Well, then... For some reason the downloaded size is smaller than it should be.  This ain't good!");
                        }

                        stopDownloadTimer();
                        updateProgressComplete();

                        if (m_bStopDownload)
                        {
                            logLine("Shutting down on demand!");
                        }

                        localFileStream.Close();

                        responseStream.Close();
                    }
                }
                catch (WebException we)
                {
                    localFileStream.Close();
                    MessageBoxResult choice = MessageBox.Show("There was an error while connecting:\n\n" + we.Message + "\n\nWould you like to retry?", "Connection Error", MessageBoxButton.YesNo);

                    logLine("Error downloading:  " + we.Message + "\nwebReq: " + webReq.RequestUri.ToString());

                    if (choice == MessageBoxResult.No)
                    {
                        logLine(string.Format("Could not connect to patch server - {0}", we.Message));
                        // Fall through to eat error
                    }
                    else
                    {
                        logLine("Retrying...");
                        // The resumed bytes are counted in m_startingBytes on the next pass
                        m_receivedBytes = 0;
                        continue;
                    }

                    logLine(string.Format("Error downloading files - {0}", we.Message));
                    stopDownloadTimer();
                    return "-1";
                }
                catch (Exception e)
                {
                    localFileStream.Close();
                    stopDownloadTimer();
                    logLine("Caught an unexpected error: " + e.Message);
                    throw new Exception("Caught an exception in DownloadSingleFile()", e);
                }

                break;
            }

            // Rename the downloaded file
            if (!m_bStopDownload)
            {
                // File.Move throws if the target exists. Earlier steps either deleted an existing
                // target or returned because it matched the remote size.
                File.Move(downloadFileName, a_downloadTarget);
                return md5Hash;
            }

            return "StopDownload";
        }

        /// <summary>
        /// Returns the Content-Length read from the headers of a GET, or -1 when the server sends
        /// none. It overwrites the shared static request and the process-wide default cache policy.
        /// </summary>
        public long GetDownloadSize(string a_downloadUrl)
        {
            HttpRequestCachePolicy noCachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
            HttpWebRequest.DefaultCachePolicy = noCachePolicy;

            webReq = (HttpWebRequest)WebRequest.Create(a_downloadUrl);
            webReq.CachePolicy = noCachePolicy;
            webReq.KeepAlive = false;

            long realDownloadLength = -1;

            // First check header to get file size
            using (HttpWebResponse response = (HttpWebResponse)webReq.GetResponse())
            {
                realDownloadLength = response.ContentLength;
            }

            return realDownloadLength;
        }

        private void logLine(string logLine)
        {
            if (log != null)
            {
                log(logLine);
            }
        }

        private void updateProgress(float fBytesReceived, float fBytesTotal, bool bForRepair, string sRemaining)
        {
            if (reportProgress != null)
            {
                reportProgress(fBytesReceived, fBytesTotal, bForRepair, sRemaining);
            }
        }

        private void updateProgressComplete()
        {
            if (reportProgressComplete != null)
            {
                reportProgressComplete();
            }
        }

        /// <summary>
        /// Static, so it stops the current download of any instance. The copy loop checks the flag
        /// after each chunk.
        /// </summary>
        public static void StopDownload()
        {
            m_bStopDownload = true;
        }
    }
}
