/*
 * Reads, builds, signs and verifies INI-style package descriptions, held in memory as a map from
 * section name to key/value pairs. Text enters through LoadStrings, which Load, Merge, the folder
 * loaders and LoadAndValidateWESU all call; as each section closes, it calls HandleWESUType to add
 * derived keys. UpdateDevicesSection and UpdateApplicationSection then build numbered summary
 * sections from those keys, and SaveToFile writes the map out in sorted order. ComputeHash reduces
 * the whole map, minus the two signature values, to an HMAC-SHA256 hex string. The builder signs
 * it with P-256 and RSA private keys read from the registry, and CheckSignatureIsValid accepts a
 * file only when both signatures verify.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Evritor.WESU
{
    /// <summary>
    /// Inherits from WindowsRegistryAccess, but the registry reads in this class call
    /// Microsoft.Win32.Registry directly.
    /// </summary>
    public class WESUIniFile : WindowsRegistryAccess
    {
        /// <summary>
        /// Maps section name to that section's key/value pairs. Both levels use the default
        /// ordinal, case-sensitive comparer, so "Sec" and "sec" are separate sections. It is
        /// protected so derived classes share the same data.
        /// </summary>
        protected readonly Dictionary<string, Dictionary<string, string>> _sections;

        // General section
        public const string _GeneralSection = "General";
        /// <summary>
        /// ComputeHash skips these two keys in the General section, so writing one signature never
        /// changes the hash the other was made over.
        /// </summary>
        public const string _KeySignatureECCP256 = "Signature";
        public const string _KeySignatureRSA = "SignatureRSA";
        /// <summary>
        /// Unlike the signatures, this key is hashed, so it must be set before signing.
        /// </summary>
        public const string _KeyBuildTimeStamp = "BuildTimeStamp";
        public const string _KeyEncryptionPublicKey = "EncryptionPublicKey";

        // Key used to initialise the hash of the file data
        private const string _KeyHashInitialisation = "HASH_INITIALISATION_KEY_PLACEHOLDER";

        // Device type section
        public const string _KeyType = "Type";

        // Device section
        public const string _SectionDevice = "Device";
        /// <summary>
        /// HandleWESUType sets this key from a file name, and UpdateDevicesSection groups sections
        /// by its value.
        /// </summary>
        public const string _KeyDeviceType = "DeviceType";
        public const string _KeyFirmware = "Firmware";
        /// <summary>
        /// UpdateDevicesSection writes this count into the General section.
        /// </summary>
        public const string _KeyNumberOfDevices = "NumDevices";
        public const string _KeyNumberOfFirmware = "NumFirmwares";

        // Application section
        public const string _KeyApplicationName = "ApplicationName";
        public const string _KeyApplicationDescription = "Description";
        /// <summary>
        /// Used both as the value key in each generated application section and as the prefix of
        /// its numbered entries.
        /// </summary>
        public const string _KeyApplication = "Application";
        /// <summary>
        /// Written into each generated application section and into General.
        /// </summary>
        public const string _KeyNumberOfApplication = "NumApplications";

        public const string _KeyInstalledVersion = "InstalledVersion";
        public const string _KeyRequiresUpgrade = "RequiresUpgrade";

        public const string _KeyRegistryKeyName = "RegistryKeyName";
        public const string _KeyRegistryValueName = "RegistryValueName";

        public const string _KeyRegistryKeyName2 = "RegistryKeyName2";
        public const string _KeyRegistryValueName2 = "RegistryValueName2";

        public const string _KeyRegistryApplicationMetrics = "RegistryMetrics";

        public const string _KeyDependencyApplicationName = "DependencyApplicationName";
        public const string _KeyDependencyApplicationVersion = "DependencyApplicationVersion";

        public const string _KeyVersion = "Version";
        public const string _KeyOriginalVersionMax = "OriginalVersionMax";   // max version of file you can update 
        public const string _KeyOriginalVersionMin = "OriginalVersionMin";   // min version of file you can update

        public const string _KeySummary = "Summary";

        public const int _WESU_UsageMetrics_MaxEntryLength = 256;
        public const int _WESU_UsageMetrics_MaxApplicationData = 1024;
        public const int _WESU_UsageMetrics_MaxTotalData = 4096;

        /// <summary>
        /// Starts with an empty map, for building a file from scratch with Load, Merge or SetValue.
        /// </summary>
        public WESUIniFile()
        {
            _sections = new Dictionary<string, Dictionary<string, string>>();
        }

        public WESUIniFile(String path) {
            _sections = new Dictionary<string, Dictionary<string, string>>();

            // Loads the file and checks both signatures against the built-in public keys. The
            // constructor discards the bool result, so callers must inspect the data (for example
            // GetValue) to learn whether loading worked; a signature failure leaves the map empty.
            LoadAndValidateWESU(
                path,
                "3059301306072A8648CE3D020106082A8648CE3D030107034200042DA17728FDB1FCB99DA9F93E687B116C6A59774124C5CC5184DCE3B0B047D26A48ABD49C611B790998169E13E6953C2814025B6A60B6392393130DCB53B206A2",
                "<RSAKeyValue><Modulus>xLUGPPRFXHk87BUgNEoekLaghxthr4DtFCcMu9JD/Cl7BsaCAmqGCp4vIivhNjA5OdFxUmBsxeei3KdbBJ3ZqylEGAe7mwKckgT+VTzPHzZkCyAzFrzzyvJ7SPI2MKq37apxl5ZRzpv8xgHkckM1yL7gXfSyu3sHS+cM4KRJ8lQiRFm5dmDOKehMarV8c3TwKzshOh1xYqMampIOZWB0HDNcP5fxShG81qIphAzefj2jns3WW5mL5Mv5ERJP0HJ153N+eqZ5Nuupg8kDaFt9YEU1il4RhzM3XfDTLNQmS+mnxzuPdo9DkmK7Wgv8GQlDrAOGTWlaswYxkX2ZVR9DF8hgn7PsWbGjjFa3vy4TR2vYSC+X68fu1YHb72pDg44rz66k3+r5QgUOLSmA2WdpsIE8oTiR+V7zOu4gVwOVIGu4gf/UhqNarqK1lEKkkADCQhKc+DPhBP+zLkUyR6DG7F1Vr8QoJ9FNGS4GNhtnCCn71+b6gR0lWECDp+d7m3M/NrIcW6Vqw61mp98OocoAdHRhSqNbc6IIXozQzbUNw6x+P3IBEESYKVAJI1Sz0ewFs4UvP9Qf78RH40XUEf5/AGXBhAagYA/6QNqlUDTQE8PsymmQpll+kqtFoesC0emxRpzzhniy9lPYDNLV8Gt+Qdy2U5aXSNpuxDBEAM4/Ow0=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");
        }

        /// <summary>
        /// Returns only a registry value name, with "_Dev" appended for development builds.
        /// LoadECCP256PrivateKeyFromRegistry looks this name up under getPrivateKeyRegistryPath.
        /// </summary>
        public string getECCP256PrivateKeyRegistryValue(bool bIsDevelopmentBuild)
        {
            string sKey = "ISUTPrivateKey";
            if (bIsDevelopmentBuild)
            {
                sKey += "_Dev";
            }   
            return sKey;
        }
        /// <summary>
        /// Same pattern as the P-256 name, giving a separate value for the RSA private key.
        /// </summary>
        public string getRSAPrivateKeyRegistryValue(bool bIsDevelopmentBuild)
        {
            string sKey = "ISUTPrivateKeyRSA";
            if (bIsDevelopmentBuild)
            {
                sKey += "_Dev";
            }
            return sKey;
        }
        /// <summary>
        /// Full key path including the hive name, in the form Registry.GetValue expects. It points
        /// into the 32-bit registry view.
        /// </summary>
        public string getPrivateKeyRegistryPath()
        {
            return @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Evritor\ISUT";
        }

        /// <summary>
        /// Removes all sections. It returns true unless Clear throws InvalidOperationException,
        /// which is logged to the console.
        /// </summary>
        public bool Clear()
        {
            bool bSuccess = false;
            try
            {
                _sections.Clear();
                bSuccess = true;
            }
            catch (InvalidOperationException ex)
            {
                // Handle specific exception types and properties
                Console.WriteLine(ex.GetType().FullName);
                Console.WriteLine(ex.Message);
            }

            return bSuccess;
        }

        /// <summary>
        /// Runs after a section's lines are parsed and adds keys derived from the source file name.
        /// For "C:\pkg\MyApp.ini" in a software section, ApplicationName becomes "MyApp" and
        /// Description becomes the section name. It needs the section to already exist in the map;
        /// LoadStrings creates it first.
        /// </summary>
        public bool HandleWESUType(
            WESU_Type WESUType, 
            string sFileNamePath, 
            string sCurrentSection)
        {
            bool bSuccess = true;
            // LoadWESUStrings passes an empty path, so loading an existing file never adds derived
            // keys.
            if (!string.IsNullOrEmpty(sCurrentSection) && !string.IsNullOrEmpty(sFileNamePath))
            {
                string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(sFileNamePath);
                switch (WESUType)
                {
                    case WESU_Type.WESU_Load_WESUFile:
                        break;
                    case WESU_Type.WESU_Generating_GeneralSection:
                        // Only need to set the section name - so nothing more to do here
                        bSuccess = true;
                        break;
                    case WESU_Type.WESU_Generating_SoftwareApplicationTypeSection:
                        // only get the first file name for the application name
                        if (!string.IsNullOrEmpty(fileNameWithoutExtension) && !_sections[sCurrentSection].ContainsKey(_KeyApplicationName))
                        {
                            // The key check means the first file merged into a section decides its
                            // ApplicationName, and later files with the same section keep it.
                            _sections[sCurrentSection][_KeyApplicationName] = fileNameWithoutExtension;
                            _sections[sCurrentSection][_KeyApplicationDescription] = sCurrentSection;
                            bSuccess = true;
                        }
                        break;
                    case WESU_Type.WESU_Generating_InstrumentFirmwareUpgradeSection:
                        // only need the first file name for the device type
                        if (!string.IsNullOrEmpty(fileNameWithoutExtension) && !_sections[sCurrentSection].ContainsKey(_KeyDeviceType))
                        {
                            // As with applications, only the first file to reach this section sets
                            // DeviceType; later merges keep it.
                            _sections[sCurrentSection][_KeyDeviceType] = fileNameWithoutExtension;
                            _sections[sCurrentSection][_KeyApplicationDescription] = sCurrentSection;
                            bSuccess = true;
                        }
                        break;
                    default:
                        // Should not get here unless new types have been added.
                        bSuccess = true;
                        break;
                }
            }
            return bSuccess;
        }
        /// <summary>
        /// Parses INI lines into the map. When bAppend is false the map is cleared first; otherwise
        /// sections and keys from earlier loads are kept and same-named keys are overwritten. Only
        /// InvalidOperationException is caught and turned into false; keys already parsed stay in
        /// the map.
        /// </summary>
        public bool LoadStrings(
            WESU_Type WESUType, 
            string sFileNamePath, 
            string[] sLines, 
            bool bAppend = false)
        {
            bool bSuccess = true;

            try
            {
                if (!bAppend)
                {
                    Clear();
                }

                string currentSection = "";
                foreach (var sLine in sLines)
                {
                    // Only trailing CR/LF is removed. Leading spaces remain, so "  [Sec]" is not
                    // seen as a header and, having no '=', is ignored.
                    string line = TrimString(sLine);

                    // On each new header, the previous section is handed to HandleWESUType before
                    // currentSection moves on.
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        // Blank sections might not be well handled and handling different file list types
                        // We would then have to check if the current section is blank and then do something
                        if (!string.IsNullOrEmpty(currentSection))
                        {
                            // We are moving to the next section so we need to handle the current section
                            HandleWESUType(WESUType, sFileNamePath, currentSection);
                        }

                        // Strips the brackets: "[Firmware_A]" gives "Firmware_A". A repeated
                        // header reuses the existing dictionary, so its keys merge. "[]" gives an
                        // empty name, after which key lines are dropped until the next header.
                        currentSection = line.Substring(1, line.Length - 2);
                        if (!_sections.ContainsKey(currentSection))
                        {
                            _sections[currentSection] = new Dictionary<string, string>();
                        }
                    }
                    else if (!string.IsNullOrWhiteSpace(line) && !line.StartsWith(";")) // Handle comments in INI
                    {
                        // Key lines before the first header have no section and are discarded.
                        if (currentSection != "")
                        {
                            int separatorIndex = line.IndexOf('=');
                            // A line must have a non-empty key before its first '=', so "=x" is
                            // skipped. "Key = a=b" gives key "Key" and value "a=b".
                            if (separatorIndex > 0)
                            {
                                string key = line.Substring(0, separatorIndex).Trim();
                                string value = line.Substring(separatorIndex + 1).Trim();
                                // A duplicate key keeps the last value read.
                                _sections[currentSection][key] = value;
                            }
                        }
                    }
                }

                // The final section has no following header, so it is handled here.
                if (!string.IsNullOrEmpty(currentSection))
                {
                    // We are moving to the next section so we need to handle the current section
                    HandleWESUType(WESUType, sFileNamePath, currentSection);
                }
            }
            catch (InvalidOperationException ex)
            {
                bSuccess = false;
                // Handle specific exception types and properties
                Console.WriteLine(ex.GetType().FullName);
                Console.WriteLine(ex.Message);
            }

            return bSuccess;
        }

        /// <summary>
        /// Parses text already in memory without touching derived keys, because the empty file path
        /// makes HandleWESUType do nothing.
        /// </summary>
        public bool LoadWESUStrings(
            string[] sLines, 
            bool bAppend = false)
        {
            return LoadStrings(WESU_Type.WESU_Load_WESUFile, "", sLines, bAppend);       
        }

        /// <summary>
        /// Reads the file, parses it with the map cleared first, then requires both signatures to
        /// verify against the given public keys. Read or parse exceptions just return false.
        /// </summary>
        public bool LoadAndValidateWESU(
            string sFileNamePath,
            string SignatureECCP256PublicKey,
            string SignatureRSAPublicKey)
        {
            bool bSuccess = true;
            try
            {
                var lines = File.ReadAllLines(sFileNamePath);
                bSuccess = LoadStrings(WESU_Type.WESU_Load_WESUFile, sFileNamePath, lines);
            }
            catch (IOException)
            {
                bSuccess = false;
            }
            catch (Exception)
            {
                bSuccess = false;
            }

            if (bSuccess)
            {
                // Verification hashes the parsed map, not the file bytes, so comments, blank
                // lines, section and key order, and spaces around '=' do not affect it.
                if (!CheckSignatureIsValid(SignatureECCP256PublicKey, SignatureRSAPublicKey))
                {
                    // signature validation failed.
                    bSuccess = false;
                    // The map is emptied so that unverified data cannot be read afterwards.
                    Clear();
                }
            }
            return bSuccess;
        }

        /// <summary>
        /// Loads a single file without any signature check. IO and other exceptions are logged and
        /// give false.
        /// </summary>
        public bool Load(
            WESU_Type WESUType,
            string sFileNamePath,            
            bool bAppend = false)
        {
            bool bSuccess = true;

            try
            {
                var lines = File.ReadAllLines(sFileNamePath);
                bSuccess = LoadStrings(WESUType, sFileNamePath, lines, bAppend);
            }
            catch (IOException ex)
            {
                Console.WriteLine("An IO exception occurred: " + ex.Message);
                bSuccess = false;
            }
            catch (Exception ex)
            {
                Console.WriteLine("An exception occurred: " + ex.Message);
                bSuccess = false;
            }
            return bSuccess;
        }

        /// <summary>
        /// Same as Load, but adds to the existing map instead of replacing it.
        /// </summary>
        public bool Merge(
            WESU_Type WESUType,
            string sFileNamePath)
        {
            return Load(WESUType, sFileNamePath, true);
        }

        /// <summary>
        /// Merges every file in the folder's top level whose name matches sFileExtension, used as a
        /// search pattern such as "*.ini".
        /// </summary>
        public bool LoadAllFromFolder(
            WESU_Type WESUType,
            string sFolderPath, 
            string sFileExtension, 
            bool bAppend = false)
        {
            bool bHaveFiles = false;

            if (!bAppend)
                Clear();

            try
            {
                // Files are merged in ordinal, case-insensitive name order, which decides which
                // file first sets ApplicationName or DeviceType and whose value wins on duplicate
                // keys.
                foreach (var file in Directory.EnumerateFiles(sFolderPath, sFileExtension, SearchOption.TopDirectoryOnly).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                {
                    bHaveFiles = true;
                    // Each file's result is ignored; a file that fails to load simply adds
                    // nothing.
                    Merge(WESUType, file);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error LoadAllFromFolder: " + ex.Message);
            }

            // True means at least one file matched, not that every load succeeded. A missing
            // folder is caught and gives false.
            return bHaveFiles;
        }

        /// <summary>
        /// Always passes true for append, whatever bAppend holds.
        /// </summary>
        public bool MergeAllFromFolder(
            WESU_Type WESUType,
            string sFolderPath, 
            string sFileExtension, 
            bool bAppend = false)
        {
            return LoadAllFromFolder(WESUType, sFolderPath, sFileExtension, true);
        }

        /// <summary>
        /// Overwrites the file at path. General comes first, then the other sections; sections and
        /// keys are both sorted with the invariant-culture, case-insensitive comparer. The output
        /// reads back through LoadStrings.
        /// </summary>
        public void SaveToFile(string path)
        {
            using (StreamWriter writer = new StreamWriter(path))
            {
                // Write the General section first
                if (_sections.ContainsKey(_GeneralSection))
                {
                    writer.WriteLine($"[{_GeneralSection}]");
                    foreach (var key in _sections[_GeneralSection].Keys.OrderBy(x => x, StringComparer.InvariantCultureIgnoreCase))
                    {
                        writer.WriteLine($"{key}={_sections[_GeneralSection][key]}");
                    }
                    writer.WriteLine(); // Add a blank line after the General section
                }

                // Write the other sections
                foreach (var section in _sections.Keys.OrderBy(x => x, StringComparer.InvariantCultureIgnoreCase))
                {
                    // General was already written above, so it is skipped here.
                    if (!String.Equals(section,_GeneralSection, StringComparison.OrdinalIgnoreCase))
                    {
                        writer.WriteLine($"[{section}]");
                        foreach (var key in _sections[section].Keys.OrderBy(x => x, StringComparer.InvariantCultureIgnoreCase))
                        {
                            writer.WriteLine($"{key}={_sections[section][key]}");
                        }
                        writer.WriteLine(); // Add a blank line after each section
                    }
                }
            }
        }

        // Function to update dynamic device sections
        public bool UpdateDevicesSection()
        {
            bool bSuccess = true;
            var deviceMapping = new Dictionary<string, List<string>>();
            // Iterate through each section
            foreach (var sectionKey in _sections.Keys.OrderBy(x => x, StringComparer.InvariantCultureIgnoreCase))
            {
                // Handle Device generation 
                foreach (var keyEntry in _sections[sectionKey].Keys.OrderBy(x => x, StringComparer.InvariantCultureIgnoreCase))
                {
                    // Generated Device sections store the type under "Type", not DeviceType, so
                    // running this again does not count them as sources.
                    if (String.Equals(keyEntry, _KeyDeviceType, StringComparison.OrdinalIgnoreCase))
                    {
                        var deviceType = _sections[sectionKey][keyEntry];
                        // Check if the device type is already in the dictionary
                        if (!deviceMapping.ContainsKey(deviceType))
                            deviceMapping[deviceType] = new List<string>();
                        // Add the section to the device type list
                        deviceMapping[deviceType].Add(sectionKey);
                    }
                }
            }
            // Generate device sections
            var deviceCounter = 1;
            foreach (var deviceType in deviceMapping.Keys.OrderBy(x => x, StringComparer.InvariantCultureIgnoreCase))
            {
                // Numbers follow the sorted device type names and start at 1, so adding a new type
                // can shift which Device number each type gets.
                var deviceSection = _SectionDevice + deviceCounter.ToString();
                var firmwareCount = deviceMapping[deviceType].Count();
                SetValue(deviceSection, _KeyType, deviceType);
                SetValue(deviceSection, _KeyNumberOfFirmware, firmwareCount.ToString());
                var firmwareCounter = 1;
                foreach (var section in deviceMapping[deviceType])
                {
                    // Firmware=Firmware_FWLoader_60_16MB_1.7.8.24_WESU
                    var firmwareKey = _KeyFirmware +  firmwareCounter.ToString();
                    SetValue(deviceSection, firmwareKey, section);
                    firmwareCounter += 1;
                }
                deviceCounter++;
            }
            // Also creates General if it is missing.
            SetValue(_GeneralSection, _KeyNumberOfDevices, deviceMapping.Count().ToString());

            return bSuccess;
        }

        // Function to update dynamic application sections
        public bool UpdateApplicationSection()
        {
            bool bSuccess = true;
            var applicationMapping = new Dictionary<string, List<string>>();
            // Iterate through each section
            foreach (var sectionKey in _sections.Keys.OrderBy(x => x, StringComparer.InvariantCultureIgnoreCase))
            {
                // Handle Application generation 
                foreach (var keyEntry in _sections[sectionKey].Keys.OrderBy(x => x, StringComparer.InvariantCultureIgnoreCase))
                {
                    if (String.Equals(keyEntry, _KeyApplicationName, StringComparison.OrdinalIgnoreCase))
                    {
                        var applicationName = _sections[sectionKey][keyEntry];
                        // Check if the application name is already in the dictionary
                        if (!applicationMapping.ContainsKey(applicationName))
                            applicationMapping[applicationName] = new List<string>();
                        // Add the section to the application name list
                        applicationMapping[applicationName].Add(sectionKey);
                    }
                }
            }
            // Generate application sections
            var applicationCounter = 1;
            foreach (var applicationname in applicationMapping.Keys.OrderBy(x => x, StringComparer.InvariantCultureIgnoreCase))
            {
                // The generated sections hold Application keys rather than ApplicationName, so a
                // later run does not pick them up as sources.
                var applicationSection = _KeyApplicationName + applicationCounter.ToString();
                var applicationCount = applicationMapping[applicationname].Count();
                SetValue(applicationSection, _KeyApplication, applicationname);
                SetValue(applicationSection, _KeyNumberOfApplication, applicationCount.ToString());
                var applicationTypeCounter = 1;
                foreach (var section in applicationMapping[applicationname])
                {
                    var applicationTypeKey = _KeyApplication +  applicationTypeCounter.ToString();
                    SetValue(applicationSection, applicationTypeKey, section);
                    applicationTypeCounter += 1;
                }
                applicationCounter++;
            }
            SetValue(_GeneralSection, _KeyNumberOfApplication, applicationMapping.Count().ToString());

            return bSuccess;
        }


        /// <summary>
        /// Collects every section whose ApplicationName matches, ignoring case. The values are the
        /// same inner dictionaries held by this instance, so edits to them change this instance's
        /// data.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> GetApplicationGroup(String sApplicationName)
        {
            Dictionary<string, Dictionary<string, string>> sAGroup = new Dictionary<string, Dictionary<string, string>>();
            foreach (string key in _sections.Keys)
            {
                if (_sections[key].ContainsKey(_KeyApplicationName) && (String.Equals(_sections[key][_KeyApplicationName], sApplicationName, StringComparison.OrdinalIgnoreCase)))
                {
                    sAGroup[key] = _sections[key];
                }                
            }
            return sAGroup;
        }
        /// <summary>
        /// Checks sections in dictionary enumeration order, taking the first whose name or
        /// ApplicationName matches. It returns the live inner dictionary, or a new empty one that
        /// is not stored when nothing matches.
        /// </summary>
        public Dictionary<string, string> GetApplication(String sApplicationName)
        {
            foreach (string key in _sections.Keys)
            {
                // First check the section name first
                if (String.Equals(key, sApplicationName, StringComparison.OrdinalIgnoreCase))
                {
                    return _sections[key];
                }
                else if (_sections[key].ContainsKey(_KeyApplicationName) && (String.Equals(_sections[key][_KeyApplicationName], sApplicationName, StringComparison.OrdinalIgnoreCase)))
                {
                    return _sections[key];
                }
            }
            return new Dictionary<string, string>();
        }

        /// <summary>
        /// Matches on the section name only, ignoring case, and returns the live dictionary or a
        /// new empty one.
        /// </summary>
        public Dictionary<string, string> GetApplicationByName(String sApplicationName)
        {
            foreach (string key in _sections.Keys)
            {
                // First check the section name first
                if (String.Equals(key, sApplicationName, StringComparison.OrdinalIgnoreCase))
                {
                    return _sections[key];
                }
            }
            return new Dictionary<string, string>();
        }

        /// <summary>
        /// Returns "" for a missing key, so callers cannot tell a missing key from an empty value.
        /// </summary>
        public string GetValue(Dictionary<string, string> sASection, string key)
        {
            if (sASection.ContainsKey(key) && sASection.TryGetValue(key, out string? value))
            {
                return value;
            }
            return "";
        }

        /// <summary>
        /// Looks up a section and key in one step and returns "" if either is absent.
        /// </summary>
        public string GetValue(string section, string key)
        {
            if (_sections.TryGetValue(section, out var sectionDict) &&
                sectionDict.TryGetValue(key, out var value))
            {
                return value;
            }
            return "";
        }

        /// <summary>
        /// Creates the section if needed and adds or overwrites the key.
        /// </summary>
        public void SetValue(string section, string key, string value)
        {
            if (!_sections.ContainsKey(section))
            {
                _sections[section] = new Dictionary<string, string>();
            }
            _sections[section][key] = value;
        }

        /// <summary>
        /// Removes only trailing '\r' and '\n' characters; spaces and tabs are left for the parser
        /// to handle.
        /// </summary>
        public string TrimString(string sString)
        {
            char[] lineEnd = "\r\n".ToCharArray();
            return sString.TrimEnd(lineEnd);
        }

        /// <summary>
        /// Computes the data hash once and checks it against each stored signature. A missing
        /// signature leaves its flag false, so a file with only one signature fails.
        /// </summary>
        public bool CheckSignatureIsValid(
            string SignatureECCP256PublicKey,
            string SignatureRSAPublicKey,
            bool bDebugOutput = false)
        {
            bool bSuccess = false;
            string signatureECCP256 = GetValue(_GeneralSection, _KeySignatureECCP256);
            string signatureRSA = GetValue(_GeneralSection, _KeySignatureRSA);
            // Both checks verify the same HMAC hex string that the Generate methods signed, so the
            // map must match the signed state exactly.
            string sComputedHash = ComputeHash(_KeyHashInitialisation);
            if (bDebugOutput)
            {
                Console.WriteLine("CheckSignatureIsValid: Ini File Data Hash: " + sComputedHash);
            }
            bool bIsValidECCP256 = false;
            bool bIsValidRSA = false;
            // A P-256 signature is stored as hex, as produced by
            // GenerateSignatureUsingECCP256PrivateKey.
            if (signatureECCP256.Length > 0)
            {
                // ******************* Signature VERIFICATION *******************
                if (WESUKeyGeneratorECCP256.VerifyWithP256PublicKey(sComputedHash, signatureECCP256, SignatureECCP256PublicKey))
                {
                    bIsValidECCP256 = true;
                    if (bDebugOutput)
                    {
                        Console.WriteLine("CheckSignatureIsValid: ECCP256 signature successful");
                    }
                }
                else
                {
                    bIsValidECCP256 = false;
                    if (bDebugOutput)
                    {
                        Console.WriteLine("CheckSignatureIsValid: ECCP256 signature FAILED");
                    }
                }
            }
            // An RSA signature is stored as Base64, as produced by
            // GenerateSignatureUsingRCSPrivateKey.
            if (signatureRSA.Length > 0)
            {
                // ******************* Signature VERIFICATION *******************
                var keyGen = new WESUKeyGeneratorRSA();
                if (keyGen.VerifyWithPublicOrPrivateKey(sComputedHash, signatureRSA, SignatureRSAPublicKey))
                {
                    bIsValidRSA = true;
                    if (bDebugOutput)
                    {
                        Console.WriteLine("CheckSignatureIsValid: RSA signature successful");
                    }
                }
                else
                {
                    bIsValidRSA = false;
                    if (bDebugOutput)
                    {
                        Console.WriteLine("CheckSignatureIsValid: RSA signature FAILED");
                    }
                }
            }

            // We want to double signed packages
            if (bIsValidECCP256 && bIsValidRSA)
            {
                // Only reached when both signatures are present and valid.
                bSuccess = true;
            }
            return bSuccess;
        }

        /// <summary>
        /// Returns "" when not on Windows, when the value is absent (Registry.GetValue returns the
        /// null default), or when reading fails. A value that is not a string makes the cast throw,
        /// which is caught here.
        /// </summary>
        private string LoadECCP256PrivateKeyFromRegistry(bool bIsDevelopmentBuild)
        {
            string value = "";
            try
            {
                // Only Windows has a registry to read from
                if (OperatingSystem.IsWindows())
                {
                    object registryValue = Registry.GetValue(getPrivateKeyRegistryPath(), getECCP256PrivateKeyRegistryValue(bIsDevelopmentBuild), null);
                    if (registryValue != null)
                    {
                        value = (string)registryValue;
                    }
                }
                else
                {
                    value = "";
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error reading registry value: " + ex.Message);
            }

            return value;
        }

        // This is only required by the builder
        public bool GenerateSignatureUsingECCP256PrivateKey(bool bIsDevelopmentBuild = false, bool bDebugOutput = false)
        {
            // An empty string means no key was found, and no signature is written.
            string signaturePrivateKey = LoadECCP256PrivateKeyFromRegistry(bIsDevelopmentBuild);
            if (signaturePrivateKey.Length > 0)
            {
                String sComputedHash = ComputeHash(_KeyHashInitialisation);
                if (bDebugOutput)
                {
                    Console.WriteLine("Ini File Data Hash: " + sComputedHash);
                }

                var keyGen = new WESUKeyGeneratorECCP256();
                // BitConverter gives "AB-CD-..."; dropping the dashes leaves uppercase hex, the
                // form CheckSignatureIsValid reads back.
                string sSignature = BitConverter.ToString(keyGen.SignWithPrivateKey(sComputedHash, signaturePrivateKey)).Replace("-", "");
                if (bDebugOutput)
                {
                    Console.WriteLine("Ini File Signature: " + sSignature);
                }
                // Signature keys are left out of the hash, so this may run before or after the RSA
                // signature without invalidating it.
                SetSignatureECCP256(sSignature);
                return true;
            }
            Console.WriteLine("ERROR - Unable to load private key");
            return false;
        }

        /// <summary>
        /// Same lookup as the P-256 loader, using the RSA value name.
        /// </summary>
        private string LoadRSAPrivateKeyFromRegistry(bool bIsDevelopmentBuild)
        {
            string value = "";
            try
            {
                // Only Windows has a registry to read from
                if (OperatingSystem.IsWindows())
                {
                    object registryValue = Registry.GetValue(getPrivateKeyRegistryPath(), getRSAPrivateKeyRegistryValue(bIsDevelopmentBuild), null);
                    if (registryValue != null)
                    {
                        value = (string)registryValue;
                    }
                }
                else
                {
                    value = "";
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error reading registry value: " + ex.Message);
            }

            return value;
        }

        // This is only required by the builder
        public bool GenerateSignatureUsingRCSPrivateKey(bool bIsDevelopmentBuild = false, bool bDebugOutput = false)
        {
            string signaturePrivateKey = LoadRSAPrivateKeyFromRegistry(bIsDevelopmentBuild);
            if (signaturePrivateKey.Length>0)
            {
                // ******************* Signature COMPUTE *******************
                // Add the initialisation string to the hash algorithm
                String sComputedHash = ComputeHash(_KeyHashInitialisation);
                if (bDebugOutput)
                {
                    Console.WriteLine("Ini File Data Hash: " + sComputedHash);
                }

                // used to create a public/private key pair. Uses PKCS1 format.
                var keyGen = new WESUKeyGeneratorRSA();
                string sSignature = Convert.ToBase64String(keyGen.SignWithPublicOrPrivateKey(sComputedHash, signaturePrivateKey));
                if (bDebugOutput)
                {
                    Console.WriteLine("Ini File Signature: " + sSignature);
                }
                SetSignatureRSA(sSignature);
                return true;
            }
            Console.WriteLine("ERROR - Unable to load private key");
            return false;
        }

        /// <summary>
        /// Returns the stored P-256 signature, or "" if General or the key is missing.
        /// </summary>
        public string GetSignature1()
        {
            if (_sections.TryGetValue(_GeneralSection, out var sectionDict) &&
                sectionDict.TryGetValue(_KeySignatureECCP256, out var value))
            {
                return value;
            }
            return "";
        }

        /// <summary>
        /// Returns the stored RSA signature, or "" if absent.
        /// </summary>
        public string GetSignature2()
        {
            if (_sections.TryGetValue(_GeneralSection, out var sectionDict) &&
                sectionDict.TryGetValue(_KeySignatureRSA, out var value))
            {
                return value;
            }
            return "";
        }

        /// <summary>
        /// Creates General if needed so a signature can be stored on a newly built map.
        /// </summary>
        public void SetSignatureECCP256(string value)
        {
            if (!_sections.ContainsKey(_GeneralSection))
            {
                _sections[_GeneralSection] = new Dictionary<string, string>();
            }
            _sections[_GeneralSection][_KeySignatureECCP256] = value;
        }

        public void SetSignatureRSA(string value)
        {
            if (!_sections.ContainsKey(_GeneralSection))
            {
                _sections[_GeneralSection] = new Dictionary<string, string>();
            }
            _sections[_GeneralSection][_KeySignatureRSA] = value;
        }

        /// <summary>
        /// Builds a canonical text of the map and returns its HMAC-SHA256 as 64 lowercase hex
        /// characters. Sections and keys are sorted with the invariant-culture, case-insensitive
        /// comparer, so insertion order does not affect the result.
        /// </summary>
        public string ComputeHash(string HashInitialisation)
        {
            var hashEntries = new List<string>();

            // Add entries to the list, skipping the signature keys
            foreach (var sectionKey in _sections.Keys.OrderBy(x => x, StringComparer.InvariantCultureIgnoreCase))
            {
                // Every section name and value is added, the General section's too; only the signature keys are skipped.
                hashEntries.Add($"[{sectionKey}]");

                foreach (var key in _sections[sectionKey].Keys.OrderBy(key => key, StringComparer.InvariantCultureIgnoreCase))
                {
                    // This check is exact and case-sensitive, and it applies in every section, not
                    // only General.
                    if (key != _KeySignatureECCP256 && key != _KeySignatureRSA)
                    {
                        hashEntries.Add($"{key}={_sections[sectionKey][key]}");
                    }
                }
            }

            // Compute checksum of the INI file data
            using var hmacSha256 = new HMACSHA256(Encoding.UTF8.GetBytes(HashInitialisation));
            // Entries are joined with no separator, so "[General]BuildTimeStamp=...[Sec]Key=Val"
            // is what gets hashed.
            var hashBytes = hmacSha256.ComputeHash(Encoding.UTF8.GetBytes(string.Join("", hashEntries)));
            // Each byte becomes two lowercase hex digits; 32 bytes give 64 characters.
            return string.Join("", hashBytes.Select(b => b.ToString("x2")));
        }

        /// <summary>
        /// Records the current local time in General under BuildTimeStamp. The value is hashed, so
        /// call this before signing.
        /// </summary>
        public void SetBuildTimeStamp()
        {
            if (!_sections.ContainsKey(_GeneralSection))
            {
                _sections[_GeneralSection] = new Dictionary<string, string>();
            }
            DateTime now = DateTime.Now;
            // Uses a 24-hour format with no time zone.
            String sTimeStamp = now.ToString("yyyy-MM-dd HH:mm:ss");
            _sections[_GeneralSection][_KeyBuildTimeStamp] = sTimeStamp;
        }
    }
}
