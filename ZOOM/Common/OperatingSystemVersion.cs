using System;

namespace ZOOM.Common
{
    /// <summary>
    /// The version of the running operating system. Only the OSVersion members that both enum
    /// files hold are used, so each part can compile this class beside its own enum file.
    /// </summary>
    public class OperatingSystemVersion
    {
        private readonly OperatingSystem os;

        private OperatingSystemVersion(OperatingSystem os)
        {
            this.os = os;
        }

        public static OperatingSystemVersion Current
        {
            get { return new OperatingSystemVersion(Environment.OSVersion); }
        }

        public int OSMajorVersion
        {
            get { return os.Version.Major; }
        }

        private OSArchitecture Architecture
        {
            get { return Environment.Is64BitOperatingSystem ? OSArchitecture.x64 : OSArchitecture.x86; }
        }

        /// <summary>
        /// Windows versions above 6.1 are named Win7, the newest member that both enum files hold.
        /// </summary>
        private OSVersion Version
        {
            get
            {
                int minor = os.Version.Minor;
                switch (os.Platform)
                {
                    case PlatformID.Win32S:
                        return OSVersion.Win32s;
                    case PlatformID.WinCE:
                        return OSVersion.WinCE;
                    case PlatformID.Win32Windows:
                        return minor == 0 ? OSVersion.Win95 : minor == 10 ? OSVersion.Win98 : OSVersion.WinME;
                }
                switch (OSMajorVersion)
                {
                    case 3:
                        return OSVersion.WinNT351;
                    case 4:
                        return OSVersion.WinNT4;
                    case 5:
                        if (minor == 0) return OSVersion.Win2000;
                        if (minor == 1) return OSVersion.WinXP;
                        return Architecture == OSArchitecture.x64 ? OSVersion.WinXPx64 : OSVersion.Win2003;
                    default:
                        return minor == 0 && OSMajorVersion == 6 ? OSVersion.Vista : OSVersion.Win7;
                }
            }
        }

        /// <summary>
        /// A readable name such as "Win7 x64"; a system that is not Windows gives its own version
        /// string.
        /// </summary>
        public override string ToString()
        {
            if (os.Platform == PlatformID.Unix || os.Platform == PlatformID.MacOSX)
            {
                return os.VersionString;
            }
            return Version + " " + Architecture;
        }
    }
}
