/*
 * Drives user-guided recovery of panel result work held by the test manager service. The retry
 * command first retries pending preparation, then walks finished deliveries and panel runs, asking
 * the user through the injected confirm callback when a report outcome is uncertain or a finished
 * panel has no delivery. A closing handler refuses to close while unresolved work remains unless
 * the user agrees. Errors during retry are logged and shown through the alert callback.
 */
using System.ComponentModel;
using IDEA.TestExecutive.App.Properties;
using IDEA.TestExecutive.App.Services;
using Prism.Commands;
using Prism.Dialogs;
using Serilog;
using System.Globalization;

namespace IDEA.TestExecutive.App.ViewModels;

public sealed class PanelResultsViewModel
{
    private readonly TestManagerService _managers;
    private readonly Func<string, string, ButtonResult> _confirm;
    private readonly Action<string, string> _alert;

    public PanelResultsViewModel(
        TestManagerService managers,
        Func<string, string, ButtonResult> confirm,
        Action<string, string> alert)
    {
        _managers = managers ?? throw new ArgumentNullException(nameof(managers));
        _confirm = confirm ?? throw new ArgumentNullException(nameof(confirm));
        _alert = alert ?? throw new ArgumentNullException(nameof(alert));
        RetryCommand = new AsyncDelegateCommand(RetryAsync);
    }

    public AsyncDelegateCommand RetryCommand { get; }

    public async Task RetryAsync()
    {
        try
        {
            _managers.RetryFinishedTestPreparation();
            // Finished deliveries are resolved before panel runs, each awaited in turn, so one
            // exception stops the remaining items and lands in the catch.
            foreach (PanelResultDelivery delivery in _managers.FinishedDeliveries)
                await ResolveFinishedTestAsync(delivery);
            foreach (PanelApplicationRun run in _managers.PanelExecutions)
                await ResolvePanelAsync(run);
        }
        catch (Exception exception)
        {
            Log.Error(exception, "Could not resolve panel results");
            _alert(
                Resource.PanelResultsTitle,
                string.Format(
                    CultureInfo.CurrentCulture,
                    Resource.PanelRecoveryError,
                    exception.Message));
        }
    }

    private async Task ResolveFinishedTestAsync(
        PanelResultDelivery delivery)
    {
        // A complete delivery skips the report question and is retried directly; an incomplete one
        // is retried only if ResolveReportAsync returns true.
        if (!delivery.IsComplete && !await ResolveReportAsync(delivery))
            return;
        await _managers.RetryFinishedTestAsync(
            delivery.Upload.ExecutionId);
    }

    private async Task ResolvePanelAsync(PanelApplicationRun run)
    {
        // Unfinished runs, and runs whose delivery is already complete, need no action.
        if (!run.Finished || run.Delivery?.IsComplete == true)
            return;
        if (run.Delivery is null)
        {
            // A finished run with no delivery cannot be retried, so the user may only discard it.
            DiscardIncompletePanel(run);
            return;
        }
        if (!await ResolveReportAsync(run.Delivery))
            return;
        await _managers.RetryPanelAsync(run.Scan.ExecutionId);
    }

    private void DiscardIncompletePanel(PanelApplicationRun run)
    {
        if (_confirm(Resource.PanelIncompleteTitle, Resource.PanelIncompleteMessage) != ButtonResult.Yes) return;
        _managers.DiscardPanel(run.Scan.ExecutionId);
    }

    private async Task<bool> ResolveReportAsync(PanelResultDelivery delivery)
    {
        // Only an uncertain report with a recorded error needs the user's answer; otherwise the
        // caller proceeds.
        if (!delivery.ReportUncertain || delivery.Error is null)
            return true;

        var result = _confirm(Resource.PanelReportTitle, Resource.PanelReportMessage);
        // Any other answer, such as a cancelled dialog, stops this retry; Yes and No are passed on
        // as true and false.
        if (result != ButtonResult.Yes && result != ButtonResult.No)
            return false;
        await delivery.ResolveReportAsync(
            result == ButtonResult.Yes);
        return true;
    }

    public void OnClosing(CancelEventArgs args)
    {
        ArgumentNullException.ThrowIfNull(args);
        // A cancellation set by an earlier handler is kept without prompting.
        if (args.Cancel) return;
        try
        {
            args.Cancel = !CanClose();
        }
        catch (Exception exception)
        {
            // If the check throws, closing is cancelled so unresolved work is not dropped.
            args.Cancel = true;
            Log.Error(exception, "Could not confirm closing with unresolved panel work");
        }
    }

    private bool CanClose()
    {
        if (!_managers.HasUnresolvedPanels && !_managers.HasUnresolvedFinishedTests)
            return true;
        // While the manager is busy the user is only told and closing is refused; otherwise
        // closing needs a Yes.
        if (_managers.IsBusy)
        {
            _alert(
                Resource.PanelActiveTitle,
                Resource.PanelActiveMessage);
            return false;
        }

        return _confirm(Resource.PanelUnresolvedTitle, Resource.PanelCloseMessage) == ButtonResult.Yes;
    }
}
