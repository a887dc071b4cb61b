/*
 * Ties a settings view model, taken from Tag, to each loaded and visible period of this control. A
 * visit begins when the control is shown, waits one render pass, runs the view model's post-render
 * step, and ends when the control is hidden or unloaded. A shared generation counter cancels a
 * pending step whose visit has already ended.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;

namespace QI.App.Views;

public partial class UpdateJobView : UserControl
{
    /// <summary>
    /// Incremented on every hide, unload and visit start, so an awaiting visit continues only if
    /// its captured value is still current.
    /// </summary>
    private long _visibilityGeneration;
    /// <summary>
    /// Non-null while a visit is open, which stops Loaded and IsVisibleChanged from both starting
    /// one.
    /// </summary>
    private UI.ViewModels.SettingsViewModel? _activeViewModel;

    public UpdateJobView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        IsVisibleChanged += OnIsVisibleChanged;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs eventArgs) => BeginAutomaticUpdateViewVisitAfterRender();

    private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs eventArgs)
    {
        if (!IsVisible)
        {
            _visibilityGeneration++;
            EndAutomaticUpdateViewVisit();
            return;
        }

        BeginAutomaticUpdateViewVisitAfterRender();
    }

    private async void BeginAutomaticUpdateViewVisitAfterRender()
    {
        if (!IsLoaded || !IsVisible || _activeViewModel is not null)
        {
            return;
        }

        if (Tag is not UI.ViewModels.SettingsViewModel viewModel)
        {
            return;
        }

        long generation = ++_visibilityGeneration;
        _activeViewModel = viewModel;
        viewModel.BeginAutomaticUpdateViewVisit();

        try
        {
            // Lets layout draw before the post-render step runs.
            await Dispatcher.Yield(DispatcherPriority.Render);

            if (generation == _visibilityGeneration && IsLoaded && IsVisible)
            {
                await viewModel.AutomaticUpdateViewRenderedAsync();
            }
        }
        catch (Exception exception)
        {
            // Exceptions are caught and logged here because no caller awaits this async void
            // method.
            viewModel.Logger.LogError(exception, "Scheduled-update Settings repair failed after the view rendered.");
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs eventArgs)
    {
        _visibilityGeneration++;
        EndAutomaticUpdateViewVisit();
    }

    private void EndAutomaticUpdateViewVisit()
    {
        UI.ViewModels.SettingsViewModel? viewModel = _activeViewModel;
        // Cleared first, so a second end call does nothing.
        _activeViewModel = null;

        if (viewModel is null)
        {
            return;
        }

        viewModel.EndAutomaticUpdateViewVisit();
    }
}
