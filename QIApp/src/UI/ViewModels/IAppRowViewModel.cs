namespace QI.App.UI.ViewModels;

/// <summary>A row of one of the app lists.</summary>
public interface IAppRowViewModel
{
    /// <summary>The list the row belongs to.</summary>
    AppsViewModelBase Host { get; }

    /// <summary>True while the row shows its second line of details.</summary>
    bool IsExtraDetailsVisible { get; set; }
}
