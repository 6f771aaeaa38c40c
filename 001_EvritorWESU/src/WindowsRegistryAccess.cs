/*
 * Wraps Microsoft.Win32.Registry in methods that never let an exception escape. Each method
 * requires a Windows host and a non-empty key name, catches any exception, writes its message to
 * the console, and returns a neutral default: "" for strings, 0 for integers, false for bools.
 * Reads and writes take a full key name starting with the hive, as Registry.GetValue and
 * Registry.SetValue expect. The two delete methods instead take a path relative to
 * HKEY_CURRENT_USER. A missing value and a failure give the same default, so callers cannot tell
 * them apart.
 */
using Microsoft.Win32;
using System;

namespace Evritor.WESU
{   public class WindowsRegistryAccess                
    {   

        public string  GetRegistryValueString(string RegistryKeyName, string RegistryValueName)        
        {
            string RegistryValueString = "";

            try
            {
                // OperatingSystem.IsWindows keeps the Windows-only Registry API from being reached
                // on other platforms, where the method simply returns "".
                if (OperatingSystem.IsWindows() && !string.IsNullOrEmpty(RegistryKeyName))        
                {
                    // With null passed as the default, Registry.GetValue returns null both when
                    // the key is missing and when the value name is missing, and either case
                    // leaves the result empty.
                    object retVal = Registry.GetValue(RegistryKeyName, RegistryValueName, null)!;

                    if (retVal != null)
                    {
                        // A value of another kind, such as a DWORD, makes this cast throw. The
                        // catch then leaves the result at its initial "".
                        RegistryValueString = (string)retVal;
                    }
                }
                else
	            {
                    RegistryValueString="";
	            }
            }
            catch (System.Exception Ex)
            {
                // Handle any errors that may occur while reading the registry
                Console.WriteLine("Error reading registry value: " + Ex.Message);
            }
            return RegistryValueString;
        }

        public int  GetRegistryValueInteger(string RegistryKeyName, string RegistryValueName)
        {
            int RegistryValueInteger = 0;

            try
            {
                if (OperatingSystem.IsWindows() && !string.IsNullOrEmpty(RegistryKeyName))
                {
                    object retVal = Registry.GetValue(RegistryKeyName, RegistryValueName, null)!;

                    if (retVal != null)
                    {
                        // The unboxing cast succeeds only for a boxed int, which is what a DWORD
                        // reads as. A QWORD (long) or string value throws, and the catch resets
                        // the result to 0.
                        RegistryValueInteger = (int)retVal;
                    }
                }
                else
                {
                    RegistryValueInteger = 0;
                }
            }
            catch (System.Exception Ex)
            {
                // Handle any errors that may occur while reading the registry
                Console.WriteLine("Error reading registry value: " + Ex.Message);
                RegistryValueInteger = 0;
            }
            return RegistryValueInteger;

        }

        public bool  GetRegistryValueExists(string RegistryKeyName, string RegistryValueName)    
        {
            bool RegistryValueExists = false; 

            try 
            {
                if (OperatingSystem.IsWindows() && !string.IsNullOrEmpty(RegistryKeyName))
                {
                    object retVal = Registry.GetValue(RegistryKeyName, RegistryValueName, null)!;

                    if (retVal != null)
                    {
                        // Any non-null result counts as existing, whatever its kind, so an empty
                        // string value still returns true.
                        RegistryValueExists = true;
                    }
                }
                else
                {
                    RegistryValueExists = false;
                }
            }
            catch (System.Exception Ex)         
            {
                // Handle any errors that may occur while reading the registry
                Console.WriteLine("Error reading registry value: " + Ex.Message);
                RegistryValueExists = false;                
            }            
            return RegistryValueExists;
        }

        public bool  SetRegistryValue(string RegistryKeyName, string RegistryValueName, int RegistryValueInteger)
        {
            bool RegistryValueSuccess = false;

            try
            {
                if (OperatingSystem.IsWindows() && !string.IsNullOrEmpty(RegistryKeyName))
                {
                    // Registry.SetValue creates any missing part of the key path before writing
                    // the int as a DWORD.
                    Registry.SetValue(RegistryKeyName, RegistryValueName, RegistryValueInteger, RegistryValueKind.DWord);
                    RegistryValueSuccess = true;
                }
                else
                {
                    RegistryValueSuccess = false;
                }
            }
            catch (System.Exception Ex)         
            {
                // Handle any errors that may occur while writing the registry
                Console.WriteLine("Error writing registry value: " + Ex.Message);
                RegistryValueSuccess = false;
            }
            return RegistryValueSuccess;

        }

        public bool  SetRegistryValue(string RegistryKeyName, string RegistryValueName, string sRegistryValueString)
        {
            bool RegistryValueSuccess = false;

            try
            {
                if (OperatingSystem.IsWindows() && !string.IsNullOrEmpty(RegistryKeyName))
   	            {
                    // Writes a REG_SZ value, creating the key if needed and replacing any existing
                    // value of that name regardless of its kind.
                    Registry.SetValue(RegistryKeyName, RegistryValueName, sRegistryValueString, RegistryValueKind.String);
                    RegistryValueSuccess = true;
	            }
                else
	            {
                    RegistryValueSuccess = false;
	            }
            }
            catch (System.Exception Ex)         
            {
                // Handle any errors that may occur while writing the registry
                Console.WriteLine("Error writing registry value: " + Ex.Message);
                RegistryValueSuccess = false;
            }
            return RegistryValueSuccess;
        }

        public bool DeleteRegistryKeyRoot(string RegistryKeyRoot)
        {
            bool RegistryValueDeleted = false;
            try
            {
                if (OperatingSystem.IsWindows() && !string.IsNullOrEmpty(RegistryKeyRoot))
                {
                    // Deletes a subkey of HKEY_CURRENT_USER. DeleteSubKey throws when the subkey
                    // has child keys or does not exist, so both cases end in the catch and return
                    // false.
                    Registry.CurrentUser.DeleteSubKey(RegistryKeyRoot);
                    RegistryValueDeleted = true;
                }
                else
                {
                    RegistryValueDeleted = false;
                }
            }
            catch (System.Exception Ex)         
            {
                // Handle any errors that may occur while writing the registry
                Console.WriteLine("Error deleting registry value: " + Ex.Message);
                RegistryValueDeleted = false;
            }

            return RegistryValueDeleted;
        }
                       
        public bool DeleteRegistryKeyValue(string RegistryKeyName, string RegistryValueName)
        {

            bool RegistryValueDeleted = false;
            try
            {
                if (OperatingSystem.IsWindows() && !string.IsNullOrEmpty(RegistryKeyName))
                {
                    using RegistryKey? RegistrySubKey = Registry.CurrentUser.OpenSubKey(RegistryKeyName, true);
                    // OpenSubKey with write access returns null when the path is missing, which
                    // yields false without an exception. The using declaration disposes the handle
                    // when this block ends.
                    if (RegistrySubKey != null)
                    {
                        // DeleteValue throws when the value name is absent, so a missing value
                        // also ends in the catch and returns false.
                        RegistrySubKey.DeleteValue(RegistryValueName);
                        RegistryValueDeleted = true;
                    }
                }
                else
                {
                    RegistryValueDeleted = false;
                }
            }
            catch (System.Exception Ex)         
            {
                // Handle any errors that may occur while writing the registry
                Console.WriteLine("Error deleting registry value: " + Ex.Message);
                RegistryValueDeleted = false;
            }
            return RegistryValueDeleted;
        }        

    }


}
