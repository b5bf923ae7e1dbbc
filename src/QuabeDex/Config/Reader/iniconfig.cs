/*
 * Reads an INI-style file from the resource once, through the LOAD_RESOURCE_FILE native in the
 * constructor, into one flat dictionary, then answers typed lookups from it. Lookups lowercase the
 * section and key the same way the reader does, so matching is case-insensitive. Each getter
 * returns the fallback when the key is absent or its text does not parse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using CitizenFX.Core;
using CitizenFX.Core.Native;
using static CitizenFX.Core.Native.API;

namespace Config.Reader
{
    public class iniconfig
    {
        /// <summary>
        /// Keys have the form "[section]name" in lowercase, while values keep their case; "OpenKey
        /// = 288" under "[Settings]" is stored as "[settings]openkey" → "288".
        /// </summary>
        Dictionary<string, string> dict = new Dictionary<string, string>();

        public iniconfig(string resourceName, string file)
        {
            Read(resourceName, file);
        }

        private void Read(string resourceName, string file)
        {
            string sf = Function.Call<string>(Hash.LOAD_RESOURCE_FILE, resourceName, file);
            if (sf != null && sf != "")
            {
                using (StringReader fileReader = new StringReader(sf))
                {
                    string text; 
                    // Current section name; lines before any header are stored under an empty
                    // section, as "[]name".
                    string k = "";
                    while ((text = fileReader.ReadLine()) != null)
                    {
                        #region Filter and clean
                        text = text.Trim();
                        if (text.Length == 0) { continue; }
                        // Lines starting with ';' are comments and are skipped.
                        if (!String.IsNullOrEmpty(";") && text.StartsWith(";")) { continue; }

                        if (text.StartsWith("[") && text.Contains("]"))
                        {
                            // The section is the trimmed text between the first character and the
                            // first ']', so "[ Settings ] x" gives "settings".
                            k = text.Substring(1, text.IndexOf(']')-1).Trim();
                        }
                        else if (text.Contains("="))
                        {
                            // Splitting at the first '=' lets values contain '=': "a=b=c" yields
                            // key "a", value "b=c". Lines with neither a header nor '=' are
                            // ignored.
                            string ky = text.Substring(0, text.IndexOf('=')).Trim();
                            string vl = text.Substring(text.IndexOf('=')+1).Trim();
                            string fk = $"[{k}]{ky}".ToLower();
                            // Repeated keys never overwrite: the second occurrence goes to
                            // "[s]k-2", the third to "[s]k-3", and so on, while the getters only
                            // read the first.
                            if (dict.ContainsKey(fk))
                            {
                                int ix = 1;
                                while (true)
                                {
                                    string sk = $"{fk}-{++ix}";
                                    if (!dict.ContainsKey(sk))
                                    {
                                        dict.Add(sk, vl);
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                dict.Add(fk, vl);
                            }
                        }
                        #endregion
                    }
                }
            }
        }

        public string GetStringValue(string section, string key, string fallBack)
        {
            section = section.ToLower();
            key = key.ToLower();
            if (dict.ContainsKey("[" + section + "]" + key)) { return dict["[" + section + "]" + key]; }
            else return fallBack;
        }

        public double GetDoubleValue(string section, string key, double fallBack)
        {
            section = section.ToLower();
            key = key.ToLower();
            if (dict.ContainsKey("[" + section + "]" + key))
            {
                // Invariant culture makes '.' the decimal separator, and AllowThousands accepts
                // "1,000.5".
                if (Double.TryParse(dict["[" + section + "]" + key], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double res)) { return res; }
                else { return fallBack; }
            }
            else return fallBack;
        }

        public float GetFloatValue(string section, string key, float fallBack)
        {
            section = section.ToLower();
            key = key.ToLower();
            if (dict.ContainsKey("[" + section + "]" + key))
            {
                if (float.TryParse(dict["[" + section + "]" + key], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out float res)) {  return res; }
                else { return fallBack; }
            }
            else return fallBack;
        }

        public int GetIntValue(string section, string key, int fallBack)
        {
            section = section.ToLower();
            key = key.ToLower();
            if (dict.ContainsKey("[" + section + "]" + key))
            {
                // Non-numeric text or a value outside the Int32 range returns the fallback.
                if (Int32.TryParse(dict["[" + section + "]" + key], out int res)) { return res; }
                else { return fallBack; }
            }
            else return fallBack;
        }

        public bool GetBoolValue(string section, string key, bool fallBack)
        {
            section = section.ToLower();
            key = key.ToLower();
            if (dict.ContainsKey("[" + section + "]" + key))
            {
                // Accepts only "true" or "false" in any letter case; values such as "1" or "yes"
                // return the fallback.
                if (Boolean.TryParse(dict["[" + section + "]" + key], out bool res)) { return res; }
                else { return fallBack; }
            }
            else return fallBack;
        }
    }
}
