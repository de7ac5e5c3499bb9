/*
 * Updates files under a startup directory from a remote server by comparing the server's
 * autoupdate.xml manifest with the local one. Init downloads and parses the server manifest and
 * parses the local copy, CheckForUpdate queues the entries that are missing locally or carry a
 * higher version, and Update starts the downloads. Files are fetched one at a time, each into a
 * "New" sibling, and the completion handler chains the next download. After the last file it swaps
 * the New files into place, renames replaced files with an "Old" suffix, lists those in
 * FilesToDelete and raises DownloadUpdateCompleted.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace AutoUpdate
{
    /// <summary>
    /// progress is a whole percentage over the entire queued batch, capped at 100; the byte counts
    /// are batch totals, not per-file figures.
    /// </summary>
    public delegate void DownloadProgressChangedEventHandler(int progress, long bytesReceived, long bytesToDowload);
    public delegate void DownloadUpdateCompletedEventHandler();

    public class AutoUpdate
    {
        /// <summary>
        /// Raised once after the batch is swapped in, and also after a failed or cancelled
        /// download; it is invoked without a null check, so a handler must be attached before
        /// Update.
        /// </summary>
        public event DownloadUpdateCompletedEventHandler DownloadUpdateCompleted;
        public event DownloadProgressChangedEventHandler DownloadProgress;

        /// <summary>
        /// Read on every access, so setting AUTOUPDATE_URL overrides the default base address; file
        /// paths are appended to it directly, so it needs a trailing slash.
        /// </summary>
        private static string UpdateUrl => Environment.GetEnvironmentVariable("AUTOUPDATE_URL") ?? "https://download.example/";

        private readonly WebClient _webClient;
        /// <summary>
        /// Created by CheckForUpdate, so Init and then CheckForUpdate must run before Update, or
        /// _queu is still null.
        /// </summary>
        private Queue<UpdateFileType> _queu;

        private string _curFileName;
        private readonly string _startupPath;

        /// <summary>
        /// Sum of the manifest Size values of the queued files; it is the divisor for progress.
        /// </summary>
        private long _bytesToDowload;
        private long _bytesReceived;
        /// <summary>
        /// Last cumulative count WebClient reported for the current file; it is reset per file so
        /// per-file counts become batch deltas.
        /// </summary>
        private long _oldBytesReceived;
        private List<UpdateFileType> _newFiles;
        private List<UpdateFileType> _oldFiles;
        private Version _newTournamentVersion;
        private Version _oldTournamentVersion;
        /// <summary>
        /// Target paths without the "New" suffix, swapped in order once every download has
        /// finished.
        /// </summary>
        private List<string> _downloadedFiles;

        public AutoUpdate(string startupPath)
        {
            _startupPath = startupPath;

            _webClient = new WebClient();
            _webClient.DownloadProgressChanged += WebClientDownloadProgressChanged;
            _webClient.DownloadFileCompleted += WebClientDownloadFileCompleted;
        }

        public long BytesToDowload => _bytesToDowload;

        public bool Init()
        {
            var ret = false;
            try
            {
                _downloadedFiles = new List<string>();

                _newFiles = new List<UpdateFileType>();
                _oldFiles = new List<UpdateFileType>();
                _oldTournamentVersion = new Version();
                _newTournamentVersion = new Version();

                var newXmlFilePath = Path.Combine(_startupPath, "autoupdate.xml");
                // The manifest's own path goes first, so the final swap makes the server manifest
                // the local baseline for the next check.
                _downloadedFiles.Add(newXmlFilePath);
                newXmlFilePath += "New";
                // Synchronous; a failure here or in either ReadXml call is caught below and makes
                // Init return false.
                _webClient.DownloadFile(UpdateUrl + "autoupdate.xml", newXmlFilePath);
                _newTournamentVersion = ReadXml(newXmlFilePath, _newFiles);

                var oldXmlFilePath = Path.Combine(_startupPath, "autoupdate.xml");
                // Without a local manifest the old version stays 0.0, so every server file counts
                // as new.
                if (File.Exists(oldXmlFilePath))
                {
                    _oldTournamentVersion = ReadXml(oldXmlFilePath, _oldFiles);
                }
                
                ret = true;
            }
            catch
            { }

            return ret;
        }

        
        private void DownloadFile(string uri, string fileName, string dir)
        {
            if (dir != "")
            {
                var localDir = Path.Combine(_startupPath, dir);
                if (!Directory.Exists(localDir))
                {
                    Directory.CreateDirectory(localDir);
                }
                _curFileName = Path.Combine(localDir, fileName);
            }
            else
            {
                _curFileName = Path.Combine(_startupPath, fileName);
            }
            Uri downloadUri;
            if (string.IsNullOrEmpty(uri))
            {
                // With dir "plugins" and fileName "a.dll" the address is UpdateUrl +
                // "plugins\a.dll"; with no dir it is UpdateUrl + "\a.dll".
                downloadUri = new Uri(UpdateUrl + dir + "\\" + fileName);
            }
            else
            {
                downloadUri = new Uri(uri);
            }
            // Removes a leftover New file from an earlier run before writing a fresh one.
            if (File.Exists(_curFileName + "New"))
            {
                File.Delete(_curFileName + "New");
            }
            // Asynchronous; WebClient runs one operation at a time, so the next file is started
            // from WebClientDownloadFileCompleted rather than here.
            _webClient.DownloadFileAsync(downloadUri, _curFileName + "New");
        }

        private Version ReadXml(string xmlFilePath, List<UpdateFileType> files)
        {
            var curElementName = "";
            var fileName = "";
            var fileVersion = "";
            var fileLocation = "";
            var url = "";
            long size = 0;
            var version = new Version();
            try
            {
                var reader = new XmlTextReader(xmlFilePath);
                reader.XmlResolver = null;

                // Remembers the last element name and assigns each text node to the field that
                // name selects; the TournamentVersion element is handled on its own.
                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            if (reader.Name == "TournamentVersion")
                            {
                                version = new Version(reader.NamespaceURI);
                            }
                            else
                            {
                                curElementName = reader.Name;
                            }
                            break;
                        case XmlNodeType.Text:
                            switch (curElementName)
                            {
                                case "FileName":
                                    fileName = reader.Value;
                                    break;
                                case "FileVersion":
                                    fileVersion = reader.Value;
                                    break;
                                case "FileLocation":
                                    fileLocation = reader.Value;
                                    break;
                                case "URL":
                                    url = reader.Value;
                                    break;
                                case "Size":
                                    size = Convert.ToInt64(reader.Value);
                                    break;
                            }
                            break;
                        case XmlNodeType.EndElement:
                            // The end of each Files element emits one entry built from the fields
                            // collected since the previous one.
                            if (reader.Name == "Files")
                            {
                                files.Add(new UpdateFileType(fileName, fileVersion, fileLocation, url, size));
                                fileName = "";
                                fileVersion = "";
                                fileLocation = "";
                                url = "";
                            }
                            break;
                    }
                }
                reader.Close();
            }
            catch
            {
                // Every read or parse error, including a non-numeric Size, becomes this one
                // exception, which Init catches.
                throw new Exception("Не вдалось звязатись з сервером.");
            }
            return version;
        }

        private void WebClientDownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            _oldBytesReceived = 0;
            _downloadedFiles.Add(_curFileName);
            // On error or cancellation both lists are emptied, so the branch below swaps nothing
            // but still writes FilesToDelete and reports completion.
            if (e.Error != null || e.Cancelled)
            {
                _queu.Clear();
                _downloadedFiles.Clear();
            }
            
            if (_queu.Count > 0)
            {
                var fileInfo = _queu.Dequeue();
                DownloadFile(fileInfo.Url, fileInfo.FileName, fileInfo.FileLocation);
            }
            else
            {
                TextWriter tw = new StreamWriter(Path.Combine(_startupPath, "FilesToDelete"));

                foreach (string fileName in _downloadedFiles)
                {
                    var newFileInfo = new FileInfo(fileName + "New");
                    if (newFileInfo.Exists)
                    {
                        var fileInfo = new FileInfo(fileName);
                        if (fileInfo.Exists)
                        {
                            // Replaced files are kept under an "Old" suffix and their full paths
                            // recorded, overwriting any previous Old copy.
                            tw.WriteLine(fileInfo.FullName + "Old");
                            fileInfo.MoveTo(fileName + "Old", true);
                        }
                        newFileInfo.MoveTo(fileName);
                    }
                }
                tw.Close();

                DownloadUpdateCompleted();
            }
        }

        private void WebClientDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // WebClient reports cumulative bytes per file; with reports of 200 then 500 for one
            // file, this adds 200 and then 300.
            _bytesReceived += e.BytesReceived - _oldBytesReceived;
            _oldBytesReceived = e.BytesReceived;
            // Example: 350 of 1000 bytes gives 35; the cap covers files larger than their manifest
            // Size.
            var progress = (int) (_bytesReceived*100/_bytesToDowload);
            if (progress > 100)
            {
                progress = 100;
            }
            DownloadProgress(progress, _bytesReceived, _bytesToDowload);
        }

        public bool CheckForUpdate()
        {
            _bytesToDowload = 0;
            _queu = new Queue<UpdateFileType>();

            // Files are queued only when the manifest's TournamentVersion is higher than the local
            // one.
            if (_newTournamentVersion.CompareTo(_oldTournamentVersion) > 0)
            {
                foreach (UpdateFileType newFileInfo in _newFiles)
                {
                    var needsUpdate = true;
                    foreach (UpdateFileType oldFileInfo in _oldFiles)
                    {
                        // Matched by name: new 1.2 against old 1.1 queues the file, 1.1 against
                        // 1.1 skips it, and a name absent from the old list is queued.
                        if (newFileInfo.FileName == oldFileInfo.FileName)
                        {
                            if (newFileInfo.FileVersion.CompareTo(oldFileInfo.FileVersion) > 0)
                            {
                                //update
                                break;
                            }

                            //not update
                            needsUpdate = false;
                        }
                    }

                    if (!needsUpdate)
                        continue;

                    _queu.Enqueue(newFileInfo);
                    _bytesToDowload += newFileInfo.Bytes;
                }
            }
            return _queu.Count > 0;
        }

        public void Update()
        {
            _bytesReceived = 0;
            _oldBytesReceived = 0;

            if (_queu.Count == 0)
                return;

            var fileInfo = _queu.Dequeue();
            DownloadFile(fileInfo.Url, fileInfo.FileName, fileInfo.FileLocation);
        }

        /// <summary>
        /// Returns the SHA-1 of the file as uppercase hex, two characters per byte, or a fixed
        /// message string when the file is absent.
        /// </summary>
        private string ComputeHashSHA1(string fileName)
        {
            var sha1 = SHA1.Create();
            if (File.Exists(fileName))
            {
                using (var fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                {
                    var hash = sha1.ComputeHash(fileStream);
                    fileStream.Close();
                    var strBuilder = new StringBuilder();
                    foreach (byte hashByte in hash)
                    {
                        strBuilder.Append(hashByte.ToString("X2"));
                    }
                    return strBuilder.ToString();
                }
            }
            else
            {
                return "Не найден файл";
            }
        }
    }
}
