/*
 * Pairs an integer exit code with a message key. The key also becomes the exception's Message, and
 * an optional inner exception keeps the underlying cause for diagnostics.
 */
using System;

namespace Galrinor.Space.WindowsInstaller
{
    /// <summary>
    /// 以安装器退出码结束本次操作；MessageKey 为 InstallerLocalization 的键。
    /// </summary>
    internal sealed class InstallerFailureException : Exception
    {
        public InstallerFailureException(int exitCode, string messageKey)
            : this(exitCode, messageKey, null)
        {
        }

        public InstallerFailureException(int exitCode, string messageKey, Exception inner)
            : base(messageKey, inner)
        {
            ExitCode = exitCode;
            MessageKey = messageKey;
        }

        public int ExitCode { get; private set; }

        public string MessageKey { get; private set; }
    }
}
