/*
 * Reports version strings. Lib is built from this assembly's major, minor and build numbers.
 * Native comes from the native component's build version.
 */
using GarteLixComponent;
using System;
using System.Reflection;
using System.Windows;

namespace SolnoDor
{
    public static class Version
    {        
        public static string Lib
        {
            get
            {
                Assembly asm        = System.Reflection.Assembly.GetExecutingAssembly();
                System.Version ver  = asm.GetName().Version;

                return String.Format("v{0}.{1}.{2}", ver.Major, ver.Minor, ver.Build);
            }
        }

        public static string Native
        {
            get
            {
                return LibraryInfo.BuildVersion;
            }
        }
    }   
}
