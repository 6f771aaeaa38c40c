/*
 * Collects machine and locale facts into a string dictionary in which every value carries an "S:"
 * prefix, and keeps a GUID in the ISUTGUID value under a fixed HKEY_CURRENT_USER key.
 * GetSystemMetrics first calls getWESUGUID, which creates the GUID through InstallCreateWESUGUID
 * when the read comes back empty. It then reads OS, runtime, memory, time zone and culture data.
 * Total physical memory is rounded down by the 64-bit AnonymiseNumber, which clears more low bits
 * the larger the value is. All registry work goes through the inherited WindowsRegistryAccess
 * helpers.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace Evritor.WESU
{
    public class WESUSystemMetrics : WindowsRegistryAccess
    {
        // this is the returned structure from the GlobalMemoryStatusEx call.
        public struct MEMORYSTATUSEX
        {
            /// <summary>
            /// The field order and types must match the native MEMORYSTATUSEX layout, because
            /// GlobalMemoryStatusEx writes into this struct in place.
            /// </summary>
            public uint dwLength;
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }

        // this method is used to call the unmanaged function to get the system memory status
        [DllImport("kernel32.dll", EntryPoint = "GlobalMemoryStatusEx")]
        static extern void GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

        // method to return metric value derived from a 32bit value
        // by masking off the lower trailing bits that are not significant.
        public uint AnonymiseNumber(uint uiValue)
        {
            uint uiAnonymiseValue = uiValue;

            // Estimates the hex digit count as log16 + 1, and Convert.ToInt32 rounds to the
            // nearest integer rather than truncating. For example, 300 (0x12C) gives 2.06 + 1,
            // which rounds to 3, and 200 (0xC8) gives 1.91 + 1, which also rounds to 3.
            int numberOfHexDigits = Convert.ToInt32(Math.Log(uiValue, 16) + 1);

            // Every count from 1 up reaches the switch, so each value is masked.
            if (numberOfHexDigits > 0)
            {
                uint AndMask = uint.MaxValue;
                // Each step up in the count clears a wider block of low bits. A uint has at most 8
                // hex digits, so the count stays at or below 9. For example, 300 has count 3, mask
                // 0xFFFFFFC0 clears the low 6 bits, and 300 & 0xFFFFFFC0 = 256.
                switch (numberOfHexDigits)
                {
                    case 1:
                        AndMask = 0xFFFFFFFC;
                        break;
                    case 2:
                        AndMask = 0xFFFFFFF0;
                        break;
                    case 3:
                        AndMask = 0xFFFFFFC0;
                        break;
                    case 4:
                        AndMask = 0xFFFFFF00;
                        break;
                    case 5:
                        AndMask = 0xFFFFFC00;
                        break;
                    case 6:
                        AndMask = 0xFFFFF000;
                        break;
                    case 7:
                        AndMask = 0xFFFFC000;
                        break;
                    case 8:
                        AndMask = 0xFFFF0000;
                        break;
                    case 9:
                        AndMask = 0xFFFC0000;
                        break;
                    default:
                        AndMask = 0XFF000000;
                        break;
                }
                // The AND only clears bits, so the result is never larger than the input.
                uiAnonymiseValue = uiValue & AndMask;
            }
            return uiAnonymiseValue;
        }

        // method to return metric value derived from a 64bit value
        // by masking off the lower trailing bits that are not significant.
        public ulong AnonymiseNumber(ulong ulValue)
        {
            ulong ulAnonymiseValue = ulValue;

            // Uses the same rounded digit estimate as the 32-bit overload. ulong.MaxValue converts
            // to 2^64, whose log16 is 16, so counts run from 1 up to 17.
            int numberOfHexDigits = Convert.ToInt32(Math.Log(ulValue, 16) + 1);

            // A count of 16 or more means log16 is at least 14.5, so values of about 2^58 and up
            // are returned unchanged.
            if ((numberOfHexDigits > 0) && (numberOfHexDigits < 16))
            {
                ulong AndMask = ulong.MaxValue;
                // Counts 1 to 4 all clear only the lowest hex digit, and from 5 upward each step
                // clears one more hex digit. For example, 0x1234 (4660) gives 3.05 + 1, which
                // rounds to 4, and the mask ...FFF0 yields 0x1230 (4656).
                switch (numberOfHexDigits)
                {
                    case 1:
                        AndMask = 0xFFFFFFFFFFFFFFF0;
                        break;
                    case 2:
                        AndMask = 0xFFFFFFFFFFFFFFF0;
                        break;
                    case 3:
                        AndMask = 0xFFFFFFFFFFFFFFF0;
                        break;
                    case 4:
                        AndMask = 0xFFFFFFFFFFFFFFF0;
                        break;
                    case 5:
                        AndMask = 0xFFFFFFFFFFFFFF00;
                        break;
                    case 6:
                        AndMask = 0xFFFFFFFFFFFFF000;
                        break;
                    case 7:
                        AndMask = 0xFFFFFFFFFFFF0000;
                        break;
                    case 8:
                        AndMask = 0xFFFFFFFFFFF00000;
                        break;
                    case 9:
                        AndMask = 0xFFFFFFFFFF000000;
                        break;
                    case 10:
                        AndMask = 0xFFFFFFFFF0000000;
                        break;
                    case 11:
                        AndMask = 0xFFFFFFFF00000000;
                        break;
                    case 12:
                        AndMask = 0xFFFFFFF000000000;
                        break;
                    case 13:
                        AndMask = 0xFFFFFF0000000000;
                        break;
                    case 14:
                        AndMask = 0xFFFFF00000000000;
                        break;
                    case 15:
                        AndMask = 0xFFFF000000000000;
                        break;
                    default:
                        AndMask = 0xFFF0000000000000;
                        break;
                }
                ulAnonymiseValue = ulValue & AndMask;
            }
            return ulAnonymiseValue;
        }

        // read system metrics from machine.
        public Dictionary<string, string> GetSystemMetrics()
        {
            // The GUID entry is added first, and reading it can create and store a new GUID in the
            // registry as a side effect.
            Dictionary<string, string> SystemMetrics =
               new Dictionary<string, string>
               {
                    {"ISUTGUID", "S:" + getWESUGUID()},
               };

            // get OS info.
            OperatingSystem os = System.Environment.OSVersion;
            // Each value is converted to a string by default conversion after the "S:" prefix, so
            // 64BitOS reads like "S:True".
            SystemMetrics["OS"] = "S:" + os.VersionString;
            SystemMetrics["CPUCount"] = "S:" + System.Environment.ProcessorCount;
            SystemMetrics["64BitOS"] = "S:" + System.Environment.Is64BitOperatingSystem;
            SystemMetrics["NetRuntime"] = "S:" + Environment.Version.ToString();
            // get system memory size.
            MEMORYSTATUSEX memStatus = new MEMORYSTATUSEX();
            // GlobalMemoryStatusEx expects dwLength to hold the struct size before the call, and
            // Marshal.SizeOf gives the unmanaged size of the layout above.
            memStatus.dwLength = (uint)Marshal.SizeOf(memStatus);
            GlobalMemoryStatusEx(ref memStatus);

            // Only total physical memory is reported, and it is rounded down first. For example, a
            // 9-digit hex count clears the low 24 bits.
            SystemMetrics["SystemMemory"] = "S:" + AnonymiseNumber(memStatus.ullTotalPhys);

            TimeZoneInfo localZone = TimeZoneInfo.Local;
            // The key is named TimeZoneID but holds the zone's display name, not TimeZoneInfo.Id.
            SystemMetrics["TimeZoneID"] = "S:" + localZone.DisplayName;
            // The culture values come from the calling thread, so they reflect whatever culture
            // that thread has set.
            SystemMetrics["ISOLanguage"] = "S:" + Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName;
            SystemMetrics["UILanguage"] = "S:" + Thread.CurrentThread.CurrentUICulture.Name;
            SystemMetrics["NumberDecimalSeparator"] =
                "S:" + Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator;



            return SystemMetrics;
        }

        // installs guid if it does not exist yet
        public void InstallCreateWESUGUID()
        {
            // Uses the full hive-prefixed key name that Registry.GetValue needs. A false result
            // also comes back after a read error or on a non-Windows host, and in those cases a
            // write is attempted.
            bool GUIDExists = GetRegistryValueExists(@"HKEY_CURRENT_USER\SOFTWARE\Talvevan\ISUT", "ISUTGUID");

            if (GUIDExists == false)
            {
                // guid does not exist so create one.
                Guid newGuid = Guid.NewGuid();
                // Guid.ToString() gives the default hyphenated 36-character form, and getWESUGUID
                // returns that string as stored.
                string ISUTGUID = newGuid.ToString();

                SetRegistryValue(@"HKEY_CURRENT_USER\SOFTWARE\Talvevan\ISUT", "ISUTGUID", ISUTGUID);
            }
        }

        // Uninstall the GUID.
        public void UninstallWESUGUID()
        {
            bool GUIDExists = GetRegistryValueExists(@"HKEY_CURRENT_USER\SOFTWARE\Talvevan\ISUT", "ISUTGUID");
            // The delete passes the path without the hive prefix because DeleteRegistryKeyValue
            // opens it under Registry.CurrentUser, whereas the existence check above uses the full
            // name.
            if (GUIDExists == true)
            {
                // it exists so delete it during the uninstall phase.
                DeleteRegistryKeyValue(@"SOFTWARE\Talvevan\ISUT", "ISUTGUID");
            }
        }

        /// <summary>
        /// Returns the stored GUID and creates one on first use. An empty read (missing value, read
        /// error or non-Windows host) triggers InstallCreateWESUGUID and a second read. If that
        /// write fails as well, the empty string is returned.
        /// </summary>
        public string getWESUGUID()
        {
            string ISUTGUID = GetRegistryValueString(@"HKEY_CURRENT_USER\SOFTWARE\Talvevan\ISUT", "ISUTGUID");
            if (ISUTGUID.Length < 1)
            {
                InstallCreateWESUGUID();
                ISUTGUID = GetRegistryValueString(@"HKEY_CURRENT_USER\SOFTWARE\Talvevan\ISUT", "ISUTGUID");
            }
            return ISUTGUID;
        }
    }
}
