using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using QI.App.Logic.AppCataloguing;
using QI.App.Models;
using QI.App.Web;
using QI.PrivilegedOperations;

namespace QI.App.UI.ViewModels;

/// <summary>
/// The catalogue, one category at a time, loaded in batches as the user scrolls. At most
/// <see cref="MaxLoadedApps"/> apps stay loaded: the earliest are let go, and a first row loads them again.
/// The import popup shows, checked for installing, the apps a file lists or those installed here.
/// </summary>
public sealed partial class BrowseAppsViewModel : AppsViewModelBase, IBrowseAppsViewModel
{
    internal const int BatchSize = 50;
    internal const int MaxLoadedApps = 500;

    /// <summary>The catalogue index of the first and after the last loaded app.</summary>
    private int _firstIndex;
    private int _nextIndex;
    private bool _hasMore = true;
    private bool _isLoadingBatch;
    /// <summary>Counts category changes, so that a batch of an earlier category is dropped.</summary>
    private int _generation;
    private BrowseEarlierResultsRow? _earlierResultsRow;

    [ObservableProperty]
    private SWCategoryModel? _selectedCategory;

    [ObservableProperty]
    private bool _isImportPopupOpen;

    /// <summary>True while every row shows its second line of details.</summary>
    [ObservableProperty]
    private bool _isExtraDetailsVisible;

    /// <summary>True when the last batch could not be loaded.</summary>
    [ObservableProperty]
    private bool _hasLoadFailed;

    public BrowseAppsViewModel(CatalogueClient catalogue, IPrivilegedHostHandoffClient privilegedHost, ILogger<BrowseAppsViewModel> logger)
        : base(catalogue, privilegedHost, logger)
    {
        LoadEarlierResultsCommand = new AsyncRelayCommand(LoadEarlierResultsAsync);
        InstallCheckedCommand = new AsyncRelayCommand(InstallCheckedAsync);
    }

    /// <summary>The categories the view declares.</summary>
    public List<SWCategoryModel> Categories { get; set; } = [];

    public ObservableCollection<SWPackageViewModel> Apps { get; } = [];

    public IAsyncRelayCommand LoadEarlierResultsCommand { get; }

    ICommand IBrowseAppsViewModel.LoadEarlierResultsCommand => LoadEarlierResultsCommand;

    public IAsyncRelayCommand InstallCheckedCommand { get; }

    /// <summary>
    /// Selects the category shown before, as one of the view's new items, or else the first one,
    /// which loads its first batch.
    /// </summary>
    public void InitViewCategories()
        => SelectedCategory = Categories.FirstOrDefault(category => category.SoftwareCategoryId == SelectedCategory?.SoftwareCategoryId)
            ?? Categories.FirstOrDefault();

    /// <summary>Loads the next batch of the category, unless one is loading or the category has no more.</summary>
    public void RequestNextBatch()
    {
        if (!_isLoadingBatch && _hasMore && SelectedCategory is not null)
            _ = LoadNextBatchAsync();
    }

    partial void OnSelectedCategoryChanged(SWCategoryModel? oldValue, SWCategoryModel? newValue)
    {
        // The same category from a view made anew keeps what is loaded.
        if (oldValue is not null && oldValue.SoftwareCategoryId == newValue?.SoftwareCategoryId)
            return;
        _generation++;
        Apps.Clear();
        _earlierResultsRow = null;
        _firstIndex = _nextIndex = 0;
        _hasMore = true;
        _isLoadingBatch = false;
        RequestNextBatch();
    }

    partial void OnIsExtraDetailsVisibleChanged(bool value)
    {
        foreach (var app in Apps)
            app.IsExtraDetailsVisible = value;
    }

    private async Task LoadNextBatchAsync()
    {
        var generation = _generation;
        _isLoadingBatch = true;
        try
        {
            var batch = await Catalogue.GetPageAsync(SelectedCategory!.SoftwareCategoryId, _nextIndex, BatchSize, CancellationToken.None);
            if (generation != _generation)
                return;
            HasLoadFailed = false;
            foreach (var entry in batch)
                Apps.Add(CreateRow(entry));
            _nextIndex += batch.Count;
            _hasMore = batch.Count == BatchSize;

            var excess = Apps.Count - (_earlierResultsRow is null ? 0 : 1) - MaxLoadedApps;
            if (excess > 0)
            {
                _earlierResultsRow ??= InsertEarlierResultsRow();
                for (var i = 0; i < excess; i++)
                    Apps.RemoveAt(1);
                _firstIndex += excess;
            }
        }
        catch (Exception exception) when (IsServiceFailure(exception))
        {
            Logger.LogWarning(exception, "The catalogue's apps from {Index} could not be loaded.", _nextIndex);
            if (generation == _generation)
                HasLoadFailed = true;
        }
        finally
        {
            if (generation == _generation)
                _isLoadingBatch = false;
        }
    }

