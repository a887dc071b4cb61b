/*
 * Draws an apps-grid status cell from the current item's status model. While progress is shown, it
 * paints a progress track with bold status text above it; otherwise it draws an optional coloured
 * info icon followed by the status text. The cell subscribes to the model's PropertyChanged when
 * the data item changes and unsubscribes on change or detach. It refreshes tooltip, automation
 * name and visuals on every change. Indeterminate progress is animated by a timer that only
 * invalidates; the indicator position comes from the clock at render time.
 */
using System.Windows.Media;
using System.Windows.Threading;
using QI.App.Models;

namespace QI.App.Controls;

public sealed class AppsGridStatusCell : DrawnAppsGridCell
{
    /// <summary>
    /// Millisecond clock read on each render to place the indeterminate indicator. It is supplied
    /// by the constructor; the public one uses Environment.TickCount64.
    /// </summary>
    private readonly Func<long> _animationClock;
    private DispatcherTimer? _indeterminateTimer;
    private SWStatusModel? _status;

    protected override System.Windows.Automation.Peers.AutomationPeer OnCreateAutomationPeer() => new DrawnTextCellAutomationPeer(this);

    public AppsGridStatusCell()
        : this(static () => Environment.TickCount64)
    {
    }

    internal AppsGridStatusCell(Func<long> animationClock)
    {
        // A null clock is rejected at construction rather than failing on the first indeterminate
        // render.
        _animationClock = animationClock ?? throw new ArgumentNullException(nameof(animationClock));
    }

    protected override Size MeasureOverride(Size constraint) => new(Math.Min(200d, constraint.Width), Math.Min(40d, constraint.Height));

    protected override void OnDataItemChanged()
    {
        // The old model is unsubscribed before the new one is attached, so after the data item
        // changes the cell no longer reacts to the previous item's status.
        DetachStatus();
        _status = (DataContext as ISWInstallerViewModel)?.SWStatus;
        if (_status is not null)
            _status.PropertyChanged += OnStatusPropertyChanged;
        UpdateProgressAnimation();
        UpdateToolTip();
        UpdateAutomationName();
        base.OnDataItemChanged();
    }

    protected override void OnDataItemDetaching()
    {
        StopProgressAnimation();
        DetachStatus();
        base.OnDataItemDetaching();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        UpdateAutomationName();
        if (_status is null)
            return;

        if (_status.ShowProgress)
        {
            var foreground = TryFindResource("QI.Brush.Progress.Foreground") as Brush ?? Brushes.ForestGreen;
            var track = TryFindResource("QI.Brush.Progress.Track") as Brush ?? Brushes.LightGray;
            // The track is at most 6 px tall and sits at the bottom of the cell; the text gets the
            // space above it.
            var height = Math.Min(6d, Math.Max(0d, ActualHeight));
            var trackBounds = new Rect(0, Math.Max(0d, ActualHeight - height), Math.Max(0d, ActualWidth), height);
            drawingContext.DrawRoundedRectangle(track, null, trackBounds, 2, 2);
            if (_status.IsProgressIndeterminate)
            {
                var indicatorWidth = Math.Max(20d, trackBounds.Width * 0.3d);
                // One sweep every 1200 ms. Example: a track width of 100 gives an indicator of
                // max(20, 30) = 30; at clock 600, progress is 0.5 and left is 0.5 × 130 − 30 = 35.
                // At progress 0 the indicator starts fully left of the track, and near 1 it has
                // just passed the right edge. The clip hides whatever lies outside the track.
                var progress = (_animationClock() % 1200) / 1200d;
                var indicatorLeft = trackBounds.Left + progress * (trackBounds.Width + indicatorWidth) - indicatorWidth;

                drawingContext.PushClip(new RectangleGeometry(trackBounds, 2, 2));
                drawingContext.DrawRectangle(foreground, null, new Rect(indicatorLeft, trackBounds.Y, indicatorWidth, trackBounds.Height));
                drawingContext.Pop();
            }
            else
            {
                // Percentage is scaled from 0–100 and clamped, so 45 fills 45% of the track, while
                // values below 0 or above 100 draw an empty or full bar.
                drawingContext.DrawRoundedRectangle(foreground, null,
                    new Rect(trackBounds.X, trackBounds.Y, trackBounds.Width * Math.Clamp(_status.Percentage / 100d, 0d, 1d), trackBounds.Height),
                    2, 2);
            }
            DrawText(drawingContext, _status.StatusText, new Rect(5, 0, Math.Max(0, ActualWidth - 10), trackBounds.Top), foreground: Foreground, fontWeight: FontWeights.Bold, alignment: TextAlignment.Left);
            return;
        }

        var textLeft = 4d;
        if (StatusBrushes(_status.Status) is { } brushes)
        {
            // A 14 px icon, vertically centred and 3 px from the left; the text then starts at 22
            // instead of 4.
            var iconBounds = new Rect(3, Math.Max(0, (ActualHeight - 14) / 2), 14, 14);
            drawingContext.DrawEllipse(brushes.Background, null, new Point(iconBounds.Left + 7, iconBounds.Top + 7), 7, 7);
            DrawText(drawingContext, "i", iconBounds, Math.Max(9, FontSize - 2), FontWeights.Bold, brushes.Content);
            textLeft = 22d;
        }
        DrawText(drawingContext, _status.StatusText,
            new Rect(textLeft, 0, Math.Max(0, ActualWidth - textLeft - 3), ActualHeight));
    }

