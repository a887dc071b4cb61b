// Stands in for ZalnoRia.Core.WPF's MessageBoxExtensions: the product's error and question boxes.
using System.Reflection;

namespace ZalnoRia.Core.WPF;

public static class MessageBoxExtensions
{
    private static string ProductName
        => Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? "Error";

    public static void ShowErrorBox(string message, string? title)
        => MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);

    /// <summary>Shows the exception's message, or with <paramref name="showDetails"/> all of it, stack included.</summary>
    public static void ShowErrorMessageBox(this Exception exception, bool showDetails = false, Window? owner = null)
    {
        var text = showDetails ? exception.ToString() : exception.Message;
        if (owner is null)
            MessageBox.Show(text, ProductName, MessageBoxButton.OK, MessageBoxImage.Error);
        else
            MessageBox.Show(owner, text, ProductName, MessageBoxButton.OK, MessageBoxImage.Error);
    }

    /// <summary>True when the user answers Yes.</summary>
    public static bool ShowYesNoBox(string message, string title, MessageBoxImage image)
        => MessageBox.Show(message, title, MessageBoxButton.YesNo, image) == MessageBoxResult.Yes;
}
