// Stand-in for the native GarteLix recognition engine: its version, in the namespace the callers use.
namespace GarteLixComponent
{
    public static class LibraryInfo
    {
        public static string BuildVersion
        {
            get { return "1.0.0-standin"; }
        }
    }
}
