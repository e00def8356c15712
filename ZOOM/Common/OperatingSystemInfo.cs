using System;
using System.Security;

namespace ZOOM.Common
{
    /// <summary>
    /// Flags enum: values are single bits and may be combined.
    /// </summary>
    [Flags]
    public enum OSSuites
    {
        None = 0x00000,
        SmallBusiness = 0x00001,
        Enterprise = 0x00002,
        BackOffice = 0x00004,
        Communications = 0x00008,
        Terminal = 0x00010,
        SmallBusinessRestricted = 0x00020,
        EmbeddedNT = 0x00040,
        Datacenter = 0x00080,
        SingleUserTS = 0x00100,
        Personal = 0x00200,
        Blade = 0x00400,
        EmbeddedRestricted = 0x00800
    }

    /// <summary>
    /// Only the listed builds are named. Any other build number maps to no member, and None means
    /// the build is not considered.
    /// </summary>
    public enum OSBuildNumber
    {
        None = 0, //n/a (could be anything, don't care at this point)
        Win2000SP4 = 2195, //Windows 2000 SP4
        WinXPSP2 = 2600, //Windows XP SP2 or Windows XP Tablet Edition
        Win2003SP1 = 3790 //Windows Server 2003 SP1 or Windows Server 2003 R2
    }

    /// <summary>
    /// Member order sets the underlying values, so inserting a member shifts every later value.
    /// </summary>
    public enum OSVersion
    {
        Win32s,
        Win95,
        Win98,
        WinME,
        WinNT351,
        WinNT4,
        Win2000,
        WinXP,
        Win2003,
        WinXPx64,
        WinCE,
        Vista,
        Win2008,
        Win2008R2,
        Win7
    }

    /// <summary>
    /// Members are ordered so that their values follow Win32s=0 through WinCE=3.
    /// </summary>
    public enum OSPlatformId
    {
        Win32s,
        Win32Windows, //Windows 95/98/Me
        Win32NT, //Windows NT/2000/XP/Vista
        WinCE
    }

    public enum OSProductType
    {
        Invalid,
        Workstation, //VER_NT_WORKSTATION = Windows XP/Vista
        DomainController, //VER_NT_DOMAIN_CONTROLLER
        Server //VER_NT_SERVER
    }

    public enum OSArchitecture
    {
        x86,
        x64
    }
}
