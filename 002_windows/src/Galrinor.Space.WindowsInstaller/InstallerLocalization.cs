using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;

namespace Galrinor.Space.WindowsInstaller
{
    /// <summary>
    /// Two fixed string tables. Text looks in the selected language, then in English, then returns
    /// the key itself. A missing translation therefore shows English, and an unknown key shows the
    /// raw key.
    /// </summary>
    internal sealed class InstallerLocalization
    {
        /// <summary>
        /// English is the fallback table, so every key the UI uses should exist here.
        /// "feedbackSent" contains a {0} placeholder and must be formatted with a reference value.
        /// </summary>
        private static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            { "windowTitle", "Galrinor CN Setup" },
            { "title", "Moving Galrinor CN IDE to its new home" },
            { "description", "The IDE installed as Galrinor CN is now Galrinor CN IDE. Setup installs it and keeps your settings, then installs Galrinor CN." },
            { "language", "Language" },
            { "languageZh", "简体中文" },
            { "languageEn", "English" },
            { "feedbackLink", "Send feedback" },
            { "progress", "Progress" },
            { "cancelInstallation", "Cancel" },
            { "retry", "Retry" },
            { "close", "Close" },
            { "installGalrinorInstead", "Install Galrinor CN instead" },
            { "replacementTitle", "Replace the existing installation" },
            { "replacementDescription", "The IDE could not be moved. Setup can replace the Galrinor CN installation in this folder with the new Galrinor CN; your IDE settings stay where they are." },
            { "replacementPath", "Installation folder" },
            { "replaceAndInstall", "Replace and install" },
            { "cancel", "Cancel" },
            { "downloadLatestIde", "Download the latest IDE" },
            { "preparing", "Preparing…" },
            { "downloading", "Downloading Galrinor CN IDE…" },
            { "verifying", "Verifying the download…" },
            { "verifyingTarget", "Checking the installed IDE…" },
            { "waitingForIdeInstaller", "Waiting for the IDE installer to finish…" },
            { "completing", "Finishing…" },
            { "cancelling", "Cancelling…" },
            { "oldIdePreserved", "Your existing IDE has been left as it was." },
            { "ambiguousIde", "More than one Galrinor CN IDE installation was found. Uninstall the ones you do not use and run Setup again." },
            { "identityInvalid", "The existing installation could not be verified." },
            { "targetOccupied", "The folder for Galrinor CN IDE is already in use by another program." },
            { "architectureUnsupported", "Galrinor CN IDE is not available for this computer's architecture." },
            { "artifactUnavailable", "Galrinor CN IDE could not be downloaded. Check your network connection and try again." },
            { "artifactInvalid", "The downloaded IDE installer failed verification." },
            { "ideInstallerFailed", "The IDE installer did not finish." },
            { "ideInstallerRunning", "Another IDE installer is still running. Wait for it to finish and try again." },
            { "healthCheckFailed", "The installation could not be checked after it finished." },
            { "legacyNameOccupied", "Another program is using the Galrinor CN name in this folder." },
            { "permissionDenied", "Setup does not have the permission it needs. Run it as the signed-in user and try again." },
            { "cancelled", "Setup was cancelled." },
            { "unexpectedFailure", "Setup stopped because of an unexpected error." },
            { "storageUnavailable", "Setup could not write to the disk. Free some space and try again." },
            { "replacementAfterMigration", "The IDE migration did not finish. Setup can replace the Galrinor CN installation in this folder instead." },
            { "replacementScopeMismatchSystem", "The existing installation is for all users. Run Setup for all users to replace it." },
            { "replacementScopeMismatchUser", "The existing installation is for the current user only. Run Setup for the current user to replace it." },
            { "replacementStateMismatch", "An earlier replacement of this folder was left unfinished by another version of Setup." },
            { "replacementRecovered", "An unfinished replacement was undone. Your previous installation is back in place." },
            { "replacementUnavailable", "The existing installation could not be replaced." },
            { "replacementVerificationFailed", "The files of the existing installation could not be verified." },
            { "replacementApplicationRunning", "Galrinor CN is still running. Close it and try again." },
            { "userUpdateFailed", "The Galrinor CN update did not finish. Start Galrinor CN to repair it, or reinstall it from the download page." },
            { "userUpdateNotInstalled", "The Galrinor CN update was not installed. The previous version is still in place." },
            { "feedbackWindowTitle", "Galrinor CN Setup feedback" },
            { "feedbackTitle", "Tell us what happened" },
            { "feedbackDescription", "Describe the problem you ran into during setup." },
            { "feedbackContentLabel", "What happened" },
            { "feedbackEmailLabel", "Email (optional)" },
            { "feedbackDiagnosticsNotice", "Setup logs and basic system information are sent with your feedback." },
            { "feedbackCancel", "Cancel" },
            { "feedbackSend", "Send" },
            { "feedbackSending", "Sending…" },
            { "feedbackSent", "Thank you. Your feedback was sent (reference {0})." },
            { "feedbackValidation", "Check the description and the email address." },
            { "feedbackNetwork", "The feedback could not be sent. Check your network connection and try again." },
            { "feedbackServer", "The feedback service is not available right now. Try again later." },
        };

