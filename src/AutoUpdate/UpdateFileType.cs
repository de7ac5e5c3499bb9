/*
 * Holds one manifest entry: the name, the subdirectory, an optional direct URL, the byte size and
 * a parsed version.
 */
using System;

namespace AutoUpdate
{
    public class UpdateFileType
    {
        private readonly string _fileLocation;
        private readonly string _fileName;
        private readonly Version _fileVersion;
        private readonly string _url;
        private readonly long _bytes;

        public UpdateFileType(string fileName, string fileVersion, string fileLocation, string url, long bytes)
        {
            _fileName = fileName;
            _fileLocation = fileLocation;
            _url = url;
            _bytes = bytes;
            try
            {
                // A missing or malformed version falls back to 0.0, so that entry compares as
                // older than any real version.
                _fileVersion = new Version(fileVersion);
            }
            catch
            {
                _fileVersion = new Version();
            }
        }

        public string FileName => _fileName;

        public Version FileVersion => _fileVersion;

        public string FileLocation => _fileLocation;

        public string Url => _url;

        public long Bytes => _bytes;
    }
}
