/*
 * Manages an update catalogue of named sections of key/value entries. The constructor loads it
 * from a per-user cache file, and Download replaces it with a copy read from disk or fetched over
 * HTTP. A fetched copy is kept only after its signature check passes, and only then is it written
 * back to the cache. The rest of the class answers upgrade questions from the loaded sections.
 * Installed versions are read from registry values named in each application's section. Version
 * strings become fixed-width long numbers so they can be compared.
 * GetInfoOnAllInstalledApplications resolves numbered entries, groups and dependencies into one
 * chosen section per application, tagged for JSON output, and the Check methods list sections
 * missing required fields.
 */
using Newtonsoft.Json;
using System.Data;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Evritor.WESU
{
    /// <summary>
    /// Catalogue lookups (GetValue, GetApplication, GetApplicationByName, GetApplicationGroup,
    /// _sections) and the load, clear and signature calls come from the base class, so every method
    /// here works on whatever catalogue was last loaded into this instance.
    /// </summary>
    public class WESUClass : WESUIniFile
    {
        /// <summary>
        /// Download compares the requested URL with these two constants to pick the source label,
        /// and it labels any other online URL as local dev testing.
        /// </summary>
        public const string _UpgradeDefaultURL = "https://downloads.example/isut/isut.txt";
        public const string _UpgradeDevExternalURL = "https://downloads.example/isut/isut_dev.txt";
        /// <summary>
        /// The ...Root constants are subkey paths relative to HKEY_CURRENT_USER, while the others
        /// begin with the hive name and form full key paths.
        /// </summary>
        public const string _RegistryRootCurrentUserRoot_Base = "SOFTWARE\\Talvevan\\";
        public const string _RegistryRootCurrentUserRoot = $"{_RegistryRootCurrentUserRoot_Base}ISUT";
        public const string _RegistryRootCurrentUser_Base = $"HKEY_CURRENT_USER\\{_RegistryRootCurrentUserRoot_Base}";
        public const string _RegistryRootCurrentUser = $"HKEY_CURRENT_USER\\{_RegistryRootCurrentUserRoot_Base}ISUT";
        public const string _RegistryRootCurrentUser_WESU = $"HKEY_CURRENT_USER\\{_RegistryRootCurrentUserRoot_Base}WESU";
        public const string _RegistryValueName_WindowsTaskSchedulerSet = "ISUTWindowsTaskSchedulerSet";
        public const string _RegistryValueName_WESU_UsageMetrics_Enabled = "ISUT_UsageMetrics_Enabled";
        /// <summary>
        /// This holds the same text as _RegistryValueName_ISUT_GUID, so both constants address one
        /// registry value.
        /// </summary>
        public const string _RegistryValueName_Active_GUID = "ISUTGUID";
        public const string _RegistryValueName_WESU_GUID = "WESUGUID";
        public const string _RegistryValueName_ISUT_GUID = "ISUTGUID";
        public const string _RegistryValueName_ESUT_GUID = "ESUTGUID";

        // Instance fields
        private string _sWESUSource = "Press Fresh";

        /// <summary>
        /// Created with an empty name and pointed at the per-user log file by the constructor. Log
        /// and SetLogfile forward to it.
        /// </summary>
        private WESULogging TheWESULogging = new WESULogging("");

        /// <summary>
        /// The log file is set first so that messages from the load go to it. The cached catalogue
        /// is then loaded with the same two key strings Download uses. The boolean result is
        /// discarded, so a missing or rejected cache is not reported to the caller.
        /// </summary>
        public WESUClass()
        {
            TheWESULogging.SetLogfile(getLocalWESULogFilenamePath());
            LoadAndValidateWESU(getLocalWESUCacheFilenamePath(), "3059301306072A8648CE3D020106082A8648CE3D030107034200042DA17728FDB1FCB99DA9F93E687B116C6A59774124C5CC5184DCE3B0B047D26A48ABD49C611B790998169E13E6953C2814025B6A60B6392393130DCB53B206A2", "<RSAKeyValue><Modulus>xLUGPPRFXHk87BUgNEoekLaghxthr4DtFCcMu9JD/Cl7BsaCAmqGCp4vIivhNjA5OdFxUmBsxeei3KdbBJ3ZqylEGAe7mwKckgT+VTzPHzZkCyAzFrzzyvJ7SPI2MKq37apxl5ZRzpv8xgHkckM1yL7gXfSyu3sHS+cM4KRJ8lQiRFm5dmDOKehMarV8c3TwKzshOh1xYqMampIOZWB0HDNcP5fxShG81qIphAzefj2jns3WW5mL5Mv5ERJP0HJ153N+eqZ5Nuupg8kDaFt9YEU1il4RhzM3XfDTLNQmS+mnxzuPdo9DkmK7Wgv8GQlDrAOGTWlaswYxkX2ZVR9DF8hgn7PsWbGjjFa3vy4TR2vYSC+X68fu1YHb72pDg44rz66k3+r5QgUOLSmA2WdpsIE8oTiR+V7zOu4gVwOVIGu4gf/UhqNarqK1lEKkkADCQhKc+DPhBP+zLkUyR6DG7F1Vr8QoJ9FNGS4GNhtnCCn71+b6gR0lWECDp+d7m3M/NrIcW6Vqw61mp98OocoAdHRhSqNbc6IIXozQzbUNw6x+P3IBEESYKVAJI1Sz0ewFs4UvP9Qf78RH40XUEf5/AGXBhAagYA/6QNqlUDTQE8PsymmQpll+kqtFoesC0emxRpzzhniy9lPYDNLV8Gt+Qdy2U5aXSNpuxDBEAM4/Ow0=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");
        }

        /// <summary>
        /// Returns the label describing where the current catalogue came from, as last set by
        /// Download.
        /// </summary>
        public string GetWESUSource()
        {
            return _sWESUSource;
        }

        /// <summary>
        /// Returns true only when a catalogue was loaded and its signature check passed. sUserAgent
        /// is appended to a fixed User-Agent prefix. sSaveToLocalCacheFolder is the file path the
        /// raw response is written to, and an empty value skips caching.
        /// </summary>
        public async Task<bool> Download(string sURL, string sSaveToLocalCacheFolder = "", string sUserAgent = "")
        {
            bool bResult = false;
            string response = "";
            _sWESUSource = "Downloading...";
            try
            {
                // The Uri constructor throws UriFormatException on a relative or malformed string,
                // and the outer catch turns that into a false result.
                Uri uriResult = new(sURL);
                // Upper-casing makes the scheme test case-insensitive. In the file branch response
                // stays empty, so the cache-writing step further down never runs for a local file.
                if (uriResult.Scheme.ToUpper().Contains("FILE"))
                {
                    // The URI string itself is handed to LoadAndValidateWESU, and the label
                    // changes to the local-file value only when that load succeeds.
                    bResult = this.LoadAndValidateWESU(sURL, "3059301306072A8648CE3D020106082A8648CE3D030107034200042DA17728FDB1FCB99DA9F93E687B116C6A59774124C5CC5184DCE3B0B047D26A48ABD49C611B790998169E13E6953C2814025B6A60B6392393130DCB53B206A2", "<RSAKeyValue><Modulus>xLUGPPRFXHk87BUgNEoekLaghxthr4DtFCcMu9JD/Cl7BsaCAmqGCp4vIivhNjA5OdFxUmBsxeei3KdbBJ3ZqylEGAe7mwKckgT+VTzPHzZkCyAzFrzzyvJ7SPI2MKq37apxl5ZRzpv8xgHkckM1yL7gXfSyu3sHS+cM4KRJ8lQiRFm5dmDOKehMarV8c3TwKzshOh1xYqMampIOZWB0HDNcP5fxShG81qIphAzefj2jns3WW5mL5Mv5ERJP0HJ153N+eqZ5Nuupg8kDaFt9YEU1il4RhzM3XfDTLNQmS+mnxzuPdo9DkmK7Wgv8GQlDrAOGTWlaswYxkX2ZVR9DF8hgn7PsWbGjjFa3vy4TR2vYSC+X68fu1YHb72pDg44rz66k3+r5QgUOLSmA2WdpsIE8oTiR+V7zOu4gVwOVIGu4gf/UhqNarqK1lEKkkADCQhKc+DPhBP+zLkUyR6DG7F1Vr8QoJ9FNGS4GNhtnCCn71+b6gR0lWECDp+d7m3M/NrIcW6Vqw61mp98OocoAdHRhSqNbc6IIXozQzbUNw6x+P3IBEESYKVAJI1Sz0ewFs4UvP9Qf78RH40XUEf5/AGXBhAagYA/6QNqlUDTQE8PsymmQpll+kqtFoesC0emxRpzzhniy9lPYDNLV8Gt+Qdy2U5aXSNpuxDBEAM4/Ow0=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");
                    if (bResult)
                    {
                        _sWESUSource = "Local File";
                    }
                }
                else
                {
                    try
                    {
                        // Redirects are followed for up to ten hops. A longer chain makes the
                        // request throw, and the catch blocks below handle it.
                        var handler = new HttpClientHandler();

                        handler.AllowAutoRedirect = true;
                        handler.MaxAutomaticRedirections = 10;

                        using (HttpClient client = new(handler))
                        {
                            // GetStringAsync throws HttpRequestException on a non-success status,
                            // so an error page is never parsed as catalogue text.
                            client.DefaultRequestHeaders.Add("User-Agent", "iTools Software Update Tool " + sUserAgent);
                            // Perform a simple GET request
                            response = await client.GetStringAsync(sURL);
                            Console.WriteLine("URL: " + sURL + " - got " + response);
                            // Splitting on '\n' alone leaves a trailing '\r' on each line of CRLF
                            // text, and the lines go to LoadWESUStrings in that form.
                            string[] sLines = response.Split('\n');
                            bResult = LoadWESUStrings(sLines, false);
                            Log("ISUT download from " + sURL + " successful");
                        }
                        if (bResult)
                        {
                            // Contains, rather than equality, means any URL that includes one of
                            // the known addresses gets that address's label.
                            if (sURL.Contains(_UpgradeDefaultURL))
                            {
                                _sWESUSource = "Online Public";
                            }
                            else if (sURL.Contains(_UpgradeDevExternalURL))
                            {
                                _sWESUSource = "Online Dev Testing";
                            }
                            else
                            {
                                _sWESUSource = "Local Dev Testing";
                            }
                        }
                    }
                    catch (InvalidOperationException OpExcp)
                    {
                        // Each inner failure is logged and printed, and bResult stays false, so
                        // neither the signature check nor caching runs afterwards.
                        Log("ISUT download from " + sURL + " unsuccessful - error " + OpExcp.Message);
                        bResult = false;
                        Console.WriteLine(OpExcp.GetType().FullName);
                        Console.WriteLine(OpExcp.Message);
                    }
                    catch (HttpRequestException httpReqException)
                    {
                        Log("ISUT download from " + sURL + " unsuccessful - error " + httpReqException.Message);
                        bResult = false;
                        Console.WriteLine("Request failed: " + httpReqException.Message);
                    }
                    catch (Exception e)
                    {
                        Log("ISUT download from " + sURL + " unsuccessful");
                        bResult = false;
                        Console.WriteLine("Request failed: " + e.Message);
                    }
                }
            }
            catch (InvalidOperationException OpExcp)
            {
                // These outer handlers catch errors raised outside the HTTP block, such as those
                // from the Uri constructor or the file-scheme load. Unlike the inner handlers,
                // they write only to the console.
                bResult = false;
                Console.WriteLine(OpExcp.GetType().FullName);
                Console.WriteLine(OpExcp.Message);
            }
            catch (HttpRequestException httpReqException)
            {
                bResult = false;
                Console.WriteLine("Request failed: " + httpReqException.Message);
            }
            catch (Exception e)
            {
                bResult = false;
                Console.WriteLine("Request failed: " + e.Message);
            }
            // The signature is checked after any successful load, whether local or online. On
            // failure the loaded data is cleared so no unverified entries remain, the source is
            // no longer reported, and the cached copy on disk is kept.
            if(bResult && !CheckSignatureIsValid("3059301306072A8648CE3D020106082A8648CE3D030107034200042DA17728FDB1FCB99DA9F93E687B116C6A59774124C5CC5184DCE3B0B047D26A48ABD49C611B790998169E13E6953C2814025B6A60B6392393130DCB53B206A2", "<RSAKeyValue><Modulus>xLUGPPRFXHk87BUgNEoekLaghxthr4DtFCcMu9JD/Cl7BsaCAmqGCp4vIivhNjA5OdFxUmBsxeei3KdbBJ3ZqylEGAe7mwKckgT+VTzPHzZkCyAzFrzzyvJ7SPI2MKq37apxl5ZRzpv8xgHkckM1yL7gXfSyu3sHS+cM4KRJ8lQiRFm5dmDOKehMarV8c3TwKzshOh1xYqMampIOZWB0HDNcP5fxShG81qIphAzefj2jns3WW5mL5Mv5ERJP0HJ153N+eqZ5Nuupg8kDaFt9YEU1il4RhzM3XfDTLNQmS+mnxzuPdo9DkmK7Wgv8GQlDrAOGTWlaswYxkX2ZVR9DF8hgn7PsWbGjjFa3vy4TR2vYSC+X68fu1YHb72pDg44rz66k3+r5QgUOLSmA2WdpsIE8oTiR+V7zOu4gVwOVIGu4gf/UhqNarqK1lEKkkADCQhKc+DPhBP+zLkUyR6DG7F1Vr8QoJ9FNGS4GNhtnCCn71+b6gR0lWECDp+d7m3M/NrIcW6Vqw61mp98OocoAdHRhSqNbc6IIXozQzbUNw6x+P3IBEESYKVAJI1Sz0ewFs4UvP9Qf78RH40XUEf5/AGXBhAagYA/6QNqlUDTQE8PsymmQpll+kqtFoesC0emxRpzzhniy9lPYDNLV8Gt+Qdy2U5aXSNpuxDBEAM4/Ow0=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>", false))
            {
                bResult = false;
                this.Clear();
                _sWESUSource = "Downloading...";
            }
            // Only a verified online download replaces the cached copy, with the raw response.
            if (bResult && response.Length > 0 && sSaveToLocalCacheFolder.Length > 0)
            {
                SaveToLocalCache(sSaveToLocalCacheFolder, response);
            }
            return bResult;
        }

        /// <summary>
        /// Writes sData to sSaveToLocalCacheFolder, which is used directly as a file path, and
        /// overwrites any existing file. A throwing write, for example into a folder that does not
        /// exist, returns false and prints the error.
        /// </summary>
        public bool SaveToLocalCache(string sSaveToLocalCacheFolder, string sData)
        {
            bool bResult = false;
            try {
                File.WriteAllText(sSaveToLocalCacheFolder, sData);
                bResult = true;
            }
            catch (Exception e) {
                bResult = false;
                Console.WriteLine("SaveToLocalCache Request failed: " + e.Message);
            }
            return bResult;   
        }

        public string getLocalWESUCachePath()
        {
            string sResult = "";
            try {
                // This builds LocalApplicationData\Evritor\ISUT and creates each folder if needed.
                // On any failure it returns an empty string, and callers then append file names to
                // that empty base.
                sResult = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                sResult += "\\Evritor";
                Directory.CreateDirectory(sResult);
                sResult += "\\ISUT";
                Directory.CreateDirectory(sResult);
            }
            catch (Exception e) {
                sResult = "";
                Console.WriteLine("getLocalWESUCachePath Request failed: " + e.Message);
            }
            return sResult;
        }

        /// <summary>
        /// Adds the cache file name to the folder from getLocalWESUCachePath. The constructor loads
        /// this path at start-up, and Download callers can pass it as the cache target.
        /// </summary>
        public string getLocalWESUCacheFilenamePath()
        {
            string sResult = "";
            try {
                sResult = this.getLocalWESUCachePath();
                sResult += "\\ISUTcache.ini";
            }
            catch (Exception e) {
                sResult = "";
                Console.WriteLine("getLocalWESUCacheFilenamePath Request failed: " + e.Message);
            }
            return sResult;
        }

        /// <summary>
        /// Example: sApplicationName "Tool" gives &lt;cache folder&gt;\ISUTlog_Tool.txt, and an
        /// empty name gives &lt;cache folder&gt;\ISUTlog.txt, the file the constructor points the
        /// logger at.
        /// </summary>
        public string getLocalWESULogFilenamePath(string sApplicationName = "")
        {
            string sResult = "";
            try {
                sResult = this.getLocalWESUCachePath();
                sResult += "\\ISUTlog";
                if (sApplicationName.Length > 0)
                {
                    sResult += "_" + sApplicationName;
                }
                sResult += ".txt";
            }
            catch (Exception e) {
                sResult = "";
                Console.WriteLine("getLocalWESULogFilenamePath Request failed: " + e.Message);
            }
            return sResult;
        }

        public void SetLogfile(string sLogFileName)
        {
             TheWESULogging.SetLogfile(sLogFileName);
        }

        public void Log(string sMessage)
        {
            TheWESULogging.Log(sMessage);
        }

        /// <summary>
        /// Finds the section by name with GetApplication, then reads the registry location that
        /// section names.
        /// </summary>
        public string GetInstalledVersionForApplication(string ApplicationName)
        {
            return GetInstalledVersionForApplication(GetApplication(ApplicationName));
        }

        /// <summary>
        /// Reads the registry key name and value name stored in the section under the primary keys,
        /// and returns that registry value as text. A null section gives an empty string.
        /// </summary>
        public string GetInstalledVersionForApplication(Dictionary<string, string> dApplication)
        {
            string sResult = "";
            if (dApplication != null)
            {
                string sRegistryKeyName = GetValue(dApplication, _KeyRegistryKeyName);
                string sRegistryValueName = GetValue(dApplication, _KeyRegistryValueName);
                sResult = GetRegistryValueString(sRegistryKeyName, sRegistryValueName);
            }
            return sResult;
        }

        /// <summary>
        /// Works like GetInstalledVersionForApplication but reads the alternate key-name and
        /// value-name entries, giving a second registry location for the installed version.
        /// </summary>
        public string GetInstalledVersionForApplication2(Dictionary<string, string> dApplication)
        {
            string sResult = "";
            if (dApplication != null)
            {
                string sRegistryKeyName = GetValue(dApplication, _KeyRegistryKeyName2);
                string sRegistryValueName = GetValue(dApplication, _KeyRegistryValueName2);
                sResult = GetRegistryValueString(sRegistryKeyName, sRegistryValueName);
            }
            return sResult;
        }

        /// <summary>
        /// Returns true only when an installed version is found, lies inside the section's allowed
        /// original-version range, and is strictly older than the catalogue Version. The out
        /// parameters hold the versions last compared, or empty strings when nothing was compared.
        /// </summary>
        public bool DoesApplicationRequireUpgrade(string sApplicationName, out string sInstalledVersion, out string sUpgradeVersion)
        {
            bool bResult = false;

            sInstalledVersion = "";
            sUpgradeVersion = "";
            Dictionary<string, string> dApplication = GetApplicationByName(sApplicationName);
            if (dApplication != null)
            {
                if (dApplication.Count > 0)
                {
                    sInstalledVersion = GetInstalledVersionForApplication(dApplication);
                    if ((sInstalledVersion.Length > 0) && (!DoesApplicationHaveVersionRestrictions(sApplicationName, sInstalledVersion)))
                    {
                        sUpgradeVersion = GetValue(dApplication, _KeyVersion);

                        if (!string.IsNullOrEmpty(sInstalledVersion))
                        {
                            bResult = IsUpgradeVersionNewerThanInstalledVersion(sUpgradeVersion, sInstalledVersion);
                        }
                    }
                    else
                    {
                        bResult = false;
                    }

                    // The alternate location is tried only when the primary location gave no
                    // version at all. A primary version that is current, or out of range, never
                    // falls through to the alternate.
                    if ((bResult == false) && (sInstalledVersion.Length < 1))
                    {
                        sInstalledVersion = GetInstalledVersionForApplication2(dApplication);
                        if ((sInstalledVersion.Length > 0) && (!DoesApplicationHaveVersionRestrictions(sApplicationName, sInstalledVersion)))
                        {
                            sUpgradeVersion = GetValue(dApplication, _KeyVersion);

                            if (!string.IsNullOrEmpty(sInstalledVersion))
                            {
                                bResult = IsUpgradeVersionNewerThanInstalledVersion(sUpgradeVersion, sInstalledVersion);
                            }
                        }
                        else
                        {
                            bResult = false;
                        }
                    }
                }
            }
            return bResult;
        }

        /// <summary>
        /// Returns true when the installed version lies outside the section's
        /// OriginalVersionMin/Max bounds, and both bounds are inclusive. A missing or unparsable
        /// bound is ignored, and an unparsable installed version counts as unrestricted. Example: a
        /// max of "2.0" is 2000000000000 and an installed "2.5" is 2000005000000, which exceeds it,
        /// so the result is true.
        /// </summary>
        public bool DoesApplicationHaveVersionRestrictions(string sApplicationName, string sInstalledVersion)
        {
            bool bResult = false;

            long iVersion = 0;
            if (ExtractBaseVersionNumber(sInstalledVersion, out iVersion))
            {
                Dictionary<string, string> dApplication = GetApplicationByName(sApplicationName);
                if (dApplication != null)
                {
                    if (dApplication.Count > 0)
                    {
                        string sOriginalVersionMax = GetValue(dApplication, _KeyOriginalVersionMax);
                        if (sOriginalVersionMax.Length > 0)
                        {
                            long iOriginalVersionMax = 0;
                            if ((ExtractBaseVersionNumber(sOriginalVersionMax, out iOriginalVersionMax)) && (iVersion > iOriginalVersionMax))
                            {
                                bResult = true;
                            }
                        }
                        string sOriginalVersionMin = GetValue(dApplication, _KeyOriginalVersionMin);
                        if (sOriginalVersionMin.Length > 0)
                        {
                            long iOriginalVersionMin = 0;
                            if ((ExtractBaseVersionNumber(sOriginalVersionMin, out iOriginalVersionMin)) && (iVersion < iOriginalVersionMin))
                            {
                                bResult = true;
                            }
                        }
                    }
                }
            }
            return bResult;
        }

        public bool ExtractBaseVersionNumber(string sFullVersionString, out long iVersion)
        {
            char[] chSeparator = { '.', ',', ':' };
            string[] sVersions = sFullVersionString.Split(chSeparator);
            string sTmp = "";
            int i = 0;
            while ((i < 3 ) && (i < sVersions.Count()))
            {
                // Each part is left-padded to six digits and joined. For example, "1.2.3" gives
                // "000001000002000003", which parses to 1000002000003, and "1.100" compares
                // below "2.0". Ordering is reliable while every part has at most six digits.
                sTmp += sVersions[i].PadLeft(6, '0');
                i++;
            }
            // Right-padding to eighteen digits makes a shorter string compare as if its missing parts
            // were zero. For example, "2" becomes "000002000000000000", the same as "2.0.0".
            while (sTmp.Length < 18)
            {
                sTmp += "0";
            }
            iVersion = 0;
            // Any non-digit part (for example "1.2b") makes the parse fail, and callers then treat
            // the version as not comparable. A value too long for long also fails here.
            if (long.TryParse(sTmp, out iVersion))
            {
                return true;
            }
            return  false;
        }

        /// <summary>
        /// The test is strictly greater, so equal versions give false, and so does either string
        /// failing to parse. Example: "1.10" (1000010000000) is newer than "1.9" (1000009000000),
        /// although a plain string comparison would rank them the other way.
        /// </summary>
        public bool IsUpgradeVersionNewerThanInstalledVersion(string sUpgradeVersion, string sInstalledVersion)
        {
            long iUpgradeVersion;
            long iInstalledVersion;
            if (ExtractBaseVersionNumber(sUpgradeVersion, out iUpgradeVersion))
            {
                if (ExtractBaseVersionNumber(sInstalledVersion, out iInstalledVersion))
                {
                    if (iUpgradeVersion > iInstalledVersion)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Reports a dependency only when the section exists and has a DependencyApplicationName
        /// entry. The required version is read from the same section.
        /// </summary>
        public bool DoesApplicationHaveADependencyApplication(string sApplicationName, out string sDependencyApplicationName, out string sDependencyApplicationVersion)
        {
            bool bResult = false;
            sDependencyApplicationName = "";
            sDependencyApplicationVersion = "";
            Dictionary<string, string> d = GetApplication(sApplicationName);
            if ((d != null) && (d.ContainsKey(_KeyDependencyApplicationName)))
            {
                sDependencyApplicationName = GetValue(d, _KeyDependencyApplicationName);
                sDependencyApplicationVersion = GetValue(d, _KeyDependencyApplicationVersion);
                bResult = true;
            }
            return bResult;
        }

        /// <summary>
        /// The result is keyed by each numbered entry's Application value and holds one chosen
        /// section dictionary per key.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> GetInfoOnAllInstalledApplications()
        {
            Dictionary<string, Dictionary<string, string>> dResult = new Dictionary<string, Dictionary<string, string>>();

            // The general section gives a count N, and entries are read from sections named with
            // the application key prefix followed by 1 to N. For example, a count of 3 reads the
            // prefix plus "1", "2" and "3". A missing or non-numeric count yields an empty result.
            string sNumber = GetValue(_GeneralSection, _KeyNumberOfApplication);

            int iCount = 0;
            if (int.TryParse(sNumber, out iCount))
            {
                for (int i = 1; i <= iCount; i++)
                {
                    string sApplicationKeyName = _KeyApplicationName + i.ToString();
                    string sApplication = GetValue(sApplicationKeyName, _KeyApplication);
                    if (!string.IsNullOrEmpty(sApplication))
                    {
                        // A group with two or more sections is narrowed to a single result entry.
                        // A group of one passes its only member straight through.
                        Dictionary<string, Dictionary<string, string>> dGroup = GetApplicationGroup(sApplication);
                        bool bGroupOK = (dGroup.Count > 1);
                        bool bGroupSelOK = false;
                        Dictionary<string, string> dGroupSel = null;
                        string sGroupSel = "";
                        foreach(string sKey in dGroup.Keys)
                        {
                            Dictionary<string, string> dDevice = dGroup[sKey];
                            string sDependencyApplication = "";
                            string sDependencyApplicationVersionRequired = "";
                            // A member with a dependency is skipped unless the dependency's
                            // section exists, has an installed version, and that version's base
                            // number equals the required one exactly. A newer dependency version
                            // therefore also causes the skip.
                            if (DoesApplicationHaveADependencyApplication(sKey, out sDependencyApplication, out sDependencyApplicationVersionRequired))
                            {
                                if(_sections.ContainsKey(sDependencyApplication))
                                {
                                    Dictionary<string, string> dApp = _sections[sDependencyApplication];
                                    string sInstalledVersion = GetInstalledVersionForApplication(dApp);
                                    if (sInstalledVersion.Length <= 0)
                                    {
                                        continue;
                                    }
                                    long iVersionRequired = 0;
                                    long iVersionInstalled = 0;
                                    if (!ExtractBaseVersionNumber(sDependencyApplicationVersionRequired, out iVersionRequired) ||
                                        !ExtractBaseVersionNumber(sInstalledVersion, out iVersionInstalled) ||
                                        iVersionRequired != iVersionInstalled)
                                    {
                                        continue;
                                    }
                                }
                                else
                                {
                                    // If the dependency name matches no section, a message is
                                    // printed and the member is left out.
                                    Console.WriteLine(sKey + " unmatched dependency on " + sDependencyApplication);
                                    continue;
                                }
                            }
                            // dGroupSel tracks the highest catalogue Version among the members
                            // that passed the dependency check, whether or not they are installed.
                            // When two versions tie, the earlier member is kept.
                            if (dGroupSel == null)
                            {
                                dGroupSel = dDevice;
                                sGroupSel = sKey;
                            }
                            else if (IsUpgradeVersionNewerThanInstalledVersion(GetValue(dDevice, _KeyVersion),
                                                                               GetValue(dGroupSel, _KeyVersion)))
                            {
                                    dGroupSel = dDevice;
                                    sGroupSel = sKey;
                            }
                            string sInstalledVersionTmp = "";
                            string sUpgradeVersionTmp = "";
                            // Only members with an installed version are tagged. InstalledVersion
                            // and RequiresUpgrade ("True" or "False") are written into the
                            // member's dictionary, so the JSON output carries them.
                            bool bRequiresUpgrade = DoesApplicationRequireUpgrade(sKey, out sInstalledVersionTmp, out sUpgradeVersionTmp);
                            if (!string.IsNullOrEmpty(sInstalledVersionTmp))
                            {
                                dDevice[_KeyInstalledVersion] = sInstalledVersionTmp;
                                dDevice[_KeyRequiresUpgrade] = bRequiresUpgrade.ToString();
                                // Inside a group, each member that needs an upgrade overwrites the
                                // result slot, so the last such member in key order wins. Outside
                                // a group, Add throws ArgumentException if an earlier numbered
                                // entry already added the same application name.
                                if (bGroupOK)
                                {
                                    if (bRequiresUpgrade)
                                    {
                                        dResult[sApplication] = dDevice;
                                        bGroupSelOK = true;
                                    }
                                }
                                else
                                {
                                    dResult.Add(sApplication, dDevice);
                                }
                            }
                        }
                        // When no group member needs an upgrade, the highest-version eligible
                        // member is stored, even if it carries no installed-version tags.
                        if (bGroupOK)
                        {
                            if (!bGroupSelOK)
                            {
                                if (dGroupSel != null)
                                {
                                    if (sGroupSel.Length > 0)
                                    {
                                        dResult.Add(sApplication, dGroupSel);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return dResult;
        }

        /// <summary>
        /// Serializes the map as a JSON object of objects keyed by application name. An empty file
        /// name returns false without writing. Errors from File.WriteAllText are not caught and
        /// reach the caller.
        /// </summary>
        public bool SaveInstalledApplicationsAsJSONToWESUApplicationDataFolder(Dictionary<string, Dictionary<string, string>> InstalledApplications, string sJSonFilename)
        {
            bool bResult = false;

            if (sJSonFilename != "")
            {
                string sJSON = JsonConvert.SerializeObject(InstalledApplications);
                File.WriteAllText(sJSonFilename, sJSON);
                bResult = true;
            }
            return bResult;
        }

        /// <summary>
        /// Only sections that hold an application-name entry are checked, so device sections and a
        /// null dictionary give an empty list. Each missing required field adds one message. A
        /// dependency name without a dependency version adds one more.
        /// </summary>
        public List<string> CheckThisApplicationInformation(string sApplicationName, Dictionary<string, string> theApplication)
        {
            List<string> lResult = new List<string>();

            if ((theApplication != null) && (theApplication.ContainsKey(_KeyApplicationName)))
            {
                if (!theApplication.ContainsKey("Date"))
                {
                    lResult.Add("Application " + sApplicationName + " missing \"Date\" field");
                }
                if (!theApplication.ContainsKey("DownloadURL"))
                {
                    lResult.Add("Application " + sApplicationName + " missing \"DownloadURL\" field");
                }
                if (!theApplication.ContainsKey("InfoURL"))
                {
                    lResult.Add("Application " + sApplicationName + " missing \"InfoURL\" field");
                }
                if (!theApplication.ContainsKey(_KeyVersion))
                {
                    lResult.Add("Application " + sApplicationName + " missing \"Version\" field");
                }
                if (!theApplication.ContainsKey(_KeyRegistryKeyName))
                {
                    lResult.Add("Application " + sApplicationName + " missing \"RegistryKeyName\" field");
                }
                if (!theApplication.ContainsKey(_KeyRegistryValueName))
                {
                    lResult.Add("Application " + sApplicationName + " missing \"RegistryValueName\" field");
                }
                if ((theApplication.ContainsKey(_KeyDependencyApplicationName)) && (!theApplication.ContainsKey(_KeyDependencyApplicationVersion)))
                {
                    lResult.Add("Application " + sApplicationName + " has DependencyApplicationName but missing \"DependencyApplicationVersion\" field");
                }
            }
            return lResult;
        }

        /// <summary>
        /// Sections are visited in case-insensitive name order, so the messages come out grouped by
        /// section in that order.
        /// </summary>
        public List<string> CheckAllApplicationInformation()
        {
            List<string> lResult = new List<string>();

            foreach (string sApp in _sections.Keys.OrderBy(x => x, StringComparer.InvariantCultureIgnoreCase))
            {
                List<string> lResultTmp = CheckThisApplicationInformation(sApp, _sections[sApp]);
                if (lResultTmp.Count() > 0)
                {
                    lResult.AddRange(lResultTmp);
                }
            }
            return lResult;
        }

        /// <summary>
        /// Applies only to sections that have a device-type entry. Name, Date, DownloadURL, InfoURL
        /// and Version are required, so a device can produce at most five messages.
        /// </summary>
        public List<string> CheckThisDeviceInformation(string sDeviceName, Dictionary<string, string> theDevice)
        {
            List<string> lResult = new List<string>();

            if ((theDevice != null) && (theDevice.ContainsKey(_KeyDeviceType)))
            {
                if (!theDevice.ContainsKey("Name"))
                {
                    lResult.Add("Device " + sDeviceName + " missing \"Name\" field");
                }
                if (!theDevice.ContainsKey("Date"))
                {
                    lResult.Add("Device " + sDeviceName + " missing \"Date\" field");
                }
                if (!theDevice.ContainsKey("DownloadURL"))
                {
                    lResult.Add("Device " + sDeviceName + " missing \"DownloadURL\" field");
                }
                if (!theDevice.ContainsKey("InfoURL"))
                {
                    lResult.Add("Device " + sDeviceName + " missing \"InfoURL\" field");
                }
                if (!theDevice.ContainsKey(_KeyVersion))
                {
                    lResult.Add("Device " + sDeviceName + " missing \"Version\" field");
                }
            }
            return lResult;
        }

        /// <summary>
        /// Walks the sections the same way as CheckAllApplicationInformation, but judges each one
        /// with CheckThisDeviceInformation, so only device sections can add messages.
        /// </summary>
        public List<string> CheckAllDeviceInformation()
        {
            List<string> lResult = new List<string>();

            foreach (string sDevice in _sections.Keys.OrderBy(x => x, StringComparer.InvariantCultureIgnoreCase))
            {
                List<string> lResultTmp = CheckThisDeviceInformation(sDevice, _sections[sDevice]);
                if (lResultTmp.Count() > 0)
                {
                    lResult.AddRange(lResultTmp);
                }
            }
            return lResult;
        }
    }

    public enum WESU_Type
    {
        WESU_Load_WESUFile,
        WESU_Generating_GeneralSection,
        WESU_Generating_SoftwareApplicationTypeSection,
        WESU_Generating_InstrumentFirmwareUpgradeSection
    }
}
