/*
 * Backs the about screen. The page is its own data context, so its markup can bind to the managed
 * assembly's version and the native library's build version. Its two handlers open a preset email
 * draft and a browser on the app's site.
 */
using System;
using System.Windows;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;
using System.Reflection;
using SolnoDor;

namespace PPWPMath
{
    public partial class AboutPage : PhoneApplicationPage
    {
        public AboutPage()
        {
            InitializeComponent();

            DataContext = this;
        }

        public string Version
        {
            get
            {
                System.Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                return String.Format("Application v{0}.{1}.{2}", version.Major, version.Minor, version.Build);
            }
        }

        public string NativeVersion
        {
            get
            {
                return String.Format("Native {0}", GarteLixComponent.LibraryInfo.BuildVersion);
            }
        }

        private void Email_Click(object sender, RoutedEventArgs e)
        {
            new EmailComposeTask { Subject = "PhotoMath", To = "info@mathapp.example" }.Show();
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            new WebBrowserTask { Uri = new Uri("http://www.mathapp.example", UriKind.RelativeOrAbsolute) }.Show();
        }
    }
}
