// Stand-in for the native GarteLix recognition engine: settings, environment and library info.
namespace SolnoDor
{
    public class RecognizerSettings
    {
        public RecognizerSettings()
        {
            RecognitionMode = RecognitionMode.SingleScan;
            RecognitionTimeout = 3000;
        }

        public bool PhotoMath { get; set; }

        public RecognitionMode RecognitionMode { get; set; }

        /// <summary>
        /// In milliseconds.
        /// </summary>
        public int RecognitionTimeout { get; set; }

        /// <summary>
        /// False: one result per scan.
        /// </summary>
        public bool AllowMultipleScanResults { get; set; }

        public void UseAllAvailableRecognizers()
        {
            PhotoMath = true;
        }
    }

    public class GarteLixEnvironment
    {
        public string PlatformName { get; set; }
        public int VersionMajor { get; set; }
        public int VersionMajorRevision { get; set; }
        public int VersionMinor { get; set; }
        public int VersionMinorRevision { get; set; }
        public int VersionBuild { get; set; }
        public string DeviceManufacturer { get; set; }
        public string DeviceName { get; set; }
    }

    public class GarteLixLibraryInfo
    {
        public bool LibrarySuccessfultInitialized { get; internal set; }

        public string ErrorList { get; internal set; }
    }
}