        /// <summary>
        /// Keys should mirror the English table. A key missing here silently falls back to English.
        /// The language names are the same in both tables, so the selector items do not change with
        /// the language.
        /// </summary>
        private static readonly Dictionary<string, string> Chinese = new Dictionary<string, string>
        {
            { "windowTitle", "Galrinor CN 安装程序" },
            { "title", "正在迁移 Galrinor CN IDE" },
            { "description", "原名为 Galrinor CN 的 IDE 现已更名为 Galrinor CN IDE。安装程序将安装它并保留您的设置，然后安装 Galrinor CN。" },
            { "language", "语言" },
            { "languageZh", "简体中文" },
            { "languageEn", "English" },
            { "feedbackLink", "反馈问题" },
            { "progress", "进度" },
            { "cancelInstallation", "取消" },
            { "retry", "重试" },
            { "close", "关闭" },
            { "installGalrinorInstead", "改为安装 Galrinor CN" },
            { "replacementTitle", "替换现有安装" },
            { "replacementDescription", "IDE 未能迁移。安装程序可以用新的 Galrinor CN 替换此文件夹中的 Galrinor CN 安装，您的 IDE 设置保持不变。" },
            { "replacementPath", "安装文件夹" },
            { "replaceAndInstall", "替换并安装" },
            { "cancel", "取消" },
            { "downloadLatestIde", "下载最新版 IDE" },
            { "preparing", "正在准备…" },
            { "downloading", "正在下载 Galrinor CN IDE…" },
            { "verifying", "正在校验下载的文件…" },
            { "verifyingTarget", "正在检查已安装的 IDE…" },
            { "waitingForIdeInstaller", "正在等待 IDE 安装程序完成…" },
            { "completing", "即将完成…" },
            { "cancelling", "正在取消…" },
            { "oldIdePreserved", "原有 IDE 保持不变。" },
            { "ambiguousIde", "发现多个 Galrinor CN IDE 安装。请卸载不再使用的安装后重新运行安装程序。" },
            { "identityInvalid", "无法验证现有安装。" },
            { "targetOccupied", "Galrinor CN IDE 的安装文件夹已被其他程序占用。" },
            { "architectureUnsupported", "Galrinor CN IDE 不支持此电脑的架构。" },
            { "artifactUnavailable", "无法下载 Galrinor CN IDE。请检查网络连接后重试。" },
            { "artifactInvalid", "下载的 IDE 安装程序未通过校验。" },
            { "ideInstallerFailed", "IDE 安装程序未能完成。" },
            { "ideInstallerRunning", "另一个 IDE 安装程序仍在运行。请等待其完成后重试。" },
            { "healthCheckFailed", "安装完成后未能通过检查。" },
            { "legacyNameOccupied", "此文件夹中的 Galrinor CN 名称已被其他程序使用。" },
            { "permissionDenied", "安装程序缺少所需权限。请以当前登录用户身份运行后重试。" },
            { "cancelled", "安装已取消。" },
            { "unexpectedFailure", "安装程序因意外错误而停止。" },
            { "storageUnavailable", "安装程序无法写入磁盘。请释放空间后重试。" },
            { "replacementAfterMigration", "IDE 迁移未完成。安装程序可以改为替换此文件夹中的 Galrinor CN 安装。" },
            { "replacementScopeMismatchSystem", "现有安装面向所有用户。请以所有用户模式运行安装程序来替换它。" },
            { "replacementScopeMismatchUser", "现有安装仅面向当前用户。请以当前用户模式运行安装程序来替换它。" },
            { "replacementStateMismatch", "此前另一个版本的安装程序对此文件夹的替换尚未完成。" },
            { "replacementRecovered", "未完成的替换已撤销，原有安装已恢复。" },
            { "replacementUnavailable", "无法替换现有安装。" },
            { "replacementVerificationFailed", "无法验证现有安装的文件。" },
            { "replacementApplicationRunning", "Galrinor CN 仍在运行。请关闭后重试。" },
            { "userUpdateFailed", "Galrinor CN 更新未能完成。请启动 Galrinor CN 进行修复，或从下载页面重新安装。" },
            { "userUpdateNotInstalled", "Galrinor CN 更新未安装，原版本仍然可用。" },
            { "feedbackWindowTitle", "Galrinor CN 安装反馈" },
            { "feedbackTitle", "告诉我们发生了什么" },
            { "feedbackDescription", "请描述您在安装过程中遇到的问题。" },
            { "feedbackContentLabel", "问题描述" },
            { "feedbackEmailLabel", "邮箱（可选）" },
            { "feedbackDiagnosticsNotice", "安装日志和基本系统信息将随反馈一同发送。" },
            { "feedbackCancel", "取消" },
            { "feedbackSend", "发送" },
            { "feedbackSending", "正在发送…" },
            { "feedbackSent", "感谢您的反馈，已发送成功（编号 {0}）。" },
            { "feedbackValidation", "请检查问题描述和邮箱地址。" },
            { "feedbackNetwork", "反馈未能发送。请检查网络连接后重试。" },
            { "feedbackServer", "反馈服务暂时不可用，请稍后重试。" },
        };

