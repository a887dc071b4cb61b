/*
 * Computes all-users shortcut locations for a product: one link named after the product in each of
 * the common desktop, Start Menu and Programs folders, all targeting QuickInstaller.exe in the
 * product root.
 */
using System;
using System.IO;

namespace QuickInstaller.PrivilegedOperationHost;

internal sealed record SharedShortcutLocations(
    string DesktopLink,
    string StartMenuLink,
    string LegacyStartMenuLink,
    string TargetPath,
    string WorkingDirectory,
    string Description)
{
    internal static SharedShortcutLocations ForProduct(string productRoot, string productName)
    {
        // For example, product "Acme" gives "Acme.lnk" in all three folders, and the name also
        // serves as the description.
        var shortcutFileName = productName + ".lnk";
        return new SharedShortcutLocations(
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
                shortcutFileName),
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu),
                shortcutFileName),
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
                shortcutFileName),
            Path.Combine(productRoot, "QuickInstaller.exe"),
            productRoot,
            productName);
    }
}
