// Stand-in for Syncfusion's XAML namespace: maps http://schemas.syncfusion.com/wpf to the grid stand-in.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.UI.Xaml.Grid")]
