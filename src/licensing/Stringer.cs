using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace velmenix.licensing
{
    /// <summary>
    /// Settings under HKCU\Software\&lt;path&gt;, and the encryption of the request checker.
    /// </summary>
    public class Stringer
    {
        public static string RegRead(string path, string name, string defaultValue)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\" + path))
                return key?.GetValue(name) is object value ? value.ToString() : defaultValue;
        }

        public static void RegWrite(string path, string name, string value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\" + path))
                key.SetValue(name, value ?? "");
        }

        /// <summary>The folder the installer recorded, or "" when none was.</summary>
        public static string RegReadInstallFolder(string path)
        {
            return RegRead(path, "InstallFolder", "");
        }

        /// <summary>AES with a key hashed from the phrase; the random IV leads the Base64 text.</summary>
        public static string Encrypt(string text, string phrase)
        {
            using (var aes = Aes.Create())
            using (var sha = SHA256.Create())
            {
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(phrase));
                aes.GenerateIV();
                using (var output = new MemoryStream())
                {
                    output.Write(aes.IV, 0, aes.IV.Length);
                    using (var crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        byte[] plain = Encoding.UTF8.GetBytes(text);
                        crypto.Write(plain, 0, plain.Length);
                    }
                    return Convert.ToBase64String(output.ToArray());
                }
            }
        }

        /// <summary>The phrase the request checker is encrypted with.</summary>
        public static string phraserREQ()
        {
            return "REQ|" + typeof(Stringer).Assembly.GetName().Name;
        }
    }
}
