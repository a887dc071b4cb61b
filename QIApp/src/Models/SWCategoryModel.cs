using CommunityToolkit.Mvvm.ComponentModel;

namespace QI.App.Models;

/// <summary>A category of the catalogue, as the browse view lists it.</summary>
public sealed partial class SWCategoryModel : ObservableObject
{
    /// <summary>The catalogue's id of the category.</summary>
    public int SoftwareCategoryId { get; set; }

    [ObservableProperty]
    private string? _categoryName;
}
