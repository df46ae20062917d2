using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace velmenix.licensing
{
    /// <summary>
    /// Identifies this computer for one application: the request code is a hash of the machine
    /// name and the application name, so it stays the same across runs.
    /// </summary>
    public class Hardware
    {
        public string requestCode;

        public Hardware(string appName)
        {
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName.ToUpperInvariant() + "|" + appName));
                string hex = BitConverter.ToString(hash, 0, 10).Replace("-", "");
                requestCode = string.Join("-", Enumerable.Range(0, 5).Select(i => hex.Substring(i * 4, 4)));
            }
        }
    }
}
