/*
 * Builds the launcher's UI string table from up to three sources. First comes the external i18n
 * file for the UI language (zh-CN for any culture starting with zh, en-US otherwise). The external
 * en-US file is used only if the first yields nothing. Finally, the embedded properties resource
 * for the same language fills any key still missing, and lookups that find nothing return the key
 * itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Galrinor.Space.WindowsLauncher
{
    /// <summary>
    /// Loads package-derived UI strings, with embedded fallback text.
    /// </summary>
    internal sealed class LauncherStrings
    {
        private readonly IDictionary<string, string> values;

        private LauncherStrings(IDictionary<string, string> values)
        {
            this.values = values;
        }

        public static LauncherStrings Load(string launcherDirectory)
        {
            string language = CultureInfo.CurrentUICulture.Name.StartsWith("zh",
                StringComparison.OrdinalIgnoreCase) ? "zh-CN" : "en-US";
            string localized = Path.Combine(launcherDirectory, "i18n", language + ".properties");
            string english = Path.Combine(launcherDirectory, "i18n", "en-US.properties");
            var values = KeyValueFile.Read(localized);
            // The English file is read only when the localized file gave no entries at all; a
            // partly filled localized file is not topped up from it.
            if (values.Count == 0 && !string.Equals(localized, english,
                    StringComparison.OrdinalIgnoreCase))
            {
                values = KeyValueFile.Read(english);
            }
            // The embedded resource is for the chosen language, not English, and it only fills
            // keys not already present, so the external files override it.
            using (var stream = typeof(LauncherStrings).Assembly.GetManifestResourceStream(
                "Galrinor.Space.WindowsLauncher.i18n." + language + ".properties"))
            {
                if (stream != null)
                {
                    using (var reader = new StreamReader(stream, Encoding.UTF8, true))
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            int division = line.IndexOf('=');
                            // Lines starting with '#' and lines with no '=' after the first
                            // character are skipped. For a repeated key, the first occurrence
                            // wins.
                            if (division > 0 && !line.StartsWith("#", StringComparison.Ordinal))
                            {
                                string key = line.Substring(0, division).Trim();
                                if (!values.ContainsKey(key))
                                {
                                    values[key] = line.Substring(division + 1).Trim();
                                }
                            }
                        }
                    }
                }
            }
            return new LauncherStrings(values);
        }

        /// <summary>
        /// Falling back to the key means a missing translation shows the key name instead of
        /// failing.
        /// </summary>
        public string Get(string key)
        {
            string value;
            return values.TryGetValue(key, out value) ? value : key;
        }
    }
}
