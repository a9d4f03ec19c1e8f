/*
 * Keeps a static table of default strings, filled through Define, and a table of Norwegian
 * translations read from an embedded XML resource when the type is first used. Translate looks an
 * id up in the loaded table and falls back to the default when the entry is absent or blank. In
 * translate mode it instead returns the id followed by one marker per placeholder in the default.
 * GetTranslationDocument merges both tables into XML, and the date helpers use .NET standard
 * format strings under the current culture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

using VALMEBEX.Update.Common.Framework;

namespace VALMEBEX.Update.Shared.Framework.I18N
{
    public abstract class I18NPropertiesBase
    {
        #region Attributes

        /// <summary>
        /// Keyed by translation id; every id passed to Translate must be here, or the lookup throws
        /// KeyNotFoundException.
        /// </summary>
        private static readonly IDictionary<string, string> DefaultTranslations;
        private static readonly IDictionary<string, string> Translations;

        private readonly IClientRegistryProvider clientRegistryProvider = new ClientRegistryProvider();

        private bool forceTranslateMode;

        #endregion

        #region Methods

        /// <summary>
        /// Dictionary.Add throws ArgumentException if the key was already defined.
        /// </summary>
        protected static void Define(string key, string defaultValue)
        {
            DefaultTranslations.Add(key, defaultValue);
        }

        #endregion

        static I18NPropertiesBase()
        {
            DefaultTranslations = new Dictionary<string, string>();
            // A missing resource throws here, so the first use of the type fails with a
            // TypeInitializationException.
            Translations = LoadTranslations("no");
        }

        private bool IsInTranslateMode
        {
            // The forced flag takes precedence over the registry setting.
            get { return forceTranslateMode || clientRegistryProvider.IsInTranslateMode; }
        }

        internal void ForceTranslateModeForUnitTestPurposes()
        {
            forceTranslateMode = true;
        }

        #region I18N

        public string Translate(string id)
        {
            return IsInTranslateMode ? TranslateMode(id) : NormalMode(id);
        }

        private static string TranslateMode(string id)
        {
            var translation = id;
            var translationPattern = DefaultTranslations[id];
            // Stops at the first index absent from the pattern, e.g. id "Copy" with pattern "{0}
            // of {1}" gives "Copy [{0}] [{1}]".
            for (int index = 0; translationPattern.Contains("{" + index + "}"); index++)
            {
                translation += " [{" + index + "}]";
            }
            return translation;
        }

        private static string NormalMode(string id)
        {
            string translation = null;
            if (Translations.ContainsKey(id))
            {
                translation = Translations[id];
            }

            // Blank values, such as those from XML entries without a value element, count as
            // untranslated.
            if (string.IsNullOrWhiteSpace(translation))
            {
                translation = DefaultTranslations[id];
            }

            return translation;
        }

        private static IDictionary<string, string> LoadTranslations(string language)
        {
            var translations = new Dictionary<string, string>();

            string file = "translations-" + language + ".xml";
            // For language "no" this is the namespace followed by ".translations-no.xml".
            string resource = typeof(I18NPropertiesBase).Namespace + "." + file;
            Stream xmlStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource);
            if (xmlStream != null)
            {
                XDocument doc = XDocument.Load(xmlStream);
                foreach (XElement element in doc.Root.Elements("string"))
                {
                    string id = element.Element("id").Value;
                    string value = element.Element("value") != null ? element.Element("value").Value : string.Empty;

                    // A repeated id in the file makes Add throw.
                    translations.Add(id, value);
                }
                xmlStream.Close();
            }
            else
            {
                throw new InvalidOperationException(string.Format("Unable to locate translation file '{0}'.", file));
            }

            return translations;
        }

        public static XDocument GetTranslationDocument(string language)
        {
            var translations = LoadTranslations("no");
            var defaults = DefaultTranslations;
            XElement element = new XElement("translations");
            // Keys come from the defaults, so ids found only in the loaded file are dropped, and
            // ids without a translation get an empty value.
            foreach (var key in defaults.Keys.OrderBy(key => key))
            {
                string value;
                translations.TryGetValue(key, out value);
                string defaultValue = defaults[key];
                element.Add(new XElement("string", new XElement("id", key), new XElement("value", value ?? string.Empty), new XElement("default", defaultValue)));
            }
            var doc = new XDocument(element);
            return doc;
        }

        public IList<string> GetTranslationKeys()
        {
            return DefaultTranslations.Keys.ToList();
        }

        #endregion

        public string ShortDate(System.DateTime date)
        {
            return date.ToString("d");
        }

        public string ShortDateTime(System.DateTime dateTime)
        {
            return dateTime.ToString("g");
        }

        public string LongDate(System.DateTime date)
        {
            return date.ToString("D");
        }

        public string ShortDateLongTime(System.DateTime dateTime)
        {
            return dateTime.ToString("G");
        }

        public string FullDateTime(System.DateTime dateTime)
        {
            return dateTime.ToString("F");
        }

        public string ShortTime(System.DateTime dateTime)
        {
            return dateTime.ToString("t");
        }

        public string UserFriendlyDateTime(System.DateTime dateTime, IClock clock)
        {
            // Shows only the time for dates on the clock's current day, otherwise both date and
            // time.
            return clock.Today.Date == dateTime.Date ? ShortTime(dateTime) : ShortDateTime(dateTime);
        }
    }
}
