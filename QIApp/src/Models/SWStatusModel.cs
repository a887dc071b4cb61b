using CommunityToolkit.Mvvm.ComponentModel;
using ZalnoRia.Core.WPF.Localization;

namespace QI.App.Models;

/// <summary>Where an app of the lists stands: catalogue state, download, install.</summary>
public enum SWPackageStatus
{
    None,
    UpToDate,
    UpdateToDownload,
    Downloading,
    DownloadError,
    DownloadToInstall,
    Installing,
    InstalledUpdateError,
    ServerError,
    ProcessesNotClosed,
    UserConfigError,
    UserConfigUpdated,
    NotCompatible,
    PreUpdateAvailable,
    PreUpdateProcessing,
    PreUpdateError,
    PostUpdateProcessing,
    Uninstalling,
    Uninstalled,
}

/// <summary>An app's status with its text, and the progress of a download or install under way.</summary>
public sealed partial class SWStatusModel : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    private SWPackageStatus _status;

    [ObservableProperty]
    private bool _showProgress;

    /// <summary>True while the progress has no known percentage (an indeterminate bar).</summary>
    [ObservableProperty]
    private bool _isProgressIndeterminate;

    [ObservableProperty]
    private double _percentage;

    public string StatusText => Status == SWPackageStatus.None ? string.Empty : Loc.Get($"Status.{Status}");

    /// <summary>Shows <paramref name="status"/> without progress.</summary>
    public void Set(SWPackageStatus status)
    {
        Status = status;
        ShowProgress = false;
    }

    /// <summary>Shows <paramref name="status"/> with a progress bar, indeterminate while <paramref name="percentage"/> is null.</summary>
    public void SetProgress(SWPackageStatus status, double? percentage)
    {
        Status = status;
        IsProgressIndeterminate = percentage is null;
        Percentage = percentage ?? 0;
        ShowProgress = true;
    }
}
