// Stands in for MahApps.Metro's WindowCommands: the buttons of a title bar, side by side.
using System.Windows.Markup;

namespace MahApps.Metro.Controls;

[ContentProperty(nameof(Items))]
public class WindowCommands : ItemsControl
{
    static WindowCommands()
    {
        var panel = new FrameworkElementFactory(typeof(StackPanel));
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        ItemsPanelProperty.OverrideMetadata(typeof(WindowCommands), new FrameworkPropertyMetadata(new ItemsPanelTemplate(panel)));
    }
}
