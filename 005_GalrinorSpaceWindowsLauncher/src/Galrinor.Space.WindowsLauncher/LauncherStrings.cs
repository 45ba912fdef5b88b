/*
 * Builds the launcher's UI text table from a properties file on disk, chosen by UI culture with an
 * en-US fallback, then fills missing keys from an embedded resource; Get returns the key itself
 * when no text exists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Galrinor.Space.WindowsLauncher {
internal sealed class LauncherStrings {
  private readonly IDictionary<string, string> values;

  private LauncherStrings(IDictionary<string, string> values) {
    this.values = values;
  }

  public static LauncherStrings Load(string launcherDirectory) {
    // A culture name starting with "zh", such as "zh-TW", maps to "zh-CN"; every other culture
    // uses "en-US".
    string languageTag = CultureInfo.CurrentUICulture.Name.StartsWith("zh", StringComparison.OrdinalIgnoreCase) ? "zh-CN" : "en-US";
    string externalPath = Path.Combine(launcherDirectory, "i18n", languageTag + ".properties");
    string fallbackPath = Path.Combine(launcherDirectory, "i18n", "en-US.properties");
    IDictionary<string, string> values = KeyValueFile.Read(externalPath);
    // The fallback is read only when the chosen file gives no entries, and is skipped when both
    // paths are the same.
    if (values.Count == 0 && !String.Equals(externalPath, fallbackPath, StringComparison.OrdinalIgnoreCase)) values = KeyValueFile.Read(fallbackPath);
    using (Stream embedded = typeof(LauncherStrings).Assembly.GetManifestResourceStream("Galrinor.Space.WindowsLauncher.i18n." + languageTag + ".properties")) {
      if (embedded != null) {
        using (StreamReader reader = new StreamReader(embedded, Encoding.UTF8, true)) {
          string line;
          while ((line = reader.ReadLine()) != null) {
            int separator = line.IndexOf('=');
            // Lines whose '=' is missing or at position 0, or that start with '#', are skipped.
            if (separator > 0 && !line.StartsWith("#", StringComparison.Ordinal)) {
              string key = line.Substring(0, separator).Trim();
              // Entries already read from disk win, so embedded text only fills absent keys.
              if (!values.ContainsKey(key)) values[key] = line.Substring(separator + 1).Trim();
            }
          }
        }
      }
    }
    return new LauncherStrings(values);
  }

  public string Get(string key) {
    string value;
    return values.TryGetValue(key, out value) ? value : key;
  }
}

}
