/*
 * Moves a queue of files between local disk and an HTTP server through libcurl, resuming partial
 * transfers. Callers queue CopyParam pairs, then DoUpload or DoDownload walks the queue in order
 * and stops at the first file whose transfer returns false. Each file goes through UploadFile or
 * DownloadFile, which retry in a loop and start every pass at the byte count already present at
 * the far end. The libcurl read, write and progress callbacks share the object's state: progress
 * updates the running position read by GetCopiedSize, polls the server with a HEAD request through
 * UrlIsExist, and aborts the transfer once Cancel has been called. m_url must hold the current
 * file's address before a transfer starts, because UrlIsExist reads it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Threading;
using SeasideResearch.LibCurlNet;
using System.Net.Sockets;
using System.Net;
using System.Text.RegularExpressions;

namespace HyperVBackup
{
    /// <summary>
    /// FileCopy only copy file, can't remove file!
    /// </summary>
    class FileCopy
    {
        /// <summary>
        /// Number of 5-second server checks made after a failed transfer before giving up, so 720 x
        /// 5 s is about one hour of waiting.
        /// </summary>
        public const int TIME_OUT = 720;
        /// <summary>
        /// Set only by Cancel and never cleared, so a cancelled instance stays cancelled for every
        /// later transfer; the queue loops, the read callback and both progress callbacks test it.
        /// </summary>
        private bool m_bIsCancel = false;



        /// <summary>
        /// Bytes counted as done: finished files plus the part of the current file already at the
        /// destination when the current pass began. The progress callbacks add the live transfer
        /// count to it.
        /// </summary>
        private long m_llCopyedFiles;               //completed copy file size
        private long m_llTotalSize;                 //total copy file size
        /// <summary>
        /// Updated only by the progress callbacks, so it keeps its last value between transfers.
        /// </summary>
        private long m_llPosition;                  //currently copying size

        List<CopyParam> m_CopyList;
        public FileCopy()
        {
            m_llTotalSize = 0;
            m_llPosition = 0;
            m_llCopyedFiles = 0;

            m_CopyList = new List<CopyParam>();
        }
        private string m_url = "";
        /// <summary>
        /// Add file pair to copy list
        /// </summary>
        /// <param name="copyParam">struct Param</param>
        public void AddToCopy(CopyParam copyParam)      //add to Copy list
        {
            m_CopyList.Add(copyParam);
            m_llTotalSize += copyParam.Size;
        }
        /// <summary>
        /// remove all add files from copylist
        /// </summary>
        public void RemoveAll()                         //clear all add Files
        {
            // Only the queue is emptied; the size total and the byte counters keep their values.
            m_CopyList.Clear();
        }

        /// <summary>
        /// Returns the bytes of all queued files done so far, as last reported by a progress
        /// callback, not just those of the current file.
        /// </summary>
        public long GetCopiedSize()
        {
            return m_llPosition;
        }
        /// <summary>
        /// Cancel copy
        /// </summary>
        public void Cancel()                            //Cancel Copy
        {
            m_bIsCancel = true;
        }

        /// <summary>
        /// Counter shared by both progress callbacks and not reset per transfer: starting at 5, the
        /// sixth call runs the server check, then every fifth call after that (calls 6, 11, 16 and
        /// so on).
        /// </summary>
        private int CheckNetCount = 5;

        /// <summary>
        /// libcurl calls this to fill the request body. It reads up to size*nmemb bytes from the
        /// FileStream passed as READDATA, which UploadFile has already seeked past the bytes the
        /// server holds. A return of 0, whether on cancel, end of file or a read error, tells
        /// libcurl the body has no more data.
        /// </summary>
        public int UploadFileReadDataCallback(byte[] buf, int size, int nmemb, object extraData)
        {
            try
            {
                FileStream upfps = (FileStream)extraData;
                if (m_bIsCancel)
                {
                    return 0;
                }
                return upfps.Read(buf, 0, size * nmemb);
            }
            catch
            {
                return 0;
            }
        }

        public int UploadProgressCallback( object extraData, double dlTotal, double dlNow, double ulTotal, double ulNow)
        {
            Console.WriteLine("Progress: {0} {1} ", ulTotal, ulNow);
            // Example: with 2,000 bytes counted from earlier files and the resume offset, and 500
            // bytes sent so far, the position is 2,500.
            m_llPosition = m_llCopyedFiles + (long)(ulNow);

            // Any nonzero return makes libcurl stop the transfer with CURLE_ABORTED_BY_CALLBACK.
            // An unreachable server therefore ends the upload, and the wait loop in UploadFile
            // takes over.
            if (CheckNetCount <= 0)
            {
                CheckNetCount = 5;
                if (!UrlIsExist())
                {
                    return 0x2a;
                }
            }
            CheckNetCount--;

            if (m_bIsCancel)
            {
                HVBLog.WriteLine(string.Format("UploadProgressCallback cancle backup"));
                return 0x2a;
            }
            return 0;
        }

        /// <summary>
        /// 判断服务器上的文件是否存在
        /// </summary>
        /// <returns></returns>
        bool UrlIsExist()
        {
            // Sends a HEAD request to m_url. An unparsable address gives false and a 200 gives
            // true. An error response gives true for any status other than 404, so a 500 still
            // counts as the server being present.
            Uri uri = null;
            try
            {
                uri = new Uri(m_url);
            }
            catch
            {
                return false;
            }

            bool isExist = false;
            HttpWebRequest req = WebRequest.Create(uri) as HttpWebRequest;
            req.Method = "HEAD";
            try
            {
                HttpWebResponse res = req.GetResponse() as HttpWebResponse;
                if (res.StatusCode == HttpStatusCode.OK)
                {
                    isExist = true;
                }
                res.Close();
            }
            catch (WebException ex)
            {
                try
                {
                    // With no response attached, as on a connection failure, reading StatusCode
                    // throws. The catch below then leaves the result false unless the exception
                    // status is Success.
                    HttpWebResponse res = ex.Response as HttpWebResponse;
                    if (res.StatusCode != HttpStatusCode.NotFound)
                        isExist = true;
                    res.Close();
                }
                catch
                {
                    if (ex.Status == WebExceptionStatus.Success)
                        isExist = true;
                }

            }
            return isExist;
        }

        /// <summary>
        /// Asks the server, with a body-less request, how many bytes of the upload it already has.
        /// Returns -1 when the request or the length query fails, 0 on a 404, and otherwise the
        /// reported content length, which UploadFile uses as the resume offset.
        /// </summary>
        public long GetServerUploadFileLength(string url)
        {

            double sourceLength = 0;
            int retcode = 0;
            // The pattern matches runs of '?', so the replace deletes every '?'. The next line
            // deletes each "uploadfilepath=/", and the result is the address queried.
            string pattern = @"[\?]*";    //php文件字符串
            Regex r = new Regex(pattern);  // 定义一个Regex对象实例
            string path = r.Replace(url, "");
            path = Regex.Replace(path, @"uploadfilepath=/", "");

            Easy easy = new Easy();
            easy.SetOpt(CURLoption.CURLOPT_URL, path);
            easy.SetOpt(CURLoption.CURLOPT_NOBODY, 1);
            if (easy.Perform() == CURLcode.CURLE_OK)
            {
                if (easy.GetInfo(CURLINFO.CURLINFO_CONTENT_LENGTH_DOWNLOAD, ref sourceLength) == CURLcode.CURLE_OK)
                {
                    easy.GetInfo(CURLINFO.CURLINFO_RESPONSE_CODE, ref retcode);
                    easy.Cleanup();
                    if (retcode == 404)
                    {
                        return 0;
                    }
                    else
                        return (long)sourceLength;
                }
            }
            easy.Cleanup();
            return -1;
        }

        /// <summary>
        /// Posts fileNamePath to address, resuming after the bytes the server reports. Each pass
        /// asks for the server length, seeks the local file there and posts the rest. On a failure
        /// other than cancel it polls UrlIsExist every 5 seconds for up to TIME_OUT tries, then
        /// starts another pass. Returns true only on a completed post.
        /// </summary>
        public bool UploadFile(string address, string fileNamePath, string saveName)
        {
            bool ret = false;
            long sourceLength = 0;
            long toUploadSize = -1;
            m_url = address;

            while (true)
            {
                // Takes back the offset added on the previous pass before adding the new one, so
                // m_llCopyedFiles counts this file's server-held bytes once. Example: if the first
                // pass finds 300 and the second finds 800, the counter goes +300, then -300 and
                // +800.
                m_llCopyedFiles -= sourceLength;
                sourceLength = GetServerUploadFileLength(address);
                if (sourceLength == -1)
                {
                    HVBLog.WriteLine(string.Format("get dest file length failed, upload failed"));

                    return ret;
                }
                m_llCopyedFiles += sourceLength;
                FileStream upfps = new FileStream(fileNamePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite); //LocalFileName
                // Reading starts at the server's length, so only the missing bytes are sent.
                upfps.Seek(sourceLength, SeekOrigin.Begin);

                Easy easy = new Easy();

                Easy.ReadFunction readData = new Easy.ReadFunction(UploadFileReadDataCallback);
                easy.SetOpt(CURLoption.CURLOPT_READFUNCTION, readData);
                easy.SetOpt(CURLoption.CURLOPT_READDATA, upfps);

                easy.SetOpt(CURLoption.CURLOPT_VERBOSE, true);

                Easy.ProgressFunction progressData = new Easy.ProgressFunction(UploadProgressCallback);
                easy.SetOpt(CURLoption.CURLOPT_PROGRESSFUNCTION, progressData);
                easy.SetOpt(CURLoption.CURLOPT_NOPROGRESS, false);

                easy.SetOpt(CURLoption.CURLOPT_URL, address);
                easy.SetOpt(CURLoption.CURLOPT_POST, true);

                //通知对方要上传文件的大小,方便对方预留文件空间
                toUploadSize = upfps.Length - sourceLength;
                // Example: with a local file of 1,000 bytes and 300 on the server, 700 are
                // declared and sent.
                easy.SetOpt(CURLoption.CURLOPT_POSTFIELDSIZE_LARGE, toUploadSize);
                easy.SetOpt(CURLoption.CURLOPT_MAXCONNECTS, 100000);

                CURLcode retcode = easy.Perform(); //performs or start.

                if (retcode == CURLcode.CURLE_OK)
                {
                    ret = true;
                    easy.Cleanup();
                    // Adds the bytes sent this pass; with the offset already added, the whole file
                    // is now counted.
                    m_llCopyedFiles += toUploadSize;
                    upfps.Close();
                    return ret;
                }
                else if (m_bIsCancel && retcode == CURLcode.CURLE_ABORTED_BY_CALLBACK)
                {
                    HVBLog.WriteLine(string.Format("UploadFile cancle backup vm"));
                    easy.Cleanup();
                    upfps.Close();
                    return ret;
                }

                Console.WriteLine("retcode: {0}", retcode);
                int timeout = FileCopy.TIME_OUT;
                // Up to 720 checks, 5 seconds apart. A reachable server breaks out, and the outer
                // loop retries from the new server length.
                while (true)
                {
                    Thread.Sleep(5000);
                    if (UrlIsExist())
                    {
                        break;
                    }
                    else if ((--timeout) == 0)
                    {
                        HVBLog.WriteLine(string.Format("wait server online timeout, upload failed"));
                        easy.Cleanup();
                        upfps.Close();
                        return ret;
                    }
                }

                easy.Cleanup();
                upfps.Close();
            }
        }

        /// <summary>
        /// Encodes the string to UTF-8 and decodes it back. A well-formed string comes back
        /// unchanged, while lone surrogate characters are replaced by U+FFFD under the default
        /// UTF8Encoding.
        /// </summary>
        public static string get_uft8(string unicodeString)
        {
            UTF8Encoding utf8 = new UTF8Encoding();
            Byte[] encodedBytes = utf8.GetBytes(unicodeString);
            string decodedString = utf8.GetString(encodedBytes);
            return decodedString;
        }

        /// <summary>
        /// Uploads each queued SrcFile, a local path, to its DstFile address in order. Returns
        /// false on an empty queue or at the first failed upload, and stops early with true when
        /// Cancel was set.
        /// </summary>
        public bool DoUpload()
        {
            int i;
            bool ret = true;
            if (m_CopyList.Count <= 0)
            {
                return false;   //no file to copy
            }

            m_llTotalSize = 0;
            for (i = 0; i < m_CopyList.Count && !m_bIsCancel; ++i)
            {
                HVBLog.WriteLine(string.Format("Uploading {0} to {1}.", m_CopyList[i].SrcFile, m_CopyList[i].DstFile));
                if (!UploadFile(m_CopyList[i].DstFile, m_CopyList[i].SrcFile, Path.GetFileName(m_CopyList[i].SrcFile)))
                {
                    ret = false;
                    break;
                }
                if (!m_bIsCancel)
                {
                    HVBLog.WriteLine(string.Format("Upload {0} to {1} Finish.", m_CopyList[i].SrcFile, m_CopyList[i].DstFile));
                }
                // One-second pause between files.
                System.Threading.Thread.Sleep(1000);
            }
            return ret;
        }

        //data read from url
        public int DownloadFileWriteDataCallback(byte[] buf, int size, int nmemb, object extraData)
        {
            // Appends every byte libcurl delivers to the FileStream given as CURLOPT_FILE.
            // Returning the full count tells libcurl the chunk was handled.
            FileStream upfps = (FileStream)extraData;
            upfps.Write(buf, 0, size * nmemb);
            return size * nmemb;
        }

        /// <summary>
        /// Works like the upload progress callback, except that cancel is tested before the
        /// periodic server check.
        /// </summary>
        public int DownloadProgressCallback(object extraData, double dlTotal, double dlNow, double ulTotal, double ulNow)
        {
            Console.WriteLine("Progress: {0} {1}", dlTotal, dlNow);
            m_llPosition = m_llCopyedFiles + (long)(dlNow);

            if (m_bIsCancel)
            {
                return 0x2a;
            }

            if (CheckNetCount <= 0)
            {
                CheckNetCount = 5;
                if (!UrlIsExist())
                {
                    return 0x2a;
                }
            }
            CheckNetCount--;
            return 0;
        }

        /// <summary>
        /// Opens the file with FileShare.ReadWrite, so this works while DownloadFile still holds
        /// the same file open for append.
        /// </summary>
        public long GetLocalFileSize(string filepath)
        {
            FileStream uploadfilefp = new FileStream(filepath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            long ret = uploadfilefp.Length;
            uploadfilefp.Close();

            return ret;
        }

        /// <summary>
        /// Resumable download. The local file is opened in append mode and its current length
        /// becomes the range start, so a partial file continues where it stopped. An exception is
        /// logged and fails the download.
        /// </summary>
        public bool DownloadFile(string address, string saveNamePath)
        {
            // Each pass reopens the file for append, takes its current length as the resume offset
            // and requests the rest. Failures other than cancel wait for the server as UploadFile
            // does, then retry.
            long sourceLength = 0;
            bool ret = false;
            m_url = address;
            while (true)
            {
                try
                {

                    Easy easy = new Easy();
                    easy.SetOpt(CURLoption.CURLOPT_URL, address);

                    // Append mode creates a missing file, so the first pass measures length 0 and
                    // asks for "0-". FileShare.ReadWrite lets GetLocalFileSize open the file again
                    // below.
                    FileStream upfps = new FileStream(saveNamePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite); //LocalFileName
                    Easy.WriteFunction datareceiver = new Easy.WriteFunction(DownloadFileWriteDataCallback);
                    easy.SetOpt(CURLoption.CURLOPT_WRITEFUNCTION, datareceiver);
                    easy.SetOpt(CURLoption.CURLOPT_FILE, upfps);

                    Easy.ProgressFunction progressData = new Easy.ProgressFunction(DownloadProgressCallback);
                    easy.SetOpt(CURLoption.CURLOPT_PROGRESSFUNCTION, progressData);
                    easy.SetOpt(CURLoption.CURLOPT_NOPROGRESS, false);

                    // Swaps the previous pass's offset for the new local length, so the part
                    // already downloaded is counted once.
                    m_llCopyedFiles -= sourceLength;
                    sourceLength = GetLocalFileSize(saveNamePath);
                    
                    // An open-ended range, for example "300-", asks the server for byte 300 to the
                    // end. Given as the resume offset too, a file already whole (416) ends the
                    // transfer with nothing written, and a server that ignores the range fails it,
                    // as an HTTP error does, instead of adding its body to the file.
                    string startpoint = sourceLength.ToString() + "-";
                    easy.SetOpt(CURLoption.CURLOPT_RANGE, startpoint);
                    easy.SetOpt(CURLoption.CURLOPT_RESUME_FROM_LARGE, sourceLength);
                    easy.SetOpt(CURLoption.CURLOPT_FAILONERROR, true);
                    m_llCopyedFiles += sourceLength;

                    CURLcode retcode = easy.Perform(); //performs or start.
                    if (retcode == CURLcode.CURLE_OK)
                    {
                        ret = true;
                        easy.Cleanup();
                        // Adds only the bytes written during this pass.
                        m_llCopyedFiles += (upfps.Length - sourceLength);
                        upfps.Close();
                        return ret;
                    }
                    else if (m_bIsCancel && retcode == CURLcode.CURLE_ABORTED_BY_CALLBACK)
                    {
                        easy.Cleanup();
                        upfps.Close();
                        return ret;
                    }

                    HVBLog.WriteLine(string.Format("DownloadFile return error code:" + retcode));
                    int timeout = FileCopy.TIME_OUT;
                    while (true)
                    {
                        Thread.Sleep(5000);
                        if (UrlIsExist())
                        {
                            break;
                        }
                        else if ((--timeout) == 0)
                        {
                            HVBLog.WriteLine(string.Format("wait server online timeout, download failed"));
                            easy.Cleanup();
                            upfps.Close();
                            return ret;
                        }
                    }

                    easy.Cleanup();
                    upfps.Close();
                }
                catch (Exception ex)
                {
                    HVBLog.WriteLine(ex.ToString());
                    return ret;
                }
            }
        }
        /// <summary>
        /// Downloads each queued SrcFile address to its DstFile path in order. A false return stops
        /// the loop and gives false. An exception reaching this loop is logged, and the loop moves
        /// to the next file without changing the result.
        /// </summary>
        public bool DoDownload()
        {
            bool ret = true;

            if (m_CopyList.Count <= 0)
            {
                return false;   //no file to copy
            }

            m_llTotalSize = 0;

            for (int i = 0; i < m_CopyList.Count && !m_bIsCancel; i++)
            {
                try
                {
                    HVBLog.WriteLine(string.Format("Downloading {0} to {1}.", m_CopyList[i].SrcFile, m_CopyList[i].DstFile));
                    if (!DownloadFile(m_CopyList[i].SrcFile, m_CopyList[i].DstFile))
                    {
                        ret = false;
                        break;
                    }
                    if (!m_bIsCancel)
                    {
                        HVBLog.WriteLine(string.Format("Download {0} to {1} Finish.", m_CopyList[i].SrcFile, m_CopyList[i].DstFile));
                    }
                }
                catch(Exception ex)
                {
                    HVBLog.WriteLine(string.Format("Failed to download '{0}' to {1}", m_CopyList[i].SrcFile, m_CopyList[i].DstFile));
                    HVBLog.WriteLine(string.Format("Error Exception " + ex.ToString()));
                }
            }
            return ret;
        }
    }
}
