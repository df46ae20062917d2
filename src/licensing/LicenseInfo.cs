using System;
using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace velmenix.licensing
{
    /// <summary>
    /// The details a licence carries. A licence is plain XML:
    /// <c>&lt;License&gt;&lt;Application/&gt;&lt;Type/&gt;&lt;Function/&gt;&lt;Stamp/&gt;&lt;RequestCode/&gt;
    /// &lt;UserName/&gt;&lt;Organization/&gt;&lt;Email/&gt;&lt;IssueDate/&gt;&lt;ExpiryDate/&gt;&lt;/License&gt;</c>,
    /// with both dates written as dd.MM.yyyy HH:mm:ss.
    /// </summary>
    public class LicenseFile
    {
        public string Application;
        public string Type;
        public string Function;
        public string Stamp;
        public string RequestCode;
        public string UserName;
        public string Organization;
        public string Email;
        public string IssueDate;
        public string ExpiryDate;

        public static LicenseFile Parse(string xml)
        {
            XElement root = XDocument.Parse(xml.Trim()).Root;
            if (root?.Name.LocalName != "License") throw new FormatException("The root element is not License.");
            string Read(string name) => root.Element(name)?.Value ?? "";
            return new LicenseFile
            {
                Application = Read("Application"),
                Type = Read("Type"),
                Function = Read("Function"),
                Stamp = Read("Stamp"),
                RequestCode = Read("RequestCode"),
                UserName = Read("UserName"),
                Organization = Read("Organization"),
                Email = Read("Email"),
                IssueDate = Read("IssueDate"),
                ExpiryDate = Read("ExpiryDate")
            };
        }
    }

    /// <summary>
    /// Reads a licence from its XML text, or else from the licence file, and checks it against
    /// this application, this computer's request code, its expiry date and the first-run stamp.
    /// </summary>
    public class LicenseInfo
    {
        public const string DateFormat = "dd.MM.yyyy HH:mm:ss";

        public Hardware PC;
        public string application;
        public DateTime Now;
        public string status;
        public string stamp;
        public string type;
        public string function;
        public string issueDate;
        public string expiryDate;
        public string daysLeft;
        public bool valid;
        public LicenseFile existingLicenseFile;

        public LicenseInfo(Hardware pc, string licenseFilePath, string xml, string appName, string prt)
        {
            PC = pc;
            application = appName;
            Now = DateTime.Now;

            string text = !string.IsNullOrWhiteSpace(xml) ? xml
                : !string.IsNullOrEmpty(licenseFilePath) && File.Exists(licenseFilePath) ? File.ReadAllText(licenseFilePath)
                : null;
            if (text == null)
            {
                status = "License file not found. ";
                return;
            }

            DateTime expiry;
            try
            {
                var file = LicenseFile.Parse(text);
                DateTime.ParseExact(file.IssueDate, DateFormat, CultureInfo.InvariantCulture);
                expiry = DateTime.ParseExact(file.ExpiryDate, DateFormat, CultureInfo.InvariantCulture);
                existingLicenseFile = file;
            }
            catch (Exception)
            {
                status = "License file is not readable. ";
                return;
            }

            stamp = existingLicenseFile.Stamp;
            type = existingLicenseFile.Type;
            function = existingLicenseFile.Function;
            issueDate = existingLicenseFile.IssueDate;
            expiryDate = existingLicenseFile.ExpiryDate;
            daysLeft = Math.Max(0, (expiry - Now).Days).ToString(CultureInfo.InvariantCulture);

            if (existingLicenseFile.Application != appName)
                status = "License is for another application. ";
            else if (existingLicenseFile.RequestCode != pc.requestCode)
                status = "License is for another computer. ";
            else if (!ClockAfterFirstRun(prt))
                status = "System clock is earlier than the first run. ";
            else if (expiry < Now)
                status = "License has expired. ";
            else
            {
                status = type + " license is valid. ";
                valid = true;
            }
        }

        /// <summary>
        /// The first-run stamp is the time yyyyMMddHHmmss written in base 36; no stamp yet passes.
        /// </summary>
        private bool ClockAfterFirstRun(string prt)
        {
            if (string.IsNullOrEmpty(prt)) return true;
            try
            {
                var firstRun = DateTime.ParseExact(Compress.FromBase36(prt, 36).ToString(CultureInfo.InvariantCulture),
                    "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                return Now >= firstRun;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
