/*
 * Loads the AnimalKingdom server assembly from the resources folder and tests two of its types by
 * reflection: an ini reader built over a temporary settings file, and GenUtil's static string
 * helpers. Before each reader is constructed, a new Engine registers resource t pointing at a
 * fresh temp folder. The reader then receives that resource name together with the file name. The
 * tests cover case-insensitive lookup, numbering of repeated keys, default values,
 * culture-independent decimals, and the GenUtil helpers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using CitizenFX.Core;
using Xunit;

namespace TelleRen.Tests
{
    /// <summary>The settings reader and GenUtil, as both servers compile them.</summary>
    public class SettingsTests
    {
        /// <summary>
        /// Static fields, so the assembly loads once for the whole test class; every reflection
        /// lookup below depends on it.
        /// </summary>
        static readonly Assembly server = Assembly.LoadFrom(Path.Combine(Hosts.Resources, "TelleRen-AnimalKingdom", "RenteRen.Server.net.dll"));
        static readonly Type genUtil = server.GetType("TelleRen.GenUtil");

        /// <summary>
        /// Passing null writes no file, which covers the missing-file case. The dynamic return lets
        /// tests call the reader's getters without compile-time types.
        /// </summary>
        static dynamic Ini(string text)
        {
            var dir = Directory.CreateTempSubdirectory().FullName;
            if (text != null) File.WriteAllText(Path.Combine(dir, "settings.ini"), text);
            // The Engine and its resource entry must exist before the reader is built. The lambda
            // ignores whatever the engine passes to its callback.
            var engine = new Engine(dir, _ => { });
            engine.Resources["t"] = new ResourceData { Name = "t", Folder = dir };
            return Activator.CreateInstance(server.GetType("Config.Reader.iniconfig"), "t", "settings.ini");
        }

        /// <summary>
        /// Invokes a public static GenUtil method by name and casts its result to string.
        /// </summary>
        static string Gen(string method, params object[] args) => (string)genUtil.GetMethod(method).Invoke(null, args);

        [Fact]
        public void SectionsAndKeysIgnoreCase_CommentsAndBlankLinesAreSkipped()
        {
            // Keys placed before any section fall under section "". Text after a closing bracket
            // is ignored. A value keeps everything after the first equals sign, and indented ;
            // lines still count as comments.
            var ini = Ini("top = 1\n; a comment\n\n[Settings]\n  Debug = TRUE\nName = a=b\n   ; indented = comment\n[Other] trailing\nx = 5\n");
            Assert.True(ini.GetBoolValue("settings", "DEBUG", false));
            Assert.Equal("a=b", ini.GetStringValue("SETTINGS", "name", ""));
            Assert.Equal(1, ini.GetIntValue("", "top", 0));
            Assert.Equal(5, ini.GetIntValue("other", "x", 0));
            // GetSection returns the section's values in file order, without their keys.
            Assert.Equal(new List<string> { "TRUE", "a=b" }, (List<string>)ini.GetSection("Settings"));
        }

        [Fact]
        public void RepeatedKeysKeepTheFirstAndNumberTheRestFromTwo()
        {
            // The second and third spawn lines become spawn-2 and spawn-3; the plain key keeps the
            // first value.
            var ini = Ini("[cars]\nspawn = a\nspawn = b\nspawn = c\n");
            Assert.Equal("a", ini.GetStringValue("cars", "spawn", ""));
            Assert.Equal("b", ini.GetStringValue("cars", "spawn-2", ""));
            Assert.Equal("c", ini.GetStringValue("cars", "spawn-3", ""));
            Assert.Equal(new List<string> { "a", "b", "c" }, (List<string>)ini.GetSection("CARS"));
        }

        [Fact]
        public void MissingAndUnparsableValuesGiveTheFallback()
        {
            // The values ten, x1.5 and yes all fail to parse, so each getter returns the default
            // it was given. With no file at all, the default is returned too.
            var ini = Ini("[s]\nn = ten\nf = x1.5\nb = yes\n");
            Assert.Equal(7, ini.GetIntValue("s", "n", 7));
            Assert.Equal(2.5f, ini.GetFloatValue("s", "f", 2.5f));
            Assert.Equal(3.5, ini.GetDoubleValue("s", "f", 3.5));
            Assert.False(ini.GetBoolValue("s", "b", false));
            Assert.Equal("fb", ini.GetStringValue("s", "missing", "fb"));
            Assert.Equal("fb", Ini(null).GetStringValue("s", "n", "fb"));
        }

        [Fact]
        public void DecimalsReadTheSameUnderACommaDecimalCulture()
        {
            var culture = CultureInfo.CurrentCulture;
            // Under de-DE a comma is the decimal separator, yet dot-decimal values must still read
            // correctly. The finally block restores the culture so other tests are not affected.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var ini = Ini("[themes]\nshackscale = 0.85\nfactor = 2.5\n");
                Assert.Equal(0.85f, ini.GetFloatValue("themes", "shackscale", 1f));
                Assert.Equal(2.5, ini.GetDoubleValue("themes", "factor", 1.0));
            }
            finally { CultureInfo.CurrentCulture = culture; }
        }

        [Fact]
        public void SyncAndDesyncRoundTripWithAnEightCharacterKey()
        {
            // Desync with the same eight-character key returns the original text; a different key
            // does not.
            string sealedText = Gen("Sync", "5678", "Ab3dEf7h");
            Assert.NotEqual("5678", sealedText);
            Assert.Equal("5678", Gen("Desync", sealedText, "Ab3dEf7h"));
            Assert.NotEqual("5678", Gen("Desync", sealedText, "Zz9yXx8w"));
        }

        [Fact]
        public void ParseValTakesTheMiddleFourAndAShortKeyGivesNothing()
        {
            // Ten characters give characters five to eight; seven characters give an empty string.
            Assert.Equal("5678", Gen("ParseVal", "1234567890"));
            Assert.Equal("", Gen("ParseVal", "1234567"));
        }
    }
}
