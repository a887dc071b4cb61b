using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;

namespace QI.App.UI.ViewModels;

/// <summary>
/// The folders portable apps are looked for in, as rows to edit. <see cref="Commit"/> hands the
/// trimmed, distinct, non-empty paths to <paramref name="save"/> when they differ from the saved ones.
/// </summary>
public sealed partial class PortableScanPathListViewModel(
    Func<IReadOnlyList<string>> load,
    Action<IReadOnlyList<string>> save,
    IReadOnlyList<string> defaults) : IPortableScanPathListViewModel
{
    public event EventHandler<PortableScanPathRowViewModel>? FocusRequested;

    public ObservableCollection<PortableScanPathRowViewModel> Rows { get; } = new(load().Select(path => new PortableScanPathRowViewModel(path)));

    [RelayCommand]
    private void Add()
    {
        var row = new PortableScanPathRowViewModel(string.Empty);
        Rows.Add(row);
        FocusRequested?.Invoke(this, row);
    }

    [RelayCommand]
    private void Remove(PortableScanPathRowViewModel row)
    {
        Rows.Remove(row);
        Commit();
    }

    [RelayCommand]
    private void Reset()
    {
        Rows.Clear();
        foreach (var path in defaults)
            Rows.Add(new PortableScanPathRowViewModel(path));
        Commit();
    }

    /// <summary>A row left empty is dropped once the focus leaves it.</summary>
    public void RowLostFocus(PortableScanPathRowViewModel row)
    {
        if (string.IsNullOrWhiteSpace(row.Path))
            Rows.Remove(row);
    }

    public void Commit()
    {
        var paths = Rows.Select(row => row.Path.Trim())
            .Where(path => path.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (!paths.SequenceEqual(load(), StringComparer.OrdinalIgnoreCase))
            save(paths);
    }
}
