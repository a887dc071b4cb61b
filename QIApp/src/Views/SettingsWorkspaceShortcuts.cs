/*
 * Decides which key chords are blocked: F5 alone, Alt+M, and Ctrl+Shift+Alt+L.
 */
using System.Windows.Input;

namespace QI.App.Views
{
    internal static class SettingsWorkspaceShortcuts
    {
        private const ModifierKeys ControlShiftAlt = ModifierKeys.Control | ModifierKeys.Shift | ModifierKeys.Alt;

        public static bool IsBlocked(KeyEventArgs e)
            => IsBlocked(ResolveKey(e), Keyboard.Modifiers);

        /// <summary>
        /// With Alt held, WPF reports Key.System and puts the real key in SystemKey, so Alt+M
        /// resolves to M.
        /// </summary>
        public static Key ResolveKey(KeyEventArgs e)
            => e.Key == Key.System ? e.SystemKey : e.Key;

        public static bool IsBlocked(Key key, ModifierKeys modifiers)
        {
            // Modifiers must match exactly, so Ctrl+F5 is not blocked.
            return
                (key == Key.F5 && modifiers == ModifierKeys.None) ||
                (key == Key.M && modifiers == ModifierKeys.Alt) ||
                (key == Key.L && modifiers == ControlShiftAlt);
        }
    }
}
