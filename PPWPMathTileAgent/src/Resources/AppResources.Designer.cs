namespace PPWPMathTileAgent.Resources {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class AppResources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal AppResources() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("PPWPMathTileAgent.Resources.AppResources", typeof(AppResources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string ApplicationTitle {
            get {
                return ResourceManager.GetString("ApplicationTitle", resourceCulture);
            }
        }
        
        public static string TileDay {
            get {
                return ResourceManager.GetString("TileDay", resourceCulture);
            }
        }
        
        public static string TileDays {
            get {
                return ResourceManager.GetString("TileDays", resourceCulture);
            }
        }
        
        public static string TileHour {
            get {
                return ResourceManager.GetString("TileHour", resourceCulture);
            }
        }
        
        public static string TileHours {
            get {
                return ResourceManager.GetString("TileHours", resourceCulture);
            }
        }
        
        public static string TileJustNow {
            get {
                return ResourceManager.GetString("TileJustNow", resourceCulture);
            }
        }
        
        public static string TileMinute {
            get {
                return ResourceManager.GetString("TileMinute", resourceCulture);
            }
        }
        
        public static string TileMinutes {
            get {
                return ResourceManager.GetString("TileMinutes", resourceCulture);
            }
        }
        
        public static string TileNever {
            get {
                return ResourceManager.GetString("TileNever", resourceCulture);
            }
        }
        
        public static string TileScansThisWeek {
            get {
                return ResourceManager.GetString("TileScansThisWeek", resourceCulture);
            }
        }
        
        public static string TileSinceLastScan {
            get {
                return ResourceManager.GetString("TileSinceLastScan", resourceCulture);
            }
        }
        
        public static string TileWeek {
            get {
                return ResourceManager.GetString("TileWeek", resourceCulture);
            }
        }
        
        public static string TileWeeks {
            get {
                return ResourceManager.GetString("TileWeeks", resourceCulture);
            }
        }
    }
}
