using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using QI.App.UI.ViewModels;

namespace QI.App.Views;

/// <summary>
/// Codebehind of the shared portable scan path editor partial.
/// </summary>
/// <remarks>
/// Commits the edited rows when the keyboard focus leaves the editor or the control unloads,
/// and swallows Return pressed inside one of its <see cref="TextBox"/> editors.
/// </remarks>
public partial class PortableScanPathListEditor : UserControl
{
    /// <summary>
    /// Backing property for <see cref="Prompt"/>.
    /// </summary>
    public static readonly DependencyProperty PromptProperty = DependencyProperty.Register( nameof( Prompt ), typeof( String ), typeof( PortableScanPathListEditor ), new PropertyMetadata( String.Empty ) );

    /// <summary>
    /// Backing property for <see cref="ResetCommand"/>.
    /// </summary>
    public static readonly DependencyProperty ResetCommandProperty = DependencyProperty.Register( nameof( ResetCommand ), typeof( ICommand ), typeof( PortableScanPathListEditor ), new PropertyMetadata( (PropertyChangedCallback?)null ) );

    public PortableScanPathListEditor()
    {
        this.InitializeComponent();

        this.DataContextChanged += this.OnDataContextChanged;

        // Commit by whichever route removes the editors: unloading the control, or losing the
        // keyboard focus.
        this.Unloaded += ( _, _ ) => this.ViewModel?.Commit();
        // Focus leaving the whole subtree commits even when no LostKeyboardFocus reaches this
        // control for it.
        this.IsKeyboardFocusWithinChanged += ( _, e ) => { if( e.NewValue is Boolean focused && !focused ) this.ViewModel?.Commit(); };
        // handledEventsToo makes the handler run even when an inner editor already marked the
        // focus event handled.
        this.AddHandler( LostKeyboardFocusEvent, new KeyboardFocusChangedEventHandler( this.OnLostKeyboardFocus ), handledEventsToo: true );
        this.PreviewKeyDown += OnPreviewKeyDown;
    }

    /// <summary>The caption shown above the editors.</summary>
    public String Prompt
    {
        get => (String)this.GetValue( PromptProperty );
        set => this.SetValue( PromptProperty, value );
    }

    /// <summary>The reset command.</summary>
    public ICommand? ResetCommand
    {
        get => (ICommand?)this.GetValue( ResetCommandProperty );
        set => this.SetValue( ResetCommandProperty, value );
    }

    private IPortableScanPathListViewModel? ViewModel => this.DataContext as IPortableScanPathListViewModel;

    private void OnDataContextChanged( Object sender, DependencyPropertyChangedEventArgs e )
    {
        // Unsubscribing from the old view model stops it from moving focus into this control after
        // the swap.
        if( e.OldValue is IPortableScanPathListViewModel old )
        {
            old.FocusRequested -= this.OnFocusRequested;
        }

        if( e.NewValue is IPortableScanPathListViewModel viewModel )
        {
            viewModel.FocusRequested += this.OnFocusRequested;
        }
    }

    /// <summary>
    /// Moves the keyboard focus to the named row. The generator is consulted only after
    /// layout has run, because the editor is created as part of this very pass.
    /// </summary>
    private void OnFocusRequested( Object? sender, PortableScanPathRowViewModel row )
    {
        // Loaded priority runs after pending layout, so the container for a just-added row can
        // exist by then.
        this.Dispatcher.BeginInvoke( DispatcherPriority.Loaded, () =>
        {
            // Forcing layout generates the item containers before the generator is queried.
            this.RowsHost.UpdateLayout();

            // When the row has no container or no TextBox, the request is ignored without error.
            if( this.RowsHost.ItemContainerGenerator.ContainerFromItem( row ) is FrameworkElement container
                && FindFirstTextBox( container ) is { } textBox )
            {
                Keyboard.Focus( textBox );
            }
        } );
    }

    private void OnLostKeyboardFocus( Object sender, KeyboardFocusChangedEventArgs e )
    {
        if( this.ViewModel is not { } viewModel )
        {
            return;
        }

        // A row is reported as left only when focus moves to a different row or out of any row;
        // moving within one row's elements reports nothing.
        if( RowOf( e.OldFocus ) is { } departed && !ReferenceEquals( departed, RowOf( e.NewFocus ) ) )
        {
            viewModel.RowLostFocus( departed );
        }

        // Focus that stayed inside the editor is navigation between its editors, not a
        // departure, so nothing is committed then.
        if( e.NewFocus is not Visual into || !this.IsAncestorOf( into ) )
        {
            viewModel.Commit();
        }
    }

    private static void OnPreviewKeyDown( Object sender, KeyEventArgs e )
    {
        // Return pressed inside an editor is swallowed.
        if( e.Key is Key.Return && e.OriginalSource is TextBox )
        {
            e.Handled = true;
        }
    }

    private static PortableScanPathRowViewModel? RowOf( IInputElement? element )
        => ( element as FrameworkElement )?.DataContext as PortableScanPathRowViewModel;

    /// <summary>
    /// Depth-first in child order, so the first TextBox in visual order is returned; null when the
    /// subtree holds none.
    /// </summary>
    private static TextBox? FindFirstTextBox( DependencyObject root )
    {
        for( Int32 i = 0; i < VisualTreeHelper.GetChildrenCount( root ); i++ )
        {
            var child = VisualTreeHelper.GetChild( root, i );

            if( child is TextBox textBox )
            {
                return textBox;
            }

            if( FindFirstTextBox( child ) is { } nested )
            {
                return nested;
            }
        }

        return null;
    }
}
