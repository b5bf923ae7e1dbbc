/*
 * Loads an INI-style text file from a named resource through the LOAD_RESOURCE_FILE native and
 * flattens it into one dictionary keyed by "[section]key" in lower case. Parsing runs once, in the
 * constructor. The typed getters then rebuild that combined key and return the caller's fallback
 * when the key is absent or its text fails to parse.
 */
using CitizenFX.Core;
using CitizenFX.Core.Native;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Config.Reader
{
    public class iniconfig
    {
        /// <summary>
        /// Holds every parsed value under its lower-cased "[section]key" name. Values keep their
        /// original case.
        /// </summary>
        Dictionary<string, string> dict = new Dictionary<string, string>();

        public iniconfig(string resourceName, string file)
        { Read(resourceName, file); }

        void Read(string resourceName, string file)
        {
            string contents = Function.Call<string>(Hash.LOAD_RESOURCE_FILE, resourceName, file);
            // A missing or empty file leaves the dictionary empty, so every getter returns its
            // fallback.
            if (contents == null || contents == "")
            {
                return;
            }
            using(StringReader reader = new StringReader(contents))
            {
                string line;
                // Keys that appear before any section header are stored under "[]", for example
                // "[]name".
                string currentRoot = "";
                while ((line = reader.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line.Length == 0) { continue; }
                    // Lines beginning with ';' are treated as comments and skipped.
                    if (!string.IsNullOrEmpty(";") && line.StartsWith(";")) { continue; }

                    if (line.StartsWith("[") && line.Contains("]"))
                    {
                        // Takes the text between the opening '[' and the first ']' and trims it,
                        // so "[ Vehicles ]" becomes the section "Vehicles".
                        currentRoot = line.Substring(1, line.IndexOf(']') - 1).Trim();
                    }
                    else if (line.Contains("="))
                    {
                        // The line is split at the first '=' only, so "url = a=b" gives the key
                        // "url" and the value "a=b".
                        string key = line.Substring(0, line.IndexOf('=')).Trim();
                        string value = line.Substring(line.IndexOf('=') + 1).Trim();
                        // Lower-casing here, together with the lower-casing in each getter, makes
                        // lookups case-insensitive.
                        string dictKey = string.Format("[{0}]{1}", currentRoot, key).ToLower();
                        if (dict.ContainsKey(dictKey))
                        {
                            // Because i is pre-incremented, a repeated key is stored with the
                            // suffix "-2", then "-3", and so on. The typed getters look up the
                            // exact key, so they only ever return the first occurrence.
                            int i = 1;
                            while (true)
                            {
                                string tempDictKey = string.Format("{0}-{1}", dictKey, ++i);
                                if (!dict.ContainsKey(tempDictKey))
                                {
                                    dict.Add(tempDictKey, value);
                                    break;
                                }
                            }
                        }
                        else
                        {
                            dict.Add(dictKey, value);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Collects the values of every key stored under the given section, including suffixed
        /// duplicates. The result is empty if the section has no keys.
        /// </summary>
        public List<string> GetSection(string section)
        {
            section = section.ToLower();
            List<string> list = new List<string>();
            foreach (KeyValuePair<string, string> kvp in dict)
            {
                // Matches on the "[section]" prefix, so the key names themselves are dropped from
                // the result.
                if (kvp.Key.StartsWith("[" + section + "]"))
                {
                    list.Add(kvp.Value);
                }
            }

            return list;
        }


        /// <summary>
        /// Returns the raw trimmed value, or fallBack if the key is not present.
        /// </summary>
        public string GetStringValue(string section, string key, string fallBack)
        {
            section = section.ToLower();
            key = key.ToLower();

            if (dict.ContainsKey("[" + section + "]" + key))
            {
                return dict["[" + section + "]" + key];
            }
            else return fallBack;
        }

        public double GetDoubleValue(string section, string key, double fallBack)
        {
            section = section.ToLower();
            key = key.ToLower();

            if (dict.ContainsKey("[" + section + "]" + key))
            {
                double val;
                // Read with a '.' decimal point whatever the culture of the machine running it.
                if (double.TryParse(dict["[" + section + "]" + key], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out val))
                {
                    return val;
                }
                else
                {
                    return fallBack;
                }
            }
            else return fallBack;
        }

        public float GetFloatValue(string section, string key, float fallBack)
        {
            section = section.ToLower();
            key = key.ToLower();

            if (dict.ContainsKey("[" + section + "]" + key))
            {
                float val;
                // Same parsing rules as GetDoubleValue: "1,234.5" reads as 1234.5 on any machine
                // culture.
                if (float.TryParse(dict["[" + section + "]" + key], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out val))
                {
                    return val;
                }
                else
                {
                    return fallBack;
                }
            }
            else return fallBack;
        }

        public int GetIntValue(string section, string key, int fallBack)
        {
            section = section.ToLower();
            key = key.ToLower();

            if (dict.ContainsKey("[" + section + "]" + key))
            {
                int val;
                // This overload does not pass a culture or number styles, so values such as
                // "1,000" or "2.5" fail and give fallBack.
                if (int.TryParse(dict["[" + section + "]" + key], out val))
                {
                    return val;
                }
                else
                {
                    return fallBack;
                }
            }
            else return fallBack;
        }

        public bool GetBoolValue(string section, string key, bool fallBack)
        {
            section = section.ToLower();
            key = key.ToLower();

            if (dict.ContainsKey("[" + section + "]" + key))
            {
                bool val;
                // bool.TryParse accepts only "true" or "false", in any letter case. Values such as
                // "1" or "yes" give fallBack.
                if (bool.TryParse(dict["[" + section + "]" + key], out val))
                {
                    return val;
                }
                else
                {
                    return fallBack;
                }
            }
            else return fallBack;
        }

    }
}
