using System.Windows.Media;

namespace QI.App.Models;

/// <summary>A row with a check box and an app icon.</summary>
public interface IAppIconChecked
{
    bool IsChecked { get; set; }

    ImageSource? AppIcon { get; }

    Visibility AppIconVisible { get; }
}