    private async Task LoadEarlierResultsAsync()
    {
        if (_earlierResultsRow is not { IsLoading: false } row)
            return;
        var generation = _generation;
        var take = Math.Min(BatchSize, _firstIndex);
        row.IsLoading = true;
        row.HasFailed = false;
        try
        {
            var batch = await Catalogue.GetPageAsync(SelectedCategory!.SoftwareCategoryId, _firstIndex - take, take, CancellationToken.None);
            if (generation != _generation)
                return;
            for (var i = 0; i < batch.Count; i++)
                Apps.Insert(1 + i, CreateRow(batch[i]));
            _firstIndex -= take;
            for (; Apps.Count - 1 > MaxLoadedApps; _nextIndex--, _hasMore = true)
                Apps.RemoveAt(Apps.Count - 1);
            if (_firstIndex == 0)
            {
                Apps.Remove(row);
                _earlierResultsRow = null;
            }
        }
        catch (Exception exception) when (IsServiceFailure(exception))
        {
            Logger.LogWarning(exception, "The catalogue's apps before {Index} could not be loaded.", _firstIndex);
            row.HasFailed = true;
        }
        finally
        {
            row.IsLoading = false;
        }
    }

    /// <summary>Shows, checked, the catalogue's apps whose ids a text file lists one a line.</summary>
    [RelayCommand]
    private async Task ImportFromFileAsync()
    {
        IsImportPopupOpen = false;
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Text (*.txt)|*.txt|All files|*.*" };
        if (dialog.ShowDialog() != true)
            return;
        var ids = File.ReadLines(dialog.FileName).Select(line => line.Trim()).Where(line => line.Length > 0).ToList();
        await ShowImportedAsync(async () =>
        {
            var entries = new List<CatalogueEntry>();
            foreach (var id in ids)
            {
                if (await Catalogue.GetAppAsync(id, CancellationToken.None) is { } entry)
                    entries.Add(entry);
            }
            return entries;
        });
    }

    /// <summary>Shows, checked, the catalogue's apps that are installed on this machine.</summary>
    [RelayCommand]
    private async Task ImportFromInstalledAppsAsync()
    {
        IsImportPopupOpen = false;
        await ShowImportedAsync(async () =>
        {
            var installed = await Task.Run(InstalledAppsRegistry.Read);
            var catalogue = await Catalogue.GetAllAsync(CancellationToken.None);
            return [.. installed.Select(app => CatalogueMatcher.Match(app, catalogue)).OfType<CatalogueEntry>().DistinctBy(entry => entry.Id)];
        });
    }

    /// <summary>Leaves the category and lists the imported apps instead, checked.</summary>
    private async Task ShowImportedAsync(Func<Task<IReadOnlyList<CatalogueEntry>>> loadAsync)
    {
        SelectedCategory = null;
        var generation = _generation;
        _hasMore = false;
        try
        {
            var entries = await loadAsync();
            if (generation != _generation)
                return;
            HasLoadFailed = false;
            foreach (var entry in entries)
                Apps.Add(new SWPackageViewModel(entry, this, CategoryName(entry.CategoryId)) { IsChecked = true });
        }
        catch (Exception exception) when (IsServiceFailure(exception))
        {
            Logger.LogWarning(exception, "The imported apps could not be loaded from the catalogue.");
            HasLoadFailed = generation == _generation;
        }
    }

    private BrowseEarlierResultsRow InsertEarlierResultsRow()
    {
        var row = new BrowseEarlierResultsRow(this);
        Apps.Insert(0, row);
        return row;
    }

    /// <summary>Installs the checked apps in turn and unchecks each one installed.</summary>
    private Task InstallCheckedAsync() => RunLockedAsync(async () =>
    {
        foreach (var app in Apps.Where(app => app is { IsChecked: true, SelectedInstall: not null }).ToList())
        {
            if (await InstallAsync(app.SWStatus, app.SelectedInstall!, null))
                app.IsChecked = false;
        }
    });

    private SWPackageViewModel CreateRow(CatalogueEntry entry) => new(entry, this, CategoryName(entry.CategoryId));

    private string? CategoryName(int categoryId)
        => Categories.FirstOrDefault(category => category.SoftwareCategoryId == categoryId)?.CategoryName;
}
