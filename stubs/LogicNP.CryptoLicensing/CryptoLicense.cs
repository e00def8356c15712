// Stand-in for the CryptoLicensing licence library, which no registry serves. It stands in for a
// licence check, so it always refuses: no licence loads, no feature is present and there is no
// usage-day limit. Only the members that the installer and the service call are here.
using System;
using System.Security.Cryptography;
using System.Text;

namespace LogicNP.CryptoLicensing
{
    public enum LicenseStorageMode
    {
        ToFile
    }

    public class CryptoLicense
    {
        public CryptoLicense()
        {
        }

        public CryptoLicense(LicenseStorageMode storageMode, string validationKey)
        {
        }

        /// <summary>
        /// Finds no valid licence.
        /// </summary>
        public bool Load()
        {
            return false;
        }

        public bool IsFeaturePresentEx(int feature)
        {
            return false;
        }

        public bool HasMaxUsageDays
        {
            get { return false; }
        }

        /// <summary>
        /// A code computed from this machine's name, processor count and operating system, so it
        /// is the same on every call on one machine.
        /// </summary>
        public string GetLocalMachineCodeAsString()
        {
            string machine = Environment.MachineName + "|" + Environment.ProcessorCount + "|" + Environment.OSVersion.VersionString;
            using (SHA1 sha = SHA1.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(machine))).Replace("-", string.Empty);
            }
        }
    }
}
