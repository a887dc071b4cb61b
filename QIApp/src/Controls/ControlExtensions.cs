using System.Windows.Controls;

namespace QI.App.Controls
{
    public static class ControlExtensions
    {
        /// <summary>
        /// Opens the Context Menu
        /// </summary>
        public static void PopupContextMenu(this FrameworkElement element)
        {
            //if we didn't find the resource - then just ignore silently
            if (element.TryFindResource(element.Name + "Menu") is not ContextMenu contextMenu)
                return;

            // Set before opening so the menu is placed against this element.
            contextMenu.PlacementTarget = element;
            //show the popup
            contextMenu.IsOpen = true;
        }
    }
}
