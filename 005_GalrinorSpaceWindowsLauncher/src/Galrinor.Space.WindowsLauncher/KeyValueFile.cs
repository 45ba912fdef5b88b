/*
 * Keeps a flat, case-insensitive key=value state file on disk. Read loads at most 1 MiB, decodes
 * it as strict UTF-8 and passes the text to Parse, which skips blank, comment and section lines
 * and lets later keys win. A missing file or directory reads as an empty dictionary with no
 * failure, and any other error is reported through the out parameters. WriteAtomically turns a
 * dictionary back into that format, writes it to a temporary file, flushes it to disk and then
 * swaps it into place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Galrinor.Space.WindowsLauncher {
internal static class KeyValueFile {
  /// <summary>
  /// Files larger than 1,048,576 bytes are refused with an exception, which Read reports as a
  /// failure.
  /// </summary>
  private const int MaximumBytes = 1024 * 1024;
  /// <summary>
  /// Writes no BOM, and throws on malformed bytes, so a corrupt file ends in Read's general catch
  /// with failed set rather than decoding to replacement characters.
  /// </summary>
  private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, true);

  public static Dictionary<string, string> Read(string path) {
    bool failed;
    Exception error;
    return Read(path, out failed, out error);
  }

  public static Dictionary<string, string> Read(string path, out bool failed) {
    Exception error;
    return Read(path, out failed, out error);
  }

  /// <summary>
  /// The result is always a case-insensitive dictionary, empty on any error. failed stays false
  /// when only the file or its directory is missing; any other exception, such as access denied,
  /// oversize or invalid UTF-8, sets failed and error.
  /// </summary>
  public static Dictionary<string, string> Read(string path, out bool failed, out Exception error) {
    failed = false;
    error = null;
    try {
      // Sharing ReadWrite and Delete lets the read proceed while another process holds the file
      // open, including one replacing it.
      using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
        if (stream.Length > MaximumBytes) throw new InvalidDataException("WINDOWS_LAUNCHER_STATE_TOO_LARGE");
        var bytes = new byte[stream.Length];
        int count = 0, read;
        while (count < bytes.Length && (read = stream.Read(bytes, count, bytes.Length - count)) > 0) count += read;
        return Parse(StrictUtf8.GetString(bytes, 0, count));
      }
    } catch (FileNotFoundException) {
    } catch (DirectoryNotFoundException) {
    } catch (Exception exception) {
      failed = true;
      error = exception;
    }
    return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
  }

  public static Dictionary<string, string> Parse(string text) {
    var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    // The decoder keeps a leading BOM as U+FEFF, which would otherwise become part of the first
    // key.
    if (text.Length > 0 && text[0] == '\uFEFF') text = text.Substring(1);
    using (var reader = new StringReader(text)) {
      string line;
      while ((line = reader.ReadLine()) != null) {
        string trimmed = line.Trim();
        if (trimmed.Length == 0 || trimmed[0] == '#' || trimmed[0] == ';' || trimmed[0] == '[') continue;
        int separator = trimmed.IndexOf('=');
        // Both a missing '=' (-1) and a leading '=' (0, as in "=x") are skipped.
        if (separator <= 0) continue;
        string key = trimmed.Substring(0, separator).Trim();
        string value = trimmed.Substring(separator + 1).Trim();
        // "mode = " gives an empty value and is dropped, so an empty value reads the same as an
        // absent key.
        if (key.Length == 0 || value.Length == 0) continue;
        // Removing first makes the last line's spelling of the key stick: "Mode=a" then "MODE=b"
        // leaves key "MODE" with value "b", whereas the indexer alone would keep "Mode".
        values.Remove(key);
        values[key] = value;
      }
    }
    return values;
  }

  public static void WriteAtomically(string path, IDictionary<string, string> values) {
    var builder = new StringBuilder();
    foreach (var item in values) {
      string key = item.Key == null ? "" : item.Key.Trim();
      // Rejects keys that Parse would split or skip: an '=' would move the separator, and a
      // leading #, ; or [ would make the line a comment or section. The check runs before any file
      // is touched.
      if (key.Length == 0 || key.IndexOfAny(new[] {'=', '\r', '\n'}) >= 0 || key[0] == '#' || key[0] == ';' || key[0] == '[')
        throw new ArgumentException("WINDOWS_LAUNCHER_STATE_KEY_INVALID", "values");
      // Null, blank or multi-line values are left out without an error, so they read back as
      // absent.
      if (String.IsNullOrWhiteSpace(item.Value) || item.Value.IndexOfAny(new[] {'\r', '\n'}) >= 0) continue;
      builder.Append(key).Append('=').Append(item.Value.Trim()).Append("\r\n");
    }
    string fullPath = Path.GetFullPath(path);
    Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
    // A random name in the target's own directory keeps the swap on one volume and keeps
    // concurrent writers apart; CreateNew throws rather than overwrite.
    string temporary = fullPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
    try {
      using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
        byte[] bytes = new UTF8Encoding(false).GetBytes(builder.ToString());
        stream.Write(bytes, 0, bytes.Length);
        // Forces the bytes to disk before the swap, so the file that takes the target's name
        // already holds its data.
        stream.Flush(true);
      }
      // Replace keeps no backup and ignores metadata errors; Move covers a first write.
      if (File.Exists(fullPath)) File.Replace(temporary, fullPath, null, true);
      else File.Move(temporary, fullPath);
    } finally {
      // After a successful swap the temporary file is gone; this only removes it when writing,
      // Replace or Move threw.
      if (File.Exists(temporary)) File.Delete(temporary);
    }
  }
}

}
