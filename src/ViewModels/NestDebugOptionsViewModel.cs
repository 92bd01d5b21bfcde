/*
 * Drives a Prism dialog of debug options for one nest. Opening it requires a nest and accepts
 * optional recovery results, sets the title from the nest, and lets the nest close the dialog
 * through an event. Closing it unsubscribes and clears both references.
 */
using IDEA.TestExecutive.App.Properties;
using IDEA.UI.Wpf.ViewModels.Base;
using Prism.Common;
using Prism.Dialogs;
using System.Globalization;

namespace IDEA.TestExecutive.App.ViewModels;

public sealed class NestDebugOptionsViewModel : DialogViewModelBase
{
    public const string DialogName = "NestDebugOptions";

    public NestDebugOptionsViewModel()
        : base("Dialog", "")
    {
    }

    public TesterAsyncNestViewModel? Nest { get; private set; }

    public PanelResultsViewModel? Recovery { get; private set; }

    public override void OnDialogOpened(IDialogParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);

        // A missing or null "Nest" parameter stops the dialog from opening, while "Recovery" may
        // stay null.
        Nest = parameters.GetValue<TesterAsyncNestViewModel>("Nest")
            ?? throw new ArgumentException("A nest is required for debug options.", nameof(parameters));
        Recovery = parameters.GetValue<PanelResultsViewModel>("Recovery");

        Title = string.Format(CultureInfo.CurrentCulture, Resource.PanelDebugTitle, Nest.Nest);
        // The handler removed in OnDialogClosed keeps the nest from holding this dialog.
        Nest.DebugOptionsCloseRequested += CloseOptions;
        RaisePropertyChanged(nameof(Nest));
        RaisePropertyChanged(nameof(Recovery));
    }

    public override void OnDialogClosed()
    {
        if (Nest is not null)
            Nest.DebugOptionsCloseRequested -= CloseOptions;

        Nest = null;
        Recovery = null;
    }

    /// <summary>
    /// Closes with no button result when the nest requests it.
    /// </summary>
    private void CloseOptions() => Close(ButtonResult.None);
}
