using PPWPMath.Resources;

namespace PPWPMath
{
    /// <summary>
    /// Provides access to string resources.
    /// </summary>
    public class LocalizedStrings
    {
        /// <summary>
        /// One static instance is shared by every LocalizedStrings object; XAML bindings read it
        /// through the property below.
        /// </summary>
        private static AppResources _localizedResources = new AppResources();

        public AppResources LocalizedResources { get { return _localizedResources; } }
    }
}
