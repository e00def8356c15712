using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace FinishDialogExtension
{
    /// <summary>
    /// Adds or deletes an HTTP URL reservation through the Windows HTTP Server API (httpapi.dll),
    /// for systems below major version 6, where netsh has no "http" context.
    /// </summary>
    public static class WCFConfigHTTP
    {
        private const uint HTTP_INITIALIZE_CONFIG = 0x00000002;
        private const int HttpServiceConfigUrlAclInfo = 2;

        [StructLayout(LayoutKind.Sequential)]
        private struct HTTPAPI_VERSION
        {
            public ushort Major;
            public ushort Minor;
        }

        /// <summary>
        /// HTTP_SERVICE_CONFIG_URLACL_SET: the URL prefix key followed by the security descriptor
        /// parameter, each a single string pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct HTTP_SERVICE_CONFIG_URLACL_SET
        {
            public string UrlPrefix;
            public string StringSecurityDescriptor;
        }

        [DllImport("httpapi.dll")]
        private static extern uint HttpInitialize(HTTPAPI_VERSION version, uint flags, IntPtr reserved);

        [DllImport("httpapi.dll")]
        private static extern uint HttpSetServiceConfiguration(IntPtr serviceHandle, int configId,
            ref HTTP_SERVICE_CONFIG_URLACL_SET configInformation, int configInformationLength, IntPtr overlapped);

        [DllImport("httpapi.dll")]
        private static extern uint HttpDeleteServiceConfiguration(IntPtr serviceHandle, int configId,
            ref HTTP_SERVICE_CONFIG_URLACL_SET configInformation, int configInformationLength, IntPtr overlapped);

        [DllImport("httpapi.dll")]
        private static extern uint HttpTerminate(uint flags, IntPtr reserved);

        /// <summary>
        /// Grants the account the right to listen on url, or with remove deletes that reservation.
        /// A failure throws a Win32Exception with the API's error code.
        /// </summary>
        public static void ModifyReservation(string url, string account, bool remove)
        {
            HTTP_SERVICE_CONFIG_URLACL_SET config = new HTTP_SERVICE_CONFIG_URLACL_SET();
            config.UrlPrefix = url;
            // Generic execute for the account's SID is what netsh grants with "user=".
            config.StringSecurityDescriptor = "D:(A;;GX;;;" + new NTAccount(account).Translate(typeof(SecurityIdentifier)).Value + ")";

            HTTPAPI_VERSION version = new HTTPAPI_VERSION();
            version.Major = 1;
            uint error = HttpInitialize(version, HTTP_INITIALIZE_CONFIG, IntPtr.Zero);
            if (error == 0)
            {
                try
                {
                    int size = Marshal.SizeOf(typeof(HTTP_SERVICE_CONFIG_URLACL_SET));
                    error = remove
                        ? HttpDeleteServiceConfiguration(IntPtr.Zero, HttpServiceConfigUrlAclInfo, ref config, size, IntPtr.Zero)
                        : HttpSetServiceConfiguration(IntPtr.Zero, HttpServiceConfigUrlAclInfo, ref config, size, IntPtr.Zero);
                }
                finally
                {
                    HttpTerminate(HTTP_INITIALIZE_CONFIG, IntPtr.Zero);
                }
            }
            if (error != 0)
            {
                throw new Win32Exception((int)error);
            }
        }
    }
}
