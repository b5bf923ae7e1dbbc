/*
 * Static helpers for the licence handshake: ParseVal cuts four characters from a key, Sync and
 * Desync encrypt to and decrypt from Base64 with DES, AskLicence queries an HTTP licence server,
 * and DesyncFix stops a resource. AlphaNumeric and AlphaIndex shift each character back by one
 * step.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using CitizenFX.Core.Native;
using static CitizenFX.Core.Native.API;

namespace TelleRen
{
    public class GenUtil
    {
        public static string ParseVal(string key)
        {
            try
            {
                // Characters at indexes 4 to 7; "1234567890" gives "5678", and a key shorter than
                // 8 characters throws and yields "".
                string mid = key.Substring(4, 4);
                return mid;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Shared by Sync and Desync and overwritten by each call.
        /// </summary>
        private static byte[] key = new byte[0];
        private static byte[] IV = new byte[] { 0x12, 0x34, 0x56, 0x78, 0x90, 0xab, 0xcd, 0xef };

        public static string Sync(string stringToEncrypt, string SEncryptionKey)
        {
            try
            {
                // DES requires an 8-byte key; any other length throws, and the catch returns the
                // exception message instead of ciphertext.
                key = Encoding.UTF8.GetBytes(SEncryptionKey);
                DESCryptoServiceProvider des = new DESCryptoServiceProvider();
                byte[] inputByteArray = Encoding.UTF8.GetBytes(stringToEncrypt);
                MemoryStream ms = new MemoryStream();
                CryptoStream cs = new CryptoStream(ms, des.CreateEncryptor(key, IV), CryptoStreamMode.Write);
                cs.Write(inputByteArray, 0, inputByteArray.Length);
                cs.FlushFinalBlock();
                // The ciphertext is returned as Base64 text.
                return Convert.ToBase64String(ms.ToArray());
            }
            catch (Exception e)
            {
                // Errors come back as a string rather than an exception.
                return e.Message;
            }
        }

        public static string Desync(string stringToDecrypt, string sEncryptionKey)
        {
            byte[] inputByteArray = new byte[stringToDecrypt.Length + 1];
            try
            {
                key = Encoding.UTF8.GetBytes(sEncryptionKey);
                DESCryptoServiceProvider des = new DESCryptoServiceProvider();
                inputByteArray = Convert.FromBase64String(stringToDecrypt);
                MemoryStream ms = new MemoryStream();
                CryptoStream cs = new CryptoStream(ms, des.CreateDecryptor(key, IV), CryptoStreamMode.Write);
                cs.Write(inputByteArray, 0, inputByteArray.Length);
                cs.FlushFinalBlock();
                Encoding encoding = Encoding.UTF8;
                return encoding.GetString(ms.ToArray());
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        //the licence server answers the key with an integer; refused or unreachable gives -1
        public static async Task<int> AskLicence(string server, string key)
        {
            try
            {
                using (HttpClient http = new HttpClient())
                {
                    // Sends a GET with the key URL-escaped as the key query parameter.
                    string answer = await http.GetStringAsync(server + "?key=" + Uri.EscapeDataString(key));
                    // A trimmed body that is not an integer also counts as a refusal.
                    return int.TryParse(answer.Trim(), out int r) ? r : -1;
                }
            }
            catch (Exception)
            {
                return -1;
            }
        }

        public static void DesyncFix(string rn)
        {
            API.StopResource(rn);
        }


        public static string AlphaNumeric(string v)
        {
            string nv = "";
            if (v.Length > 0)
            {
                foreach (var ch in v)
                {
                    if (IsNumeric(ch.ToString()))
                    {
                        // Each digit becomes itself minus one, so "3" gives "2" and "0" gives
                        // "-1".
                        nv += (int.Parse(ch.ToString()) - 1).ToString();
                    }
                    else
                    {
                        nv += AlphaIndex(ch.ToString());
                    }
                }
            }
            return nv;
        }

        public static bool IsNumeric(string val)
        {
            int n;
            return int.TryParse(val, out n);
        }

        public static string AlphaIndex(string ch)
        {
            string alpha = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ";
            // Returns the character one place earlier in the combined alphabet: "B" gives "A" and
            // "A" gives "z".
            return alpha.Substring(alpha.IndexOf(ch) - 1, 1);
        }
    }
}
