/*
 * Records one open file: its open count, its pending write time, its length and its last known
 * modified time. Setting LastWritten to a real time also copies that time into ModifiedTime, while
 * resetting it to DateTime.MinValue clears the pending write and keeps ModifiedTime.
 */
using System;
using System.IO;

namespace Galsatec.Managers.FileSystem
{
    class OpenFileDetails
    {
        public int Tally { get; set; }
        /// <summary>
        /// DateTime.MinValue means no write is pending; any other value marks the file as dirty.
        /// </summary>
        public DateTime LastWritten
        {
            get => _LastWriteTime;
            set
            {
                _LastWriteTime = value;
                if (value != DateTime.MinValue)
                {
                    ModifiedTime = value;
                }
            }
        }
        public long Length { get; set; }

        public DateTime ModifiedTime { get; set; }
        public string CachePath { get; private set; }
        public string FilePath { get; private set; }
        public string DisplayName { get; private set; }
       
        private DateTime _LastWriteTime = DateTime.MinValue;
        public OpenFileDetails(string filePath, string cachePath)
        {
            Tally = 0;
            Length = 0;
            LastWritten = DateTime.MinValue;
            ModifiedTime = DateTime.MinValue;
            CachePath = cachePath;
            FilePath = filePath;
            DisplayName = Path.GetFileName(filePath);
        }
    }
}