    private void OnStatusPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Events raised off the UI thread are re-queued at Render priority. Both paths compare the
        // sender with the current model, so an event from a model detached in the meantime is
        // ignored.
        if (Dispatcher.CheckAccess())
        {
            if (ReferenceEquals(sender, _status))
            {
                UpdateProgressAnimation();
                UpdateToolTip();
                UpdateAutomationName();
                InvalidateVisual();
            }
        }
        else
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
            {
                if (ReferenceEquals(sender, _status))
                {
                    UpdateProgressAnimation();
                    UpdateToolTip();
                    UpdateAutomationName();
                    InvalidateVisual();
                }
            });
        }
    }

    // Status-specific guidance. Only the server-error status carries an explanatory tooltip today; clear it otherwise.
    private void UpdateToolTip() => ToolTip = _status?.Status == SWPackageStatus.ServerError
        ? ResourceText("LStatus.ServerErrorTooltip", "QuickInstaller's server couldn't refresh this app's update info. This is usually temporary — it will keep retrying automatically.")
        : null;

    private void UpdateAutomationName() => SetRenderedAutomationName(_status?.StatusText ?? string.Empty);

    private void DetachStatus()
    {
        if (_status is not null)
        {
            _status.PropertyChanged -= OnStatusPropertyChanged;
            _status = null;
        }
        UpdateAutomationName();
    }

    private void UpdateProgressAnimation()
    {
        if (_status is not { ShowProgress: true, IsProgressIndeterminate: true })
        {
            StopProgressAnimation();
            return;
        }

        // The timer is created once and reused. Removing the handler before adding it keeps
        // exactly one subscription however often this runs. At 50 ms it repaints about 20 times a
        // second.
        _indeterminateTimer ??= new DispatcherTimer(DispatcherPriority.Render, Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(50)
        };
        _indeterminateTimer.Tick -= IndeterminateTimer_Tick;
        _indeterminateTimer.Tick += IndeterminateTimer_Tick;
        _indeterminateTimer.Start();
    }

    private void StopProgressAnimation()
    {
        if (_indeterminateTimer is null)
            return;

        _indeterminateTimer.Stop();
        _indeterminateTimer.Tick -= IndeterminateTimer_Tick;
    }

    private void IndeterminateTimer_Tick(object? sender, EventArgs e) => InvalidateVisual();

    /// <summary>
    /// Maps each status to the Error, Warning, Success or Information group and looks up that
    /// group's foreground and surface brushes. Missing brushes fall back to the cell's own
    /// Foreground and Background. Any unlisted status returns null, and no icon is drawn.
    /// </summary>
    private (Brush Background, Brush Content)? StatusBrushes(SWPackageStatus status)
    {
        var group = status switch
        {
            SWPackageStatus.ProcessesNotClosed or SWPackageStatus.DownloadError or SWPackageStatus.InstalledUpdateError
                or SWPackageStatus.ServerError or SWPackageStatus.DownloadToInstall or SWPackageStatus.UpdateToDownload => "Error",
            SWPackageStatus.UserConfigError or SWPackageStatus.UserConfigUpdated or SWPackageStatus.NotCompatible
                or SWPackageStatus.PreUpdateProcessing or SWPackageStatus.PreUpdateError => "Warning",
            SWPackageStatus.UpToDate or SWPackageStatus.Uninstalled => "Success",
            SWPackageStatus.Downloading or SWPackageStatus.Installing or SWPackageStatus.Uninstalling
                or SWPackageStatus.PreUpdateAvailable or SWPackageStatus.PostUpdateProcessing => "Information",
            _ => null
        };
        if (group is null)
            return null;

        return (
            TryFindResource($"QI.Brush.Status.{group}.Foreground") as Brush ?? Foreground,
            TryFindResource($"QI.Brush.Status.{group}.Surface") as Brush ?? Background
        );
    }
}
