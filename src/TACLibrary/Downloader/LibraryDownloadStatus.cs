/*
 * Carries one snapshot of a library download's progress: a status message, speed, byte counts and
 * overall progress, plus a text form of the speed.
 */
namespace TACLibrary.Downloader
{
    public class LibraryDownloadStatus
    {
        public string StatusMessage { get; set; }
        public double DownloadSpeed { get; set; }
        public string DownloadSpeedString
        {
            get
            {
                // Speeds at or below 0.01 skip the rounding helper and print unrounded.
                if (DownloadSpeed <= 0.01)
                    return this.DownloadSpeed.ToString();
                else
                    return Utils.RoundDoubleToString(DownloadSpeed);
            }
        }

        public long BytesDownloaded { get; set; }
        public long TotalBytes { get; set; }
        public double OverallProgress { get; set; }

        public LibraryDownloadStatus()
        {
            // Both byte counts hold -1 until a caller assigns them.
            BytesDownloaded = -1;
            TotalBytes = -1;
        }
    }
}
