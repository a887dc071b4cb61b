/*
 * Checks PortableScanPathListViewModel, which edits a list of portable scan folders loaded and
 * saved through delegates and has its own default list. Commit saves trimmed, case-insensitively
 * distinct, non-empty paths, and only when they differ from what was loaded. A row left empty is
 * dropped when it loses focus, and reset saves the defaults.
 */
using Xunit;
using QI.App.UI.ViewModels;

namespace QuickInstaller.Tests.Settings;

public class PortableScanPathListViewModelTests
{
    [Fact]
    public void Commit_saves_the_trimmed_distinct_folders_only_when_they_changed()
    {
        IReadOnlyList<string> saved = [@"C:\Apps"];
        var saves = 0;
        // Committing the unchanged loaded rows does not call the save delegate.
        var list = new PortableScanPathListViewModel(() => saved, paths => { saved = paths; saves++; }, [@"C:\Default"]);

        list.Commit();
        Assert.Equal(0, saves);

        list.AddCommand.Execute(null);
        list.Rows[^1].Path = @"  D:\Portable  ";
        list.AddCommand.Execute(null);
        // The D path is trimmed, c:\apps duplicates the loaded C:\Apps despite its case, and the
        // third row stays empty, so one save results with two folders.
        list.Rows[^1].Path = @"c:\apps";
        list.AddCommand.Execute(null);
        list.Commit();

        Assert.Equal(1, saves);
        Assert.Equal([@"C:\Apps", @"D:\Portable"], saved);
    }

    [Fact]
    public void A_row_left_empty_is_dropped_and_reset_restores_the_defaults()
    {
        IReadOnlyList<string> saved = [@"C:\Apps"];
        var list = new PortableScanPathListViewModel(() => saved, paths => saved = paths, [@"C:\Default"]);
        PortableScanPathRowViewModel? focused = null;
        list.FocusRequested += (_, row) => focused = row;

        // Adding a row raises FocusRequested for it; when it loses focus while still empty it is
        // removed, leaving only the loaded row.
        list.AddCommand.Execute(null);
        Assert.Same(list.Rows[^1], focused);
        list.RowLostFocus(focused!);
        Assert.Single(list.Rows);

        list.ResetCommand.Execute(null);
        Assert.Equal([@"C:\Default"], saved);
    }
}
