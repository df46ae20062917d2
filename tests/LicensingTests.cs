/*
 * Checks licence validation, the registry helpers, base-36 encoding and the update check. Licences
 * are built as XML strings and passed to LicenseInfo with one shared Hardware for the running
 * machine, whose request code decides whether a licence belongs to this computer. Each failing
 * licence breaks a single condition, so its status text shows which check rejected it. The update
 * test serves one canned HTTP reply from a local listener and reads what Updater parsed from it.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using velmenix.licensing;
using Xunit;

namespace QseTests
{
    public class LicensingTests
    {
        private const string App = "velmenix.qse";
        private static readonly Hardware Computer = new Hardware(App);

        /// <summary>
        /// Builds an unsigned licence for the given request code, issued 30 days before its expiry,
        /// with dates in LicenseInfo.DateFormat under the invariant culture so parsing does not
        /// depend on the machine's locale. Tests add a Signature element themselves where they need
        /// one.
        /// </summary>
        private static string Licence(string requestCode, DateTime expiry) =>
            "<License><Application>" + App + "</Application><Type>Trial</Type><Function>Full</Function>"
            + "<Stamp>T-1</Stamp><RequestCode>" + requestCode + "</RequestCode><UserName>Ann</UserName>"
            + "<Organization>Org</Organization><Email>ann@org.example</Email>"
            + "<IssueDate>" + expiry.AddDays(-30).ToString(LicenseInfo.DateFormat, CultureInfo.InvariantCulture) + "</IssueDate>"
            + "<ExpiryDate>" + expiry.ToString(LicenseInfo.DateFormat, CultureInfo.InvariantCulture) + "</ExpiryDate></License>";

        [Fact]
        public void NoLicence_IsNotFoundAndNotValid()
        {
            // No licence text is given, so no parsed file is kept.
            var license = new LicenseInfo(Computer, null, "", App, "");

            Assert.Equal("License file not found. ", license.status);
            Assert.False(license.valid);
            Assert.Null(license.existingLicenseFile);
        }

        [Fact]
        public void LicenceForAnotherComputer_Expired_Unreadable_OrNotSignedByTheServer_IsNotValid()
        {
            // Every licence except this one carries this machine's request code, and every one
            // except the expired one runs 30 days into the future, so each fails one check only.
            var other = new LicenseInfo(Computer, null, Licence("0000-0000-0000-0000-0000", DateTime.Now.AddDays(30)), App, "");
            var expired = new LicenseInfo(Computer, null, Licence(Computer.requestCode, DateTime.Now.AddDays(-1)), App, "");
            var unreadable = new LicenseInfo(Computer, null, "<License><ExpiryDate>soon", App, "");
            string current = Licence(Computer.requestCode, DateTime.Now.AddDays(30));
            var unsigned = new LicenseInfo(Computer, null, current, App, "");
            string signature;
            // A fresh 2048-bit key signs the same SignedData bytes with SHA-256, so the signature
            // is well formed but made by a key LicenseInfo does not accept.
            using (var otherKey = new RSACryptoServiceProvider(2048))
                signature = Convert.ToBase64String(otherKey.SignData(LicenseFile.Parse(current).SignedData(), "SHA256"));
            var signedByAnotherKey = new LicenseInfo(Computer, null,
                current.Replace("</License>", "<Signature>" + signature + "</Signature></License>"), App, "");

            Assert.False(other.valid);
            Assert.Equal("License is for another computer. ", other.status);
            // A licence for another computer is still parsed, so its fields stay readable.
            Assert.Equal("Ann", other.existingLicenseFile.UserName);
            Assert.False(expired.valid);
            Assert.Equal("License has expired. ", expired.status);
            Assert.Equal("0", expired.daysLeft);
            Assert.False(unreadable.valid);
            Assert.Equal("License file is not readable. ", unreadable.status);
            // Unreadable text still yields a LicenseFile, with Organization left empty.
            Assert.Equal("", unreadable.existingLicenseFile.Organization);
            Assert.False(unsigned.valid);
            Assert.Equal("License signature is not valid. ", unsigned.status);
            Assert.False(signedByAnotherKey.valid);
            Assert.Equal("License signature is not valid. ", signedByAnotherKey.status);
        }

        [Fact]
        public void Registry_ReadsBackWhatWasWritten_OrTheDefault()
        {
            // A unique key name per run keeps runs from sharing registry values; it lives under
            // HKCU\Software and the finally block deletes it.
            string path = "velmenix.qse.tests." + Guid.NewGuid().ToString("N");
            try
            {
                Assert.Equal("fallback", Stringer.RegRead(path, "WindowTop", "fallback"));
                Assert.Equal("", Stringer.RegReadInstallFolder(path));
                Stringer.RegWrite(path, "WindowTop", "123");
                Assert.Equal("123", Stringer.RegRead(path, "WindowTop", "fallback"));
            }
            finally
            {
                // Passing false means no exception if the key was never created.
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\" + path, false);
            }
        }

        [Fact]
        public void ToBase36_WritesDigitsThenLetters()
        {
            // Digits 0 to 9 come first, then uppercase A to Z, so 35 is "Z" and 36 rolls over to
            // "10".
            Assert.Equal("0", Compress.ToBase36(0, 36));
            Assert.Equal("Z", Compress.ToBase36(35, 36));
            Assert.Equal("10", Compress.ToBase36(36, 36));
            Assert.Equal("76JVGC554", Compress.ToBase36(20261215093000, 36));
        }

        /// <summary>
        /// Runs one update check against a local listener that answers the first request with the
        /// given reply, and returns the Updater so its parsed fields can be read.
        /// </summary>
        private static async Task<Updater> CheckAgainst(string reply)
        {
            // Binding port 0 lets the operating system pick a free port; stopping the probe at
            // once frees it for the HttpListener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            using (var server = new HttpListener())
            {
                server.Prefixes.Add("http://127.0.0.1:" + port + "/");
                server.Start();
                // Serves exactly one request, writing the reply as UTF-8 and closing the response
                // so the client's read ends.
                var answer = server.GetContextAsync().ContinueWith(t =>
                {
                    byte[] body = Encoding.UTF8.GetBytes(reply);
                    t.Result.Response.OutputStream.Write(body, 0, body.Length);
                    t.Result.Response.Close();
                });
                // The running version is 1.0.0, so 1.2.0 in a reply counts as newer.
                var updater = new Updater(App, "1.0.0", "http://127.0.0.1:" + port + "/versions.php",
                    new LicenseInfo(Computer, null, "", App, ""), "Revit 2024");
                await updater.CheckNewVersion();
                // Awaiting the serving task before leaving the using block keeps the listener
                // alive until the reply is sent and surfaces any error it raised.
                await answer;
                return updater;
            }
        }

        [Fact]
        public async Task UpdateCheck_ReadsANewerVersion_AndIgnoresAnIncompleteReply()
        {
            var found = await CheckAgainst("<update><status>Update available</status><latest>1.2.0</latest>"
                + "<download_url>http://127.0.0.1/qse.zip</download_url><hash>ab12</hash><size>2 MB</size></update>");
            // Status and version match the full reply, but without download_url, hash and size it
            // is not treated as an update.
            var incomplete = await CheckAgainst("<update><status>Update available</status><latest>1.2.0</latest></update>");

            Assert.True(found.newVersionExists);
            Assert.Equal("1.2.0", found.newVersion);
            Assert.Equal("http://127.0.0.1/qse.zip", found.downloadUrl);
            Assert.Equal("ab12", found.newHash);
            Assert.Equal("2 MB", found.fileSize);
            Assert.False(incomplete.newVersionExists);
        }
    }
}
