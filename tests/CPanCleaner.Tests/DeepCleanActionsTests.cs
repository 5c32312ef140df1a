/*
 * Drives the deep clean actions page through its ExecuteCommand, with actions taken from
 * page.Actions and the VIP and confirmation callbacks replaced by delegates that record, refuse or
 * throw. The Windows commands cannot start on this machine, so the tests check the order of the
 * gates and the texts left behind. A modifying action asks VIP first and confirmation second, and
 * a refusal at either stops it. A read-only analysis asks neither and only passes the admin check.
 * After each run the page is no longer busy.
 */
using CPanCleaner.Models;
using CPanCleaner.Services;
using CPanCleaner.ViewModels;

namespace CPanCleaner.Tests;

public class DeepCleanActionsTests
{
    private static DeepCleanActionsViewModel CreatePage(TempDirectory temp, out RelayCommand execute)
    {
        // Each page logs under the test's own temp folder.
        var page = new DeepCleanActionsViewModel(new LogService(temp.Path));
        // The cast lets the tests await ExecuteAsync with the action as its parameter.
        execute = (RelayCommand)page.ExecuteCommand;
        return page;
    }

    [Fact]
    public async Task ConfirmedActionRunsItsWindowsCommandAndReportsWhyItFailedHere()
    {
        using var temp = new TempDirectory();
        var page = CreatePage(temp, out var execute);
        var cleanup = page.Actions.Single(a => a.Key == "StartComponentCleanup");
        DeepCleanActionItem? confirmed = null;
        // VIP is granted and the confirmation records which action it was asked about.
        page.RequireVipRequest = () => Task.FromResult(true);
        page.ConfirmActionRequest = a =>
        {
            confirmed = a;
            return true;
        };

        // Needs admin but modifies: no admin check stands in its way (it would throw here).
        await execute.ExecuteAsync(cleanup);

        // The confirmation was asked about the very action that was run.
        Assert.Same(cleanup, confirmed);
        // The start failure shows up in both the action's LastResult and the page's StatusText.
        Assert.StartsWith("无法启动：", cleanup.LastResult);
        Assert.Equal("清理组件存储 执行失败。", page.StatusText);
        // Both busy flags are cleared even though the run failed.
        Assert.False(cleanup.IsRunning || page.IsBusy);
    }

    [Fact]
    public async Task ReadOnlyAnalysisAsksNeitherVipNorConfirmationButNeedsTheAdminCheck()
    {
        using var temp = new TempDirectory();
        var page = CreatePage(temp, out var execute);
        // Single requires exactly one read-only action in the list.
        var analyse = page.Actions.Single(a => a.IsReadOnly);
        // Both callbacks throw, so reaching either one would fail the test with that exception.
        page.RequireVipRequest = () => throw new InvalidOperationException("VIP asked");
        page.ConfirmActionRequest = _ => throw new InvalidOperationException("confirmation asked");

        // The administrator check comes first; it reads the Windows token, which this machine lacks.
        await Assert.ThrowsAsync<PlatformNotSupportedException>(() => execute.ExecuteAsync(analyse));
        // The exception leaves the action's result at its initial text.
        Assert.Equal("尚未执行", analyse.LastResult);

        // With the admin check turned off, the analysis runs and fails to start, and no analysis
        // output is kept.
        analyse.RequiresAdmin = false;
        await execute.ExecuteAsync(analyse);

        Assert.Equal("分析失败", analyse.LastResult);
        Assert.StartsWith("分析失败。无法启动：", page.StatusText);
        Assert.False(page.HasAnalysisOutput);
    }

    [Fact]
    public async Task RefusedVipOrConfirmationRunsNothing()
    {
        using var temp = new TempDirectory();
        var page = CreatePage(temp, out var execute);
        var hibernate = page.Actions.Single(a => a.Key == "DisableHibernation");
        // Counts confirmation requests so the test can tell whether the VIP gate stopped the run
        // first.
        var confirmations = 0;
        page.ConfirmActionRequest = _ =>
        {
            confirmations++;
            return false;
        };

        // A refused VIP stops the run before any confirmation is asked.
        page.RequireVipRequest = () => Task.FromResult(false);
        await execute.ExecuteAsync(hibernate);
        Assert.Equal("系统深度瘦身是VIP权益，请开通后继续。", page.StatusText);
        Assert.Equal(0, confirmations);

        // With VIP granted the confirmation is asked once, and its refusal cancels the run.
        page.RequireVipRequest = () => Task.FromResult(true);
        await execute.ExecuteAsync(hibernate);
        Assert.Equal("已取消系统深度瘦身。", page.StatusText);
        Assert.Equal(1, confirmations);

        // Neither refusal ran the action, so its result is still the initial text.
        Assert.Equal("尚未执行", hibernate.LastResult);
        Assert.False(page.IsBusy);
    }
}
