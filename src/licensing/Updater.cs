/*
 * Asks a server whether a newer build exists. GetLatestVersion posts the app name, version and
 * license details to versionUrl and parses an XML reply with status, latest, download_url, hash
 * and size elements, returning all five or an empty array on any gap or error. CheckNewVersion
 * copies them into the public fields and sets newVersionExists only when the status reads "Update
 * available". ExtractJsonValue reads a single value out of flat JSON text by key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using System.Net.Http;
using System.Xml.Linq;

namespace velmenix.licensing
{
    /// <summary>
    /// Callers must await CheckNewVersion before reading newVersion, downloadUrl, newHash or
    /// fileSize; otherwise they are still null.
    /// </summary>
    public class Updater
    {
        public string versionUrl;
        public string downloadUrl;
        public string appName;
        public string appVersion;
        public string newVersion;
        public string newHash;
        public string fileSize;
        public string postInfo;
        public bool newVersionExists;

        /// <summary>
        /// Supplies the status, stamp and function sent to the server, plus the user details when a
        /// license file exists.
        /// </summary>
        private LicenseInfo license;

        public Updater(string _appname, string _appversion, string _versionurl, LicenseInfo _license, string _postInfo)
        {
            appName = _appname;
            appVersion = _appversion;
            versionUrl = _versionurl;
            license = _license;
            postInfo = _postInfo;
        }

        public async Task CheckNewVersion()
        {
            string[] _versionInfo = await GetLatestVersion();

            // GetLatestVersion returns either zero or five entries, so indexes 1–4 are present
            // here; any other status leaves newVersionExists as it was.
            if (_versionInfo.Length > 0 && _versionInfo[0] == "Update available")
            {
                newVersionExists = true;
                newVersion = _versionInfo[1];
                downloadUrl = _versionInfo[2];
                newHash = _versionInfo[3];
                fileSize = _versionInfo[4];
            }
        }

        private async Task<string[]> GetLatestVersion()
        {
            using (HttpClient client = new HttpClient())
            {
                // Slower replies throw, land in the catch below and count as no update.
                client.Timeout = TimeSpan.FromSeconds(5);

                // A missing license file or a null postInfo is sent as empty strings.
                var postData = new Dictionary<string, string>
                {
                    { "appname", appName },
                    { "version", appVersion },
                    { "type", license.status },
                    { "stamp", license.stamp },
                    { "functionality", license.function },
                    { "fullname", license.existingLicenseFile != null ? license.existingLicenseFile.UserName : "" },
                    { "organization", license.existingLicenseFile != null ? license.existingLicenseFile.Organization : "" },
                    { "email", license.existingLicenseFile != null ? license.existingLicenseFile.Email : "" },
                    { "info", postInfo != null ? postInfo : "" },
                };

                try
                {
                    FormUrlEncodedContent content = new FormUrlEncodedContent(postData);
                    HttpResponseMessage response = await client.PostAsync(versionUrl, content);

                    Stream responseStream = await response.Content.ReadAsStreamAsync();

                    using (StreamReader reader = new StreamReader(responseStream))
                    {
                        // The body is read as a whole string and parsed; malformed XML throws and
                        // yields the empty array.
                        string responseXml = await response.Content.ReadAsStringAsync();

                        XDocument xmlDoc = XDocument.Parse(responseXml);

                        // Extract each field from the XML
                        string status = xmlDoc.Root.Element("status")?.Value;
                        string latestVersion = xmlDoc.Root.Element("latest")?.Value;
                        string downloadLink = xmlDoc.Root.Element("download_url")?.Value;
                        string fileHash = xmlDoc.Root.Element("hash")?.Value;
                        string fileSize = xmlDoc.Root.Element("size")?.Value;


                        // All five elements must be present and non-empty. For example, a reply
                        // without <hash> returns an empty array even if the status says an update
                        // exists.
                        if (!string.IsNullOrEmpty(status) && !string.IsNullOrEmpty(latestVersion) &&
                            !string.IsNullOrEmpty(downloadLink) && !string.IsNullOrEmpty(fileHash) &&
                            !string.IsNullOrEmpty(fileSize))
                        {
                            return new string[] { status, latestVersion, downloadLink, fileHash, fileSize };
                        }
                        else
                        {
                            return new string[] { };
                        }
                    }
                }
                catch
                {
                    return new string[] { };
                }
            }
        }

        /// <summary>
        /// Finds "\"key\":" and reads the value right after the colon. Example: {"a":"x","b":12}
        /// gives "x" for a and "12" for b. Returns null when the key is absent.
        /// </summary>
        private string ExtractJsonValue(string json, string key)
        {
            string searchKey = "\"" + key + "\":";
            int startIndex = json.IndexOf(searchKey);
            if (startIndex == -1)
                return null;

            startIndex += searchKey.Length;

            // A quoted value runs to the next quote character, so a value that contains a quote is
            // cut at it.
            if (json[startIndex] == '"')
            {
                int endIndex = json.IndexOf('\"', startIndex + 1);
                if (endIndex > startIndex)
                    return json.Substring(startIndex + 1, endIndex - startIndex - 1);
            }
            else
            {
                // An unquoted value ends at the next comma, closing brace or newline and is
                // trimmed.
                int endIndex = json.IndexOfAny(new char[] { ',', '}', '\n' }, startIndex);
                if (endIndex > startIndex)
                    return json.Substring(startIndex, endIndex - startIndex).Trim();
            }

            return null;
        }
    }
}
