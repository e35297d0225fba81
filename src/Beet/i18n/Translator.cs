/*
 * Serves localized UI strings from a tab-separated table that is loaded once into a process-wide
 * instance. The first access to Instance builds the translator under a lock. It chooses the table
 * path depending on whether it runs in the designer, then fills a dictionary keyed by language
 * code plus text key. Language checks the preferred or current-culture language against the
 * table's language columns. Find looks strings up with English, and then a marked key, as
 * fallbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Beet.i18n
{
    public sealed class Translator
    {
        private static NLog.Logger logger = NLog.LogManager.GetLogger("Translator");

        /// <summary>
        /// Volatile so the unlocked null check sees a fully assigned reference written by another
        /// thread.
        /// </summary>
        static volatile Translator instance;
        static object syncRoot = new Object();

        private ISet<string> supportedLanguages = new HashSet<string>();
        private Dictionary<string, string> resources = new Dictionary<string, string>();

        private string preferredLanguage = null;

        // private constructor because of Singleton pattern in use
        private Translator()
        {
        }

        public static Translator Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        // Rechecked inside the lock because another thread may have created the
                        // instance between the first check and acquiring the lock.
                        if (instance == null)
                        {
                            var translator = new Translator();

                            // it has to work both
                            // - in deployment mode
                            // - in dev mode in Visual Studio
                            // -> Different file locations
                            if (System.ComponentModel.LicenseManager.UsageMode == System.ComponentModel.LicenseUsageMode.Designtime)
                            {
                                // we are in VisualStudio
                                String baseDirectory = AppDomain.CurrentDomain.GetAssemblies()
                                    .Where(assembly => assembly.CodeBase.EndsWith(".exe")).Select(assembly => System.IO.Path.GetDirectoryName(assembly.CodeBase.Replace("file:///", ""))).FirstOrDefault();
                                // In designer mode the folder is that of the first loaded assembly
                                // whose code base ends in .exe.
                                translator.Init(baseDirectory + System.IO.Path.DirectorySeparatorChar + "i18n.txt");
                            }
                            else
                            {
                                // true deployment, resource file in same directory as executable
                                translator.Init(System.AppDomain.CurrentDomain.BaseDirectory + System.IO.Path.DirectorySeparatorChar + Beet.Properties.Resources.i18n);
                            }

                            // Published only after Init has finished, so no thread sees a
                            // half-loaded table.
                            instance = translator;
                        }
                    }
                }

                return instance;
            }
        }

        public ICollection<String> SupportedLanguages
        {
            get
            {
                return supportedLanguages;
            }
        }

        public String DefaultLanguage
        {
            get
            {
                return "en";
            }
        }

        public String Language
        {
            get
            {
                // Example: with no preferred language and a culture of de, while the table only
                // has en and fr columns, this yields en.
                String lang = preferredLanguage != null ? preferredLanguage :
                    System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
                if (!SupportedLanguages.Contains(lang))
                {
                    lang = DefaultLanguage;
                }
                return lang;
            }

            set
            {
                preferredLanguage = value;
            }
        }

        public String Find(String key)
        {
            if (String.IsNullOrEmpty(key))
            {
                // A null or empty key returns ## without any lookup.
                return "#" + key + "#";
            }

            String value = Lookup(key, Language);
            if (value == null)
            {
                // untranslated strings referenced in the application code would lead to odd-looking UI texts.
                // default them with English instead, by all means better than showing the internal key.
                value = Lookup(key, DefaultLanguage);
            }

            return value != null ? value : "#" + key + "#";
        }

        public String Lookup(String key)
        {
            // Unlike Find, returns null when the current language lacks the key, with no English
            // or marked fallback.
            return Lookup(key, Language);
        }

        private String Lookup(String key, String languageCode)
        {
            String value;
            // Entries are stored as language, colon, key, e.g. en:Service.Inactive.
            if (!resources.TryGetValue(languageCode + ":" + key, out value))
            {
                return null;
            }
            return value;
        }

        private void Init(String filename)
        {
            try
            {
                var tsvParser = new CsvHelper.CsvParser(new System.IO.StreamReader(filename));
                using (var csvReader = new CsvHelper.CsvReader(tsvParser))
                {
                    csvReader.Configuration.Delimiter = "\t";

                    // The header row is read first; its fields from index 2 on are language codes,
                    // column 0 is the key. Each later Read loads one row.
                    csvReader.Read();
                    csvReader.ReadHeader();

                    var languages = csvReader.Context.HeaderRecord;
                    while (csvReader.Read())
                    {
                        var id = csvReader.GetField<String>(0);

                        // Column 1 is skipped. A repeated key in the same language makes
                        // Dictionary.Add throw ArgumentException, which the catch below does not
                        // handle.
                        for (int i = 2; i < languages.Length; ++i)
                        {
                            resources.Add(languages[i] + ":" + id, csvReader.GetField(i));
                        }
                    }

                    for (int i = 2; i < languages.Length; ++i)
                    {
                        supportedLanguages.Add(languages[i]);
                    }
                }
            }
            catch (System.IO.FileNotFoundException e)
            {
                // When the file is missing, both collections stay empty, so Language always yields
                // en and Find returns the marked key.
                logger.ErrorException("cannot find language resource file", e);
            }
        }
    }
}
