/*
 * Loads a licence from XML text or a file, parses it into a LicenseFile and decides whether it is
 * valid for this application and computer. LicenseInfo's constructor does all the work. It picks
 * the text, parses it and both dates, and copies fields for display. Then it runs the checks in a
 * fixed order and stops at the first that fails. status holds the message, and valid is true only
 * when every check passes. The signature check rebuilds the signed bytes with SignedData and
 * verifies them against the fixed server key using RSA with SHA-256.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace velmenix.licensing
{
    /// <summary>
    /// The details a licence carries, as the licence server issues and signs it.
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
        public string Signature;

        /// <summary>
        /// Throws on malformed XML or on a root not named License. A missing child element reads as
        /// an empty string, so a partial licence still parses and fails only at later checks.
        /// </summary>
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
                ExpiryDate = Read("ExpiryDate"),
                Signature = Read("Signature")
            };
        }

        /// <summary>
        /// What the licence server signs: the field values in this order, one a line, in UTF-8.
        /// </summary>
        public byte[] SignedData() => Encoding.UTF8.GetBytes(string.Join("\n",
            Application, Type, Function, Stamp, RequestCode, UserName, Organization, Email, IssueDate, ExpiryDate));
    }

    /// <summary>
    /// Reads a licence that the licence server issued and signed, from its XML text (or from a licence
    /// file when a path is given), and checks it and the server's signature.
    /// </summary>
    public class LicenseInfo
    {
        /// <summary>
        /// Both dates must match this pattern exactly: two-digit day, two-digit month, four-digit
        /// year, then a 24-hour time, all parsed with the invariant culture.
        /// </summary>
        public const string DateFormat = "dd.MM.yyyy HH:mm:ss";

        /// <summary>
        /// The licence server's RSA public key (SHA-256 signatures); to be replaced by the server's own.
        /// </summary>
        public const string ServerPublicKey = "<RSAKeyValue><Modulus>3weST5+eONGaTti1uYZDjoAOjPUm7MZHKuAiTwEVyTYaZ1y8QMMCqGYXfU5qZXwOnRLEygFRNabw/glrdyH+ekcFoiUp7COpqYh2Z4n076+XzWfGyBJnpvisS6Ic8YOqAbk56IUtBRor1WeaZztf6cg+vG6AqXJ6Iuia+MqW6tn1YBTnO72YLDeK9NGxdDss2Pt04D7RcYp48hjfxNbpTXp9FVT8J1746BPUiuQVT8MTSGB7PODwDWByW5qmgwVuQ+buCvZAZqRO5784oBYaXbCvQJNCet4t6xt+C8ajB0nTOHiaDfWPVd5j21csvHiPz62KY7//1Vckjy84JIuMlQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        public Hardware PC;
        public string application;
        public DateTime Now;
        /// <summary>
        /// Always ends with a space. It holds the message of the first check that failed, or the
        /// success text.
        /// </summary>
        public string status;
        public string stamp;
        public string type;
        public string function;
        public string issueDate;
        public string expiryDate;
        /// <summary>
        /// Text, not a number; it stays null when the licence is missing or unreadable.
        /// </summary>
        public string daysLeft;
        public bool valid;
        /// <summary>
        /// Null only when no licence text was found; an unreadable licence gets an empty
        /// LicenseFile instead.
        /// </summary>
        public LicenseFile existingLicenseFile;

        public LicenseInfo(Hardware pc, string licenseFilePath, string xml, string appName, string prt)
        {
            PC = pc;
            application = appName;
            // Now is read once, so the expiry check, daysLeft and the clock check all compare
            // against the same instant.
            Now = DateTime.Now;

            // Text passed in takes priority over the file. The file is read only when xml is null
            // or whitespace and the path names an existing file.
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
                // The issue date is parsed only to reject a malformed value; the result is
                // discarded. existingLicenseFile is set only after both dates parse, so a bad date
                // is treated the same as bad XML.
                DateTime.ParseExact(file.IssueDate, DateFormat, CultureInfo.InvariantCulture);
                expiry = DateTime.ParseExact(file.ExpiryDate, DateFormat, CultureInfo.InvariantCulture);
                existingLicenseFile = file;
            }
            catch (Exception)
            {
                status = "License file is not readable. ";
                // An empty License element yields a LicenseFile whose fields are all empty
                // strings, so callers can read it without a null check after a failed read.
                existingLicenseFile = LicenseFile.Parse("<License/>");
                return;
            }

            stamp = existingLicenseFile.Stamp;
            type = existingLicenseFile.Type;
            function = existingLicenseFile.Function;
            issueDate = existingLicenseFile.IssueDate;
            expiryDate = existingLicenseFile.ExpiryDate;
            // For example, an expiry 10 days and 5 hours ahead gives "10". A past expiry gives a
            // negative span, which is clamped to "0".
            daysLeft = Math.Max(0, (expiry - Now).Days).ToString(CultureInfo.InvariantCulture);

            // Only the first failure is reported, in this order: application, request code, clock
            // against first run, expiry, then signature. Because the signature comes last, the
            // fields copied above may hold unverified values even when valid stays false.
            if (existingLicenseFile.Application != appName)
                status = "License is for another application. ";
            else if (existingLicenseFile.RequestCode != pc.requestCode)
                status = "License is for another computer. ";
            else if (!ClockAfterFirstRun(prt))
                status = "System clock is earlier than the first run. ";
            else if (expiry < Now)
                status = "License has expired. ";
            else if (!SignedByServer(existingLicenseFile))
                status = "License signature is not valid. ";
            else
            {
                status = type + " license is valid. ";
                valid = true;
            }
        }

        /// <summary>
        /// Returns false, and never throws, when the key, the Base64 signature or the verification
        /// fails. The Signature field is not part of the signed data. Changing any signed field, or
        /// the order in SignedData, makes verification fail.
        /// </summary>
        private static bool SignedByServer(LicenseFile file)
        {
            try
            {
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(ServerPublicKey);
                    return rsa.VerifyData(file.SignedData(), "SHA256", Convert.FromBase64String(file.Signature));
                }
            }
            catch (Exception)
            {
                return false;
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
                // The base-36 text must decode to a number whose decimal digits form exactly
                // yyyyMMddHHmmss, which is 14 digits. Fewer digits or an impossible time make
                // parsing throw, and the check then returns false. It also returns false when Now
                // is earlier than the first run.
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
