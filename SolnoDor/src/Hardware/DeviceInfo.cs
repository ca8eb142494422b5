using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Windows.Phone.Media.Capture;
using Microsoft.Phone.Info;

namespace SolnoDor.Hardware {
    /// <summary>
    /// The name acts as a regular expression when this instance is the pattern passed to Matches.
    /// The manufacturer must match exactly, including case.
    /// </summary>
    public class DeviceInfo {
        /// <summary>
        /// Model name of the device
        /// </summary>
        private string name;

        /// <summary>
        /// Manufacturer of the device
        /// </summary>
        private string manufacturer;

        public DeviceInfo(string manufacturer, string name) {
            if (manufacturer == null || name == null) {
                throw new ArgumentException("Device name and manufacturer cannot be null");
            }
            this.manufacturer = manufacturer;
            this.name = name;
        }

        /// <summary>
        /// The argument supplies the pattern, and this instance supplies the text. Regex.Match
        /// finds a match anywhere unless the pattern is anchored.
        /// </summary>
        public bool Matches(DeviceInfo device) {
            // manufacturer matcher
            if (!this.manufacturer.Equals(device.manufacturer)) {
                return false;
            }

            // name matcher (can change through regex)
            Match match = Regex.Match(this.name, device.name, RegexOptions.IgnoreCase);
            return match.Success;
        }
    }

    /// <summary>
    /// A class for getting various device information.
    /// </summary>
    public class DeviceManager {
        /// <summary>
        /// All device lists are built empty here, so every list lookup returns null and no device
        /// is blacklisted, whitelisted or HQ.
        /// </summary>
        private static readonly ISet<DeviceInfo> DEVICE_BLACKLIST = CreateBlacklist();

        /// <summary>
        /// Devices that have camera with autofocus, but the scanning experience is better if focusing happens manually.
        /// These devices are treated as basically devices without autofocus.
        /// No autofocus means that we can use video resolution and thus improve scanning experience.
        /// </summary>
        private static readonly ISet<DeviceInfo> DEVICE_WHITELIST = CreateWhitelist();

        private static readonly ISet<DeviceInfo> DEVICE_OCR_BLACKLIST = CreateOCRBlacklist();

        private static readonly ISet<DeviceInfo> DEVICE_BARCODE_BLACKLIST = CreateBarcodeBlacklist();

        private static readonly ISet<DeviceInfo> DEVICE_HQ = CreateHQDevicesList();

        /// <summary>
        /// None means every check in GetReasonForLackOfSupport passed.
        /// </summary>
        public enum LackOfSupportReason {
            UnsupportedOS,
            UnsuportedDevice,
            UnsuportedAutofocus,
            InvalidLicense,
            None
        }

        // Add device on this blacklist if scanning at winLim x winLim is good
        private static ISet<DeviceInfo> CreateBlacklist() {
            var blacklist = new HashSet<DeviceInfo>();
            return blacklist;
        }

        private static ISet<DeviceInfo> CreateWhitelist() {
            var whiteList = new HashSet<DeviceInfo>();
            return whiteList;
        }

        private static ISet<DeviceInfo> CreateOCRBlacklist() {
            var ocrBlacklist = new HashSet<DeviceInfo>();
            return ocrBlacklist;
        }

        private static ISet<DeviceInfo> CreateBarcodeBlacklist() {
            var barcodeBlacklist = new HashSet<DeviceInfo>();
            return barcodeBlacklist;
        }

        /// <summary>
        /// Creates a list of devices which have high-quality camera optics and not a lot of other hardware issues.
        /// This list should consist of devices that can reliably detect 0.5 DPI text.
        /// </summary>
		/// <returns>List of HQ devices.</returns>
        private static ISet<DeviceInfo> CreateHQDevicesList() {
            var hqDevices = new HashSet<DeviceInfo>();
            return hqDevices;
        }

        #region STATIC PROPERTIES
        /// <summary>
        /// Cached value for the number of cores
        /// </summary>
        private static int numberOfCores = _GetNumberOfCores();

		public static int GetOsMajorVersion() {
			return Environment.OSVersion.Version.Major;
		}

		/// <summary>
		/// Gets the name of the device.
		/// </summary>
		/// <returns>Name of the device.</returns>
		public static string GetName() {
			return DeviceStatus.DeviceName;
		}

		/// <summary>
		/// Gets the name of the device manufacturer.
		/// </summary>
		/// <returns>Device's manufacturer.</returns>
		public static string GetManufacturer() {
			return DeviceStatus.DeviceManufacturer;
		}

        /// <summary>
        /// Device has camera?
        /// </summary>
        /// <returns>True if device has camera</returns>
        public bool DeviceHasCamera() {
            return PhotoCaptureDevice.AvailableSensorLocations.Count > 0;
        }

