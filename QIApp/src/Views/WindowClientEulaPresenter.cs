/*
 * Shows the client EULA as a modal window on the WPF dispatcher thread and returns true only when
 * the dialog closes with DialogResult true. The window is owned by and centered on the main window
 * when that window is visible, and it is brought forward once loaded. The call throws if cancelled
 * beforehand or if no WPF Application exists.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using QI.App.UI.Services;
using QI.App.UI.ViewModels;
using QI.Models.Shared.V1.ClientUpdates;

namespace QI.App.Views;

/// <summary>WPF modal EULA dialog.</summary>
public sealed class WindowClientEulaPresenter : IClientEulaPresenter
{
    public async Task<bool> PresentAsync(ClientEulaDisclosure terms, bool forUpdate, CancellationToken ct)
    {
        // Cancellation is checked only here; the token is not observed once the dialog is shown.
        ct.ThrowIfCancellationRequested();

        var app = System.Windows.Application.Current
            ?? throw new InvalidOperationException("EULA presentation requires WPF.");

        return await app.Dispatcher.InvokeAsync(() =>
        {
            var owner = app.MainWindow;
            var window = new ClientEulaWindow
            {
                DataContext = new ClientEulaDialogViewModel(terms, forUpdate),
                ShowInTaskbar = true,
            };
            window.Loaded += (_, _) => WindowForeground.BringForward(window);
            if (owner is not null && owner.IsVisible && !ReferenceEquals(owner, window))
            {
                window.Owner = owner;
                window.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            }

            // Closing without Accept yields false or null, and both map to false.
            return window.ShowDialog() == true;
        });
    }
}
