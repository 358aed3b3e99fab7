/*
 * Reads the Windows version once and answers feature and requirement questions from it. The first
 * read of BuildNumber or MajorVersion calls RtlGetVersion through P/Invoke, falls back to
 * Environment.OSVersion if that call fails, and caches both values. Every other member derives its
 * answer from those two properties. Windows 11 is told apart from Windows 10 only by build number,
 * because both report major version 10.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace SpeakWise.Helpers
{
    public static class WindowsCompatibility
    {
        /// <summary>
        /// The sequential Unicode layout mirrors the native version structure so RtlGetVersion can
        /// fill it. Field order and sizes must not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct OSVERSIONINFOEX
        {
            public int dwOSVersionInfoSize;
            public int dwMajorVersion;
            public int dwMinorVersion;
            public int dwBuildNumber;
            public int dwPlatformId;
            /// <summary>
            /// A fixed 128-character inline buffer that matches the native field size; it also
            /// feeds into Marshal.SizeOf.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
            public short wServicePackMajor;
            public short wServicePackMinor;
            public short wSuiteMask;
            public byte wProductType;
            public byte wReserved;
        }

        [DllImport("ntdll.dll", SetLastError = true)]
        private static extern int RtlGetVersion(ref OSVERSIONINFOEX versionInfo);

        /// <summary>
        /// Null until detection runs. Both fields are set together in either branch, so one
        /// detection call fills both.
        /// </summary>
        private static int? _buildNumber;
        private static int? _majorVersion;

        public static int BuildNumber
        {
            get
            {
                if (!_buildNumber.HasValue)
                {
                    DetectWindowsVersion();
                }
                // The ?? 0 fallback applies only if detection left the field null, which neither
                // branch does.
                return _buildNumber ?? 0;
            }
        }

        public static int MajorVersion
        {
            get
            {
                if (!_majorVersion.HasValue)
                {
                    DetectWindowsVersion();
                }
                return _majorVersion ?? 0;
            }
        }

        public static bool IsWindows10 => MajorVersion == 10 && BuildNumber < 22000;

        /// <summary>
        /// For example, build 22631 counts as Windows 11 and build 19045 as Windows 10.
        /// </summary>
        public static bool IsWindows11 => MajorVersion == 10 && BuildNumber >= 22000;

        public static bool SupportsAcrylic => BuildNumber >= 17134;

        public static bool SupportsMica => IsWindows11;

        private static void DetectWindowsVersion()
        {
            // The size field must be set before the call, because the native routine reads it to
            // learn which structure it was given.
            var osInfo = new OSVERSIONINFOEX
            {
                dwOSVersionInfoSize = Marshal.SizeOf(typeof(OSVERSIONINFOEX))
            };

            // Zero is the NTSTATUS success code. Any other status falls back to the managed
            // version.
            if (RtlGetVersion(ref osInfo) == 0)
            {
                _majorVersion = osInfo.dwMajorVersion;
                _buildNumber = osInfo.dwBuildNumber;
            }
            else
            {
                _majorVersion = Environment.OSVersion.Version.Major;
                _buildNumber = Environment.OSVersion.Version.Build;
            }
        }

        /// <summary>
        /// A major version other than 10 falls through to the generic form, for example "Windows 6
        /// (Build n)".
        /// </summary>
        public static string GetVersionString()
        {
            if (IsWindows11)
                return $"Windows 11 (Build {BuildNumber})";
            if (IsWindows10)
                return $"Windows 10 (Build {BuildNumber})";
            return $"Windows {MajorVersion} (Build {BuildNumber})";
        }

        /// <summary>
        /// Both checks must pass. Major 10 with build 17134 satisfies SupportsAcrylic but fails
        /// here.
        /// </summary>
        public static bool CheckMinimumRequirements()
        {
            if (MajorVersion < 10)
                return false;

            if (BuildNumber < 17763)
                return false;

            return true;
        }

        /// <summary>
        /// Checked in order: Windows 11 first, then build 18362 or later, otherwise 0.95. Build
        /// 19045 gives 0.9 and build 17763 gives 0.95.
        /// </summary>
        public static double GetRecommendedOpacity()
        {
            if (IsWindows11)
                return 0.85;
            if (BuildNumber >= 18362)
                return 0.9;
            return 0.95;
        }

        public static bool ShouldReduceVisualEffects()
        {
            // Returns false whether or not the registry read succeeds.
            try
            {
                Registry.GetValue(
                    @"HKEY_CURRENT_USER\Control Panel\Desktop",
                    "UserPreferencesMask",
                    null);

                return false;
            }
            catch
            {
                return false;
            }
        }
    }
}
