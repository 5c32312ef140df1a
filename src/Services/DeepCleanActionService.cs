/*
 * Lists a fixed set of Windows clean-up actions and runs one on request. ExecuteAsync splits the
 * action's CommandPreview into program and arguments. Actions that open a Windows screen go to the
 * shell, and the method returns at once. Other actions start hidden with both output streams
 * redirected and decoded in the console code page, and their exit code and output become a
 * DeepCleanActionResult. A failed start becomes a failed result, while cancellation propagates to
 * the caller.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using CPanCleaner.Models;

namespace CPanCleaner.Services;

/// <summary>
/// The system deep-clean actions. Each one is a Windows command or a Windows settings screen, and
/// its CommandPreview is exactly what runs, so the confirmation shows the real command.
/// </summary>
public sealed class DeepCleanActionService
{
    private readonly LogService _log;

    public DeepCleanActionService(LogService log)
    {
        _log = log;
    }

    /// <summary>
    /// Each call builds new items, so a caller may change its copies without affecting later calls.
    /// </summary>
    public IReadOnlyList<DeepCleanActionItem> GetActions() =>
    [
        new DeepCleanActionItem
        {
            // Of these five, only the DISM actions and powercfg need admin rights. Only
            // DiskCleanup and StorageSense go through the shell.
            Key = "AnalyzeComponentStore",
            Title = "分析组件存储",
            Description = "查看 WinSxS 组件存储的实际大小，以及是否建议清理。只读取，不修改系统。",
            RiskLevel = "安全",
            RequiresAdmin = true,
            IsReadOnly = true,
            ExpectedEffect = "得到组件存储报告，不释放空间",
            CommandPreview = "DISM /Online /Cleanup-Image /AnalyzeComponentStore"
        },
        new DeepCleanActionItem
        {
            Key = "StartComponentCleanup",
            Title = "清理组件存储",
            Description = "由 Windows 删除已被新版本取代的旧组件。清理后，已安装的更新无法再卸载。",
            RiskLevel = "中风险",
            RequiresAdmin = true,
            ExpectedEffect = "通常释放数百 MB 到数 GB",
            CommandPreview = "DISM /Online /Cleanup-Image /StartComponentCleanup"
        },
        new DeepCleanActionItem
        {
            Key = "DisableHibernation",
            Title = "关闭休眠",
            Description = "关闭休眠并删除 hiberfil.sys，同时关闭快速启动。可用 powercfg /hibernate on 重新开启。",
            RiskLevel = "低风险",
            RequiresAdmin = true,
            IsReversible = true,
            ExpectedEffect = "释放约为内存大小 40% 的空间",
            CommandPreview = "powercfg /hibernate off"
        },
        new DeepCleanActionItem
        {
            Key = "DiskCleanup",
            Title = "磁盘清理",
            Description = "打开 Windows 自带的磁盘清理，由你选择要删除的项目。",
            RiskLevel = "低风险",
            IsReversible = true,
            OpensSystemUi = true,
            ExpectedEffect = "视所选项目而定",
            CommandPreview = "cleanmgr /d C:"
        },
        new DeepCleanActionItem
        {
            Key = "StorageSense",
            Title = "存储感知",
            Description = "打开 Windows 设置中的存储感知，可让系统定期自动清理临时文件和回收站。",
            RiskLevel = "低风险",
            IsReversible = true,
            OpensSystemUi = true,
            ExpectedEffect = "按设置定期释放空间",
            CommandPreview = "ms-settings:storagesense"
        }
    ];

    /// <summary>
    /// Opens the action's screen through the shell, or runs its command and waits for it. A command
    /// succeeds only with exit code 0; Output holds what it wrote.
    /// </summary>
    public async Task<DeepCleanActionResult> ExecuteAsync(DeepCleanActionItem action, CancellationToken cancellationToken)
    {
        // The first space separates the program from the arguments. For example, "powercfg
        // /hibernate off" becomes "powercfg" and "/hibernate off", and "ms-settings:storagesense"
        // yields one part with empty arguments.
        var parts = action.CommandPreview.Split(' ', 2);
        var arguments = parts.Length > 1 ? parts[1] : string.Empty;
        _log.Info($"系统深度瘦身：{action.Title}（{action.CommandPreview}）");

        try
        {
            if (action.OpensSystemUi)
            {
                // Shell execution resolves the ms-settings: URI as well as cleanmgr. The returned
                // process is disposed at once and not awaited, so success means only that it
                // started.
                Process.Start(new ProcessStartInfo(parts[0], arguments) { UseShellExecute = true })?.Dispose();
                return new DeepCleanActionResult(true, "已打开" + action.Title);
            }

            // Console tools such as DISM write redirected output in the OEM code page.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // Registering the code-pages provider first is needed because .NET Core includes only
            // a few encodings by default, and most OEM code pages would fail to load.
            var encoding = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
            using var process = Process.Start(new ProcessStartInfo(parts[0], arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = encoding,
                StandardErrorEncoding = encoding
            })!;
            // Both streams are read concurrently before waiting for exit. Otherwise a child that
            // fills one redirected pipe could block while the parent waits.
            var output = process.StandardOutput.ReadToEndAsync(cancellationToken);
            var error = process.StandardError.ReadToEndAsync(cancellationToken);
            await process.WaitForExitAsync(cancellationToken);
            // Standard output is placed before standard error, and the combined text is trimmed.
            var text = (await output + await error).Trim();

            if (process.ExitCode == 0)
            {
                _log.Info($"{action.Title} 已完成。");
                // A read-only action such as the analysis reports "analysis complete" instead of
                // "done". Both results carry the command's output.
                return new DeepCleanActionResult(true, action.IsReadOnly ? "分析完成。" : "已完成。", text);
            }

            _log.Warn($"{action.Title} 失败，退出代码 {process.ExitCode}。");
            // A nonzero exit code is reported with its number, and the collected output is kept so
            // the user can see why it failed.
            return new DeepCleanActionResult(false, $"失败，退出代码 {process.ExitCode}", text);
        }
        catch (Win32Exception ex)
        {
            // Process.Start throws Win32Exception when the program cannot be found or launched,
            // for example when elevation is refused.
            _log.Error($"{action.Title} 无法启动：{ex.Message}");
            return new DeepCleanActionResult(false, "无法启动：" + ex.Message);
        }
    }
}
