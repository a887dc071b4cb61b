/*
 * At design time, merges the application's theme and style dictionaries into Application.Current's
 * resources in the listed order. It then configures a JSON language provider for en-US when the
 * bundled language file is present.
 */
using System;
using System.IO;
using System.Windows;
using ZalnoRia.Core.WPF.Localization;

namespace QI.App.Design
{
    internal sealed class DesignTimeResourceDictionary : ResourceDictionary
    {
        private const string ResourceAssembly = "QuickInstaller";
        /// <summary>
        /// Merged dictionaries are searched from the last added backwards, so a key defined in
        /// several of these files resolves to the later one.
        /// </summary>
        private static readonly string[] ResourcePaths =
        [
            "Themes/Foundation/Vendor.xaml",
            "Themes/Foundation/Primitives.xaml",
            "Themes/Foundation/Converters.xaml",
            "Themes/BuiltIn/QuickInstaller.Dark.xaml",
            "Themes/BuiltIn/Semantic.xaml",
            "Themes/Styles/Controls.xaml",
            "Themes/Styles/Buttons.xaml",
            "Themes/Styles/TextBoxes.xaml",
            "Themes/Styles/CommonControls.xaml",
            "Themes/Styles/Settings.xaml",
            "Themes/Styles/Toolbar.xaml",
            "Themes/Styles/Navigation.xaml",
            "Themes/Styles/AppsDataGrid.xaml",
            "Themes/Styles/SoftwareCategory.xaml",
            "Themes/Styles/MultiSelectComboBox.xaml",
        ];

        public DesignTimeResourceDictionary()
        {
            var app = Application.Current;
            // Without a running Application there is nothing to merge into, and the dictionary
            // stays empty.
            if (app == null)
                return;

            foreach (var path in ResourcePaths)
            {
                // Resources go into the application's dictionary, not this one, loaded through
                // pack URIs into the resource assembly.
                app.Resources.MergedDictionaries.Add(new ResourceDictionary
                {
                    Source = new Uri($"pack://application:,,,/{ResourceAssembly};component/{path}", UriKind.Absolute),
                });
            }

            var languageFolder = Path.Combine(AppContext.BaseDirectory, "Languages");
            // The language step is skipped when en-US.json is not in the Languages folder under
            // the application base directory.
            if (!File.Exists(Path.Combine(languageFolder, "en-US.json")))
                return;

            var languageProvider = new JsonLanguageProvider();
            languageProvider.LanguageFolder = languageFolder;
            // Only the bundled folder is given; no user language folder is set.
            languageProvider.UserLanguageFolder = null;
            languageProvider.CurrentCulture = "en-US";
        }
    }
}
