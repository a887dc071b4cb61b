// Stands in for ZalnoRia.Core.WPF's WpfHelper.
using System.Globalization;
using System.Windows.Markup;

namespace ZalnoRia.Core.WPF.Helpers;

public static class WpfHelper
{
    private static bool _cultureApplied;

    /// <summary>
    /// Makes bindings format numbers and dates in the user's culture instead of WPF's default en-US.
    /// WPF accepts this once per process; later calls do nothing.
    /// </summary>
    public static void SetToUseCurrentCulture()
    {
        if (_cultureApplied)
            return;
        _cultureApplied = true;
        FrameworkElement.LanguageProperty.OverrideMetadata(
            typeof(FrameworkElement),
            new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));
    }
}
