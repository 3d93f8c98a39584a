/*
 * Builds a short machine fingerprint and reads the OS name through WMI queries. getHardwareID
 * joins the first processor ID, the volume serial number of each logical disk and the MAC address
 * of the first network interface that is up. It hashes that string with SHA-512 and keeps the
 * first 20 hex characters, and any failure returns "Unknown". getOSName returns the caption of the
 * first OS instance, or an empty string if there is none.
 */
using System;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace SecureMailLib
{
    class PCIdentifier
    {
        public static string getHardwareID()
        {
            try
            {
                //Added to get processor ID
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select ProcessorId From Win32_processor");
                ManagementObjectCollection coll = searcher.Get();
                String sProcessorID = "";
                foreach (ManagementObject obj in coll)
                {
                    sProcessorID = Convert.ToString(obj["ProcessorId"]);
                    // Only the first processor is used, even on machines with several sockets.
                    break;
                }

                ManagementClass managementClass = new ManagementClass("Win32_LogicalDisk");

                ManagementObjectCollection managementObjectCollection = managementClass.GetInstances();
                foreach (var item in managementObjectCollection)
                {
                    
                    // Convert.ToString(null) gives "", so a disk that reports no serial adds
                    // nothing to the string.
                    sProcessorID = sProcessorID + Convert.ToString(item["VolumeSerialNumber"]);
                    
                }
                
                // If no interface is up this is null, and concatenating null adds nothing.
                string mac = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(nic => nic.OperationalStatus == OperationalStatus.Up)
                    .Select(nic => nic.GetPhysicalAddress().ToString())
                    .FirstOrDefault();

                sProcessorID = sProcessorID + mac;
                SHA512CryptoServiceProvider sha512 = new SHA512CryptoServiceProvider();
                var data = Encoding.ASCII.GetBytes(sProcessorID);
                // The 64-byte hash becomes 128 lowercase hex characters, and the Substring below
                // keeps only the first 20.
                String hashInfo = BitConverter.ToString(sha512.ComputeHash(data)).Replace("-", "").ToLower();
                if (string.IsNullOrEmpty(hashInfo))
                    return hashInfo;

                return hashInfo.Substring(0, Math.Min(hashInfo.Length, 20));
            }
            catch
            {
                return "Unknown";
            }
            
        }

        public static string getOSName()
        {
            string output = string.Empty;
            // Unlike getHardwareID, this method has no try/catch, so WMI errors reach the caller.
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem");

            foreach (ManagementObject os in searcher.Get())
            {
                output = os["Caption"].ToString();
                break;
            }
            return output;
        }
    }
}
