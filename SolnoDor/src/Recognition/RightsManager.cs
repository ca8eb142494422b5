using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace SolnoDor.Recognition
{
    public sealed class RightsManager
    {
        public enum Right
        {
            /// <summary>
            /// ALLOW_CUSTOM_UI: allow custom camera overlay when using library
            /// </summary>
            [Description("ALLOW_CUSTOM_UI: allow custom camera overlay when using library")]
            ALLOW_CUSTOM_UI = 1,

            /// <summary>
            /// PDF417_ALLOW_DISABLE_OVERLAY_LOGO: allow disabling overlay logo when using PDF417.mobi library
            /// </summary>
            [Description("PDF417_ALLOW_DISABLE_OVERLAY_LOGO: allow disabling overlay logo when using PDF417.mobi library")]
            PDF417_ALLOW_DISABLE_OVERLAY_LOGO = 2,

            /// <summary>
            /// PDF417_ALLOW_DISABLE_SCAN_DIALOG: allow disabling scan dialog when using PDF417.mobi library
            /// </summary>
            [Description("PDF417_ALLOW_DISABLE_SCAN_DIALOG: allow disabling scan dialog when using PDF417.mobi library")]
            PDF417_ALLOW_DISABLE_SCAN_DIALOG = 3,

            /// <summary>
            /// This is default right - only used for unrecognized Right values.
            /// </summary>
            [Description("UNKNOWN_RIGHT: this is a result of an error")]
            UNKNOWN_RIGHT = 0
        }

        private ISet<Right> rights_;
        private bool licenseIsOk_;

        public RightsManager(ISet<Right> rights, bool licenseIsOk)
        {
            rights_ = rights;
            licenseIsOk_ = licenseIsOk;

            // Logs the enabled rights once at creation. A null set would throw at the foreach
            // below.
            Log.Info("License is OK: {0}", licenseIsOk_).Write();

            foreach (var right in rights_)
            {
                Log.Debug("Enabled right: {0}", right).Write();
            }

            if (rights_.Count == 0)
            {
                Log.Info("No enabled rights!").Write();
            }
        }

        public bool isRightEnabled(Right right)
        {
            // Only rights in the supplied set count as enabled. The set is kept, not copied, so
            // later changes to it show here.
            return rights_.Contains(right);
        }

        public bool isLicenseOk()
        {
            return licenseIsOk_;
        }
    }
}
