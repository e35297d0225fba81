/*
 * Tests the translator singleton and Message formatting: switching languages with a fallback to
 * English, placeholders and text that depends on a count, markers for unknown keys, and coverage
 * of every key the sources use. Tests that change the language set it back to null in a finally
 * block, so the shared singleton carries no choice into later tests. The coverage test scans the
 * source tree itself and only works when run from below a folder containing src/Beet.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Beet;
using Beet.i18n;
using Beet.util;
using Xunit;

// Tests share singletons (translator, settings), so they run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Beet.Tests
{
    public class TranslatorTests
    {
        [Fact]
        public void ChosenLanguageIsUsedAndUnsupportedOnesFallBackToEnglish()
        {
            Translator translator = Translator.Instance;
            try
            {
                translator.Language = "de";
                Assert.Equal("de", translator.Language);
                Assert.Equal("Aktiv als Beet", Message.Format("Service.ActiveAs", "Beet"));

                translator.Language = "xx";
                // An unsupported code is not kept; the property then reports English.
                Assert.Equal("en", translator.Language);
                Assert.Equal("Active as Beet", Message.Format("Service.ActiveAs", "Beet"));
            }
            finally
            {
                translator.Language = null;
            }
        }

        [Fact]
        public void FormatFillsPlaceholdersAndPicksCountVariants()
        {
            Translator.Instance.Language = "en";
            try
            {
                Assert.Equal("Channel 11 (2.4 GHz)", Message.Format("Service.Channel", 11, "2.4"));
                Assert.Equal("Turns off in 1 minute.", Message.Format("AutoDeactivate.ShortInfo", 1));
                // The same key with 5 instead of 1 picks the plural text, and building a Message
                // and calling ToString gives what Format returns.
                Assert.Equal("Turns off in 5 minutes.", new Message("AutoDeactivate.ShortInfo", 5).ToString());
            }
            finally
            {
                Translator.Instance.Language = null;
            }
        }

        [Fact]
        public void UnknownKeysAreMarked()
        {
            Assert.Equal("#No.Such.Key#", Translator.Instance.Find("No.Such.Key"));
            // An empty key still gets the markers, giving just "##". Unlike Find, Lookup returns
            // null for a missing key.
            Assert.Equal("##", Translator.Instance.Find(""));
            Assert.Null(Translator.Instance.Lookup("No.Such.Key"));
        }

        [Fact]
        public void EveryKeyTheSourcesAskForIsTranslatedInEveryLanguage()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "src", "Beet")))
            {
                dir = Path.GetDirectoryName(dir);
            }
            // Captures the first string literal passed to these calls when it contains a dot and
            // does not end in one. For example, it captures "Service.ActiveAs" but not "Service."
            // or "Title".
            var literal = new Regex("(?:Message\\.Format|new Message|\\.Find|\\.Lookup|DisplaySystemMessage)\\s*\\(\\s*\"([^\"]+\\.[^\"]*[^\".])\"");
            // Keys composed at run time are invisible to the scan, so they are added by hand: each
            // failure constant prefixed with "Failure." and each PasswordStrength name prefixed
            // with "SettingsDialog.Password.".
            var keys = Directory.GetFiles(Path.Combine(dir, "src"), "*.cs", SearchOption.AllDirectories)
                .SelectMany(file => literal.Matches(File.ReadAllText(file)).Cast<Match>())
                .Select(match => match.Groups[1].Value)
                .Concat(new[] { "Service.Activating", "Service.RetryActivate" })
                .Concat(new[] { SubSystemFailure.Deactivated, SubSystemFailure.SystemNotAvailable,
                    SubSystemFailure.TurnedOff, SubSystemFailure.InvalidPassword, SubSystemFailure.InvalidSsid }
                    .Select(failure => "Failure." + failure))
                .Concat(Enum.GetNames(typeof(PasswordStrength)).Select(name => "SettingsDialog.Password." + name))
                .ToList();
            // Guards against an empty scan, which would let the loop below pass without checking
            // anything.
            Assert.Contains("SystemMessage.HotspotAppStarted", keys);

            Translator translator = Translator.Instance;
            try
            {
                foreach (string language in translator.SupportedLanguages)
                {
                    translator.Language = language;
                    foreach (string key in keys)
                    {
                        Assert.False(string.IsNullOrEmpty(translator.Lookup(key)), language + ":" + key);
                    }
                }
                // Also pins the supported list to exactly English and German, in that order.
                Assert.Equal(new[] { "en", "de" }, translator.SupportedLanguages);
            }
            finally
            {
                translator.Language = null;
            }
        }
    }
}
