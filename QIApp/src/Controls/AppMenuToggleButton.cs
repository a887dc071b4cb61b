using System.Security.AccessControl;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;

namespace QI.App.Controls;

/// <summary>
/// QuickInstaller's application-menu toggle. A plain visual ToggleButton whose automation
/// peer supplies its own UIA toggle provider.
/// </summary>
public sealed partial class AppMenuToggleButton : ToggleButton
{
    /// <summary>
    /// Sealed override so every instance exposes the toggle pattern through this peer.
    /// </summary>
    protected sealed override AutomationPeer OnCreateAutomationPeer() => new AppMenuToggleButtonAutomationPeer( this );

    /// <summary>
    /// The toggle contract lives on the peer: it reports the button's checked state and
    /// toggles it by clicking the button, refusing while the button is disabled.
    /// </summary>
    private sealed partial class AppMenuToggleButtonAutomationPeer : ToggleButtonAutomationPeer, IToggleProvider
    {
        private AppMenuToggleButton _button;

        public AppMenuToggleButtonAutomationPeer( AppMenuToggleButton owner ) : base( owner ) => this._button = owner;

        ToggleState IToggleProvider.ToggleState => this._button.IsChecked switch
            {
                true => ToggleState.On,
                false => ToggleState.Off,
                null => ToggleState.Indeterminate,
            };

        void IToggleProvider.Toggle()
        {
            // UI Automation requires ElementNotEnabledException when a disabled element is
            // invoked.
            if( !this.IsEnabled() )
            {
                throw new ElementNotEnabledException();
            }

            // Going through OnClick runs the button's normal toggle and Click handling, the same
            // path as a mouse click.
            this._button.OnClick();
        }
    }
}
