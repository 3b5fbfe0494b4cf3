/*
 * Tests language switching. Setting the static C.LngId picks the text table that C.Instance
 * exposes as LanguageDataProvider, and Translate.GetValue reads from that table. Each test
 * restores the language in a finally block, so the next test in the serialized collection starts
 * from a known state. The last test walks up from the test binary's folder to the source tree,
 * scans the source for literal text keys, and checks that each key exists in the English table.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace CalvaVan.Tests
{
    /// <summary>
    /// C.LngId is static, so every test that sets it runs in this one collection.
    /// </summary>
    [CollectionDefinition("language", DisableParallelization = true)]
    public class LanguageCollection
    {
    }

    [Collection("language")]
    public class LanguageTests
    {
        /// <summary>
        /// Reads another language's table by switching C.LngId briefly. The finally block puts the
        /// previous id back even if the getter throws, so callers see no lasting change of
        /// language.
        /// </summary>
        private static Dictionary<string, string> Data(string lngId)
        {
            string saved = C.LngId;
            try
            {
                C.LngId = lngId;
                return C.Instance.LanguageDataProvider;
            }
            finally
            {
                C.LngId = saved;
            }
        }

        [Fact]
        public void SwitchingTheLanguageSwitchesTextsAndTellsBindings()
        {
            var changed = new List<string>();
            // C.Instance is shared, so this handler is detached in finally; otherwise it would
            // keep collecting notifications in later tests.
            PropertyChangedEventHandler handler = (s, e) => changed.Add(e.PropertyName);
            C.LngId = "en";
            C.Instance.PropertyChanged += handler;
            try
            {
                Assert.Equal("Inactive", Translate.GetValue("statusINACTIVE"));
                C.LngId = "de";
                Assert.Equal("Inaktiv", Translate.GetValue("statusINACTIVE"));
                C.LngId = "hu";
                Assert.Equal("Inaktív", Translate.GetValue("statusINACTIVE"));
                // Exactly two notifications are expected, one for en to de and one for de to hu.
                // The first assignment of "en" happens before the handler is attached, so it is
                // not counted.
                Assert.Equal(new[] { "LanguageDataProvider", "LanguageDataProvider" }, changed);
            }
            finally
            {
                C.Instance.PropertyChanged -= handler;
                C.LngId = "en";
            }
        }

        [Theory]
        [InlineData("fr")]
        [InlineData("EN")]
        [InlineData("")]
        [InlineData(null)]
        public void AnIdOutsideTheListLeavesTheLanguageUnchanged(string lngId)
        {
            var changed = new List<string>();
            PropertyChangedEventHandler handler = (s, e) => changed.Add(e.PropertyName);
            C.LngId = "de";
            C.Instance.PropertyChanged += handler;
            try
            {
                // Ids outside the supported set are ignored, including the wrong-case "EN", the
                // empty string and null. The id stays "de", the texts stay German and no
                // notification is raised.
                C.LngId = lngId;
                Assert.Equal("de", C.LngId);
                Assert.Equal("Inaktiv", Translate.GetValue("statusINACTIVE"));
                Assert.Empty(changed);
            }
            finally
            {
                C.Instance.PropertyChanged -= handler;
                C.LngId = "en";
            }
        }

        [Fact]
        public void AnUnknownKeyShowsTheConverterPlaceholder()
        {
            Assert.Equal("<???>", Translate.GetValue("noSuchKey"));
        }

        [Theory]
        [InlineData("de")]
        [InlineData("hu")]
        public void EveryLanguageHasTheKeysOfEnglish(string lngId)
        {
            Dictionary<string, string> texts = Data(lngId);
            // A key counts as missing when it is absent or maps to an empty string. Comparing
            // against an empty array makes a failure list the offending keys.
            Assert.Equal(new string[0], Data("en").Keys.Where(k => !texts.ContainsKey(k) || texts[k].Length == 0));
        }

        [Theory]
        [InlineData("en")]
        [InlineData("de")]
        [InlineData("hu")]
        public void TheVersionMessageTakesTheSupportedVersion(string lngId)
        {
            // The text is a format string. If a translation lacked the {0} placeholder, "v9.8.7"
            // would be dropped and the check would fail.
            Assert.Contains("v9.8.7", string.Format(Data(lngId)["msgNotSupportedVersion"], "v9.8.7"));
        }

        /// <summary>
        /// Scans src/*.cs for the literal keys passed to GetValue/GetBindingValue (registry reads
        /// excluded) and for the names PrioritySetupWindow2 turns into cbConnPriority keys.
        /// </summary>
        [Fact]
        public void EveryKeyTheCodeUsesHasData()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // If no ancestor folder holds the project file, dir eventually becomes null and
            // Path.Combine throws, which fails the test.
            while (!File.Exists(Path.Combine(dir, "src", "CalvaVan.csproj")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            }
            var keys = new HashSet<string>();
            foreach (string file in Directory.GetFiles(Path.Combine(dir, "src"), "*.cs"))
            {
                string source = File.ReadAllText(file);
                // Captures everything after GetValue( or GetBindingValue( up to the next
                // semicolon, so arguments that span lines are included. Calls preceded by
                // "regKey." are skipped.
                foreach (Match call in Regex.Matches(source, @"(?<!regKey\.)\bGet(Binding)?Value\(([^;]*)"))
                {
                    // Takes only plain literals made of word characters. The lookbehind skips
                    // $"..." strings, whose content is built at run time. For example,
                    // GetValue("statusWaitingForIP") yields statusWaitingForIP.
                    foreach (Match literal in Regex.Matches(call.Groups[2].Value, "(?<!\\$)\"(\\w+)\""))
                    {
                        keys.Add(literal.Groups[1].Value);
                    }
                }
                // Keys that are built at run time are rebuilt from AddPriority calls.
                // AddPriority(x, "MobileEthernetWifi") gives cbConnPriorityMobileEthernetWifi.
                if (source.Contains("$\"cbConnPriority{name}\""))
                {
                    foreach (Match name in Regex.Matches(source, "AddPriority\\(\\w+,\\s*\"(\\w+)\""))
                    {
                        keys.Add("cbConnPriority" + name.Groups[1].Value);
                    }
                }
            }
            // These asserts guard the scan itself. If the regexes stopped matching, keys would be
            // empty and the final check would pass with nothing tested.
            Assert.Contains("statusWaitingForIP", keys);
            Assert.Contains("cbConnPriorityMobileEthernetWifi", keys);
            Assert.Equal(new string[0], keys.Where(k => !Data("en").ContainsKey(k)));
        }
    }
}