        public InstallerLocalization()
        {
            // Any UI culture starting with "zh" (for example "zh-TW") selects the Chinese table.
            // Every other culture selects English.
            SetLanguage(CultureInfo.CurrentUICulture.Name);
        }

        public string Language { get; private set; }

        public void SetLanguage(string language)
        {
            // Only two values are ever stored, "zh-CN" or "en-US". A null language gives "en-US".
            Language = language != null && language.StartsWith("zh", StringComparison.OrdinalIgnoreCase) ? "zh-CN" : "en-US";
        }

        public string Text(string key)
        {
            string value;
            // A null key returns null through the final return.
            if (key != null && ((Language == "zh-CN" ? Chinese : English).TryGetValue(key, out value) || English.TryGetValue(key, out value)))
            {
                return value;
            }
            return key;
        }
    }

    internal static class InstallerLanguageSelector
    {
        /// <summary>
        /// Index 0 is Chinese and index 1 is English; this order must match the SelectedIndex
        /// mapping below. The handler is detached while items are rebuilt, because Clear and the
        /// SelectedIndex assignment raise SelectedIndexChanged and would otherwise call back into
        /// the handler. Removing a handler that was never attached is a no-op.
        /// </summary>
        public static void Apply(ComboBox selector, InstallerLocalization localization, EventHandler selectionChanged)
        {
            selector.SelectedIndexChanged -= selectionChanged;
            selector.Items.Clear();
            selector.Items.Add(localization.Text("languageZh"));
            selector.Items.Add(localization.Text("languageEn"));
            selector.SelectedIndex = localization.Language == "zh-CN" ? 0 : 1;
            selector.SelectedIndexChanged += selectionChanged;
        }
    }
}
