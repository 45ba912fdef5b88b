using System;

namespace Galrinor.Space.WindowsInstaller
{
    /// <summary>
    /// Turns full paths into the \\?\ form that Win32 file calls accept beyond MAX_PATH.
    /// </summary>
    internal static class ApplicationCopyFileSystem
    {
        /// <summary>
        /// The \\?\ form of a full path, which Windows opens as written: no MAX_PATH limit and no
        /// normalisation, so the path must already be absolute and free of . and .. segments.
        /// </summary>
        internal static String Extended(String path)
        {
            // Slashes are converted because Windows does not translate '/' in a \\?\ path. Null
            // becomes empty and is then rejected as not a full path.
            String windowsPath = (path ?? String.Empty).Replace('/', '\\');
            // An already-prefixed path is returned as given, without the relative-segment check
            // below.
            if (windowsPath.StartsWith(@"\\?\", StringComparison.Ordinal))
            {
                return windowsPath;
            }
            String prefixed;
            if (windowsPath.Length >= 3 && Char.IsLetter(windowsPath[0]) && windowsPath[1] == ':' && windowsPath[2] == '\\')
            {
                prefixed = @"\\?\" + windowsPath;
            }
            else if (windowsPath.StartsWith(@"\\", StringComparison.Ordinal) && windowsPath.Length > 2 && windowsPath[2] != '\\')
            {
                // \\server\share becomes \\?\UNC\server\share. A third leading backslash is
                // rejected instead.
                prefixed = @"\\?\UNC\" + windowsPath.Substring(2);
            }
            else
            {
                throw new ArgumentException("路径必须是完整路径。", "path");
            }
            // Checked on the unprefixed text, so "C:\a\..\b" fails here rather than reaching
            // Windows unnormalised.
            foreach (String segment in windowsPath.Split('\\'))
            {
                if (segment == "." || segment == "..")
                {
                    throw new ArgumentException("路径不能包含相对段。", "path");
                }
            }
            return prefixed;
        }
    }

    internal sealed class SandboxAccessFailure : Exception
    {
        internal SandboxAccessFailure(String reason)
            : base(reason)
        {
        }
    }
}
