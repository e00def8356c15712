/*
 * Declares the values that describe a Windows installation: platform family, product type,
 * installed suites as combinable bit flags, processor architecture, named release and a few build
 * numbers. The enums carry no logic of their own.
 */
using System; 
   
namespace ZOOM.Common 
{
    #region OSPlatformId 
   
    public enum OSPlatformId 
    { 
        Win32s = 0, 
        Win32Windows = 1, 
        Win32NT = 2, 
        WinCE = 3 
    } 
   
    #endregion 
   
    #region OSProductType 
   
    public enum OSProductType 
    { 
        Invalid = 0, 
        Workstation = 1, 
        DomainController = 2, 
        Server = 3 
    } 
   
    #endregion 
   
    #region OSSuites 
   
    /// <summary>
    /// Each member is its own bit, so several suites combine with | and are tested with &amp; or
    /// HasFlag; None means no bit is set.
    /// </summary>
    [Flags] 
    public enum OSSuites 
    { 
        None = 0, 
   
        SmallBusiness = 0x00000001, 
        Enterprise = 0x00000002, 
   
        BackOffice = 0x00000004, 
        Communications = 0x00000008, 
        Terminal = 0x00000010, 
        SmallBusinessRestricted = 0x00000020, 
        EmbeddedNT = 0x00000040, 
        Datacenter = 0x00000080, 
        SingleUserTS = 0x00000100, 
        Personal = 0x00000200, 
        Blade = 0x00000400, 
        EmbeddedRestricted = 0x00000800 
    } 
   
    #endregion 
   
    #region OSArchitecture 
   
    public enum OSArchitecture 
    { 
        x86 = 0, 
        x64 = 1, 
    } 
   
    #endregion 
   
    #region OSVersion 
   
    /// <summary>
    /// No member has an explicit value, so each takes its position from zero in declaration order,
    /// and a member inserted in the middle changes the number of every member after it.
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
   
        Win7, 
   
        Win8 
    } 
   
    #endregion 
   
    #region OSBuildNumber 
   
    /// <summary>
    /// Only these builds have names; any other build number still fits in the type as a plain
    /// unnamed value.
    /// </summary>
    public enum OSBuildNumber 
    { 
        None = 0, 
   
        Win2000SP4 = 2195, 
        WinXPSP2 = 2600, 
        Win2003SP1 = 3790 
    } 
   
    #endregion 
}