        /// <summary>
        /// Device has autofocus on the back camera?
        /// </summary>
        /// <returns>True if device has back camera with autofocus</returns>
        public bool DeviceHasAutofocus() {
            // The back camera is checked first. The front camera is used only when there is no
            // back camera.
            if (PhotoCaptureDevice.AvailableSensorLocations.Contains(CameraSensorLocation.Back)) {
                return PhotoCaptureDevice.IsFocusSupported(CameraSensorLocation.Back);
            }
            else if (PhotoCaptureDevice.AvailableSensorLocations.Contains(CameraSensorLocation.Front)) {
                return PhotoCaptureDevice.IsFocusSupported(CameraSensorLocation.Front);
            }

            return false;
        }

        /// <summary>
        /// Does the device's manufacturer and name match one of the patterns on device blacklist.
        /// </summary>
        /// <returns></returns>
        public static bool IsDeviceOnBlackList() {
            var device = new DeviceInfo(GetManufacturer(), GetName());
            return MatchesDevice(DEVICE_BLACKLIST, device) != null;
        }

        /// <summary>
        /// Does the device's manufacturer and name match one of the patterns on the OCR blacklist.
        /// </summary>
        /// <returns>True if this device is on the OCR blacklist, false if not.</returns>
        public static bool IsDeviceOnOCRBlackList() {
            var device = new DeviceInfo(GetManufacturer(), GetName());
            return MatchesDevice(DEVICE_OCR_BLACKLIST, device) != null;
        }

        /// <summary>
        /// Does the device's manufacturer and name match one of the patterns on the barcode blacklist.
        /// </summary>
        /// <returns>True if this device is on the barcode blacklist, false if not.</returns>
        public static bool IsDeviceOnBarcodeBlackList() {
            var device = new DeviceInfo(GetManufacturer(), GetName());
            return MatchesDevice(DEVICE_BARCODE_BLACKLIST, device) != null;
        }

        /// <summary>
        /// Does the device's manufacturer and name match one of the patterns on device whitelist.
        /// </summary>
        /// <returns></returns>
        public static bool IsDeviceOnWhiteList() {
            var device = new DeviceInfo(GetManufacturer(), GetName());
            return MatchesDevice(DEVICE_WHITELIST, device) != null;
        }

        public static bool IsDeviceHQ() {
            var device = new DeviceInfo(GetManufacturer(), GetName());
            return MatchesDevice(DEVICE_HQ, device) != null;
        }

        /// <summary>
        /// Does this device match one of patterns in device list.
        /// </summary>
        /// <param name="devices">List of device patterns - names are interpreted as regex patterns</param>
        /// <param name="device">Device to match</param>
        /// <returns>The matching pattern from the list, or null if there is none</returns>
        public static DeviceInfo MatchesDevice(ICollection<DeviceInfo> devices, DeviceInfo device) {
            // search all devices for a match
            foreach (DeviceInfo other in devices) {
                // The first matching pattern in set enumeration order wins.
                if (device.Matches(other)) {
                    return other;
                }
            }
            return null;
        }
        #endregion

        /// <summary>
        /// Is device supported (has camera and autofocus if required, is not on black list.
        /// </summary>
        /// <returns>True if device is fully supported</returns>
        public bool IsDeviceSupported(bool autofocusRequired) {
            // This checks autofocus, when required, by actual hardware, or else by the whitelist
            // for devices that lack it.
            var notBlacklisted = !IsDeviceOnBlackList();
            var hasCamera = DeviceHasCamera();
            return ((notBlacklisted
                && hasCamera)
                && ((autofocusRequired == false) || ((DeviceHasAutofocus() == false) ? IsDeviceOnWhiteList() : DeviceHasAutofocus())));
        }

        /// <summary>
        /// If the device isn't supported, return the reason why.
        /// </summary>
        /// <returns>Reason for lack of support.</returns>
        public LackOfSupportReason GetReasonForLackOfSupport(bool licenseIsOk, bool requireAutofocus) {
            // The checks run in this order, so the first failing reason is returned. Unlike
            // IsDeviceSupported, the whitelist is not consulted here.
            if (GetOsMajorVersion() < 8) {
                // Windows version is less than 8.
                return LackOfSupportReason.UnsupportedOS;
            }

            if (!DeviceHasCamera()) {
                // Device has no camera.
                return LackOfSupportReason.UnsuportedDevice;
            }

            if (requireAutofocus && !DeviceHasAutofocus()) {
                return LackOfSupportReason.UnsuportedAutofocus;
            }

            if (IsDeviceOnBlackList()) {
                return LackOfSupportReason.UnsuportedDevice;
            }

            if (!licenseIsOk) {
                return LackOfSupportReason.InvalidLicense;
            }

            return LackOfSupportReason.None;
        }

        /// <summary>
        /// Gets the number of CPU cores of this device.
        /// </summary>
        /// <returns>Number of CPU cores of this device.</returns>
        public static int GetNumberOfCores() {
            return numberOfCores;
        }

        private static int _GetNumberOfCores() {
            return Environment.ProcessorCount;
        }
    }
}
