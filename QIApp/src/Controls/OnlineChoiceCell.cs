/*
 * Draws a package's language or platform as centred text, or hosts a ComboBox when the subclass
 * reports more than one choice. Subclasses supply only the test, the text and the editor with its
 * item bindings. The base class owns the editor's lifecycle on each data change. It keeps the
 * editor when it is already bound to the same row object. Otherwise it rebuilds the editor with
 * the row as DataContext, an enabled state inverted from Host.IsRowSelectionLocked, the common
 * style and the cell's density. In compact density the editor fills the cell; otherwise it keeps
 * its natural height and is centred.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using QI.App.UI.ViewModels;
using QI.App.UI.Controls;
using QI.App.UI.Theming;

namespace QI.App.Controls;

/// <summary>
/// Displays language or platform text as drawn text, and provides a combo box editor
/// when an online package offers more than one choice.
/// </summary>
public abstract class OnlineChoiceCell : DrawnAppsGridCell
{
    private ComboBox? _editor;

    protected abstract bool RequiresEditor(SWPackageViewModel viewModel);
    protected abstract string DisplayText(SWPackageViewModel viewModel);
    protected abstract ComboBox CreateEditor(SWPackageViewModel viewModel);

    protected override int VisualChildrenCount => _editor is null ? 0 : 1;

    /// <summary>Common data-bound text template for the combo box.</summary>
    protected static DataTemplate CreateTextTemplate(string bindingPath)
    {
        // The TextBlock's Text binds to the given path on each item, so "EnglishName" shows a
        // culture's English name.
        var factory = new FrameworkElementFactory(typeof(TextBlock));
        factory.SetBinding(TextBlock.TextProperty, new Binding(bindingPath));
        return new DataTemplate { VisualTree = factory };
    }

    protected override Size MeasureOverride(Size constraint)
    {
        // Without an editor the cell asks for at most 140 by 36 and draws its text in OnRender.
        if (_editor is null) return new Size(Math.Min(140, constraint.Width), Math.Min(36, constraint.Height));
        // In compact density the editor is measured within the real constraint, and the cell takes
        // exactly the editor's desired size.
        if (Density.GetIsCompact(this))
        {
            _editor.Measure(constraint);
            return _editor.DesiredSize;
        }
        _editor.Measure(new Size(constraint.Width, double.PositiveInfinity));
        // The editor is measured with unbounded height, then the reported height is clamped back
        // to the constraint.
        return new Size(_editor.DesiredSize.Width, Math.Min(constraint.Height, _editor.DesiredSize.Height));
    }

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
        if (_editor is null) return arrangeBounds;
        if (Density.GetIsCompact(this))
        {
            _editor.Arrange(new Rect(arrangeBounds));
            return arrangeBounds;
        }
        double height = Math.Min(arrangeBounds.Height, _editor.DesiredSize.Height);
        // The editor is centred vertically: in a 40-high cell a 30-high editor gets y = 5.
        double y = Math.Max(0, (arrangeBounds.Height - height) / 2);
        _editor.Arrange(new Rect(0, y, arrangeBounds.Width, height));
        return arrangeBounds;
    }

    protected override Visual GetVisualChild(int index)
    {
        if (index != 0 || _editor is null) throw new ArgumentOutOfRangeException(nameof(index));
        return _editor;
    }

    protected override void OnDataItemChanged()
    {
        // The editor is updated before base.OnDataItemChanged runs, the reverse of the order used
        // by the name cells.
        UpdateEditor();
        base.OnDataItemChanged();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        // Text is drawn only when there is no editor, so the text and the ComboBox never overlap.
        if (_editor is null && base.DataContext is SWPackageViewModel viewModel)
            DrawText(
                drawingContext, DisplayText(viewModel),
                new Rect(5, 0, Math.Max(0, ActualWidth - 10), ActualHeight),
                alignment: TextAlignment.Center);
    }

    private void UpdateEditor()
    {
        // A non-package row or a single-choice package removes any editor and falls back to drawn
        // text.
        if (base.DataContext is not SWPackageViewModel viewModel || !RequiresEditor(viewModel)) 
        { RemoveEditor(); InvalidateMeasure(); return; }

        // The existing editor is kept only when it is bound to the very same row object; only its
        // density is refreshed.
        if (_editor is not null && ReferenceEquals(_editor.DataContext, base.DataContext)) { SyncEditorDensity(); return; }
        RemoveEditor();
        _editor = CreateEditor(viewModel);
        // The subclass bindings use relative paths, so they resolve against this DataContext,
        // which is assigned after CreateEditor returns.
        _editor.DataContext = base.DataContext;
        // The path resolves from the row through Host. If it cannot resolve, FallbackValue keeps
        // the editor enabled.
        _editor.SetBinding(IsEnabledProperty, new Binding("Host.IsRowSelectionLocked")
        {
            Converter = InvertBooleanConverter.Instance,
            FallbackValue = true
        });
        if (TryFindResource("CommonComboBoxStyle") is Style style)
            _editor.Style = style;
        SyncEditorDensity();
        AddVisualChild(_editor);
        InvalidateMeasure();
    }

    private void RemoveEditor()
    {
        if (_editor is null) return;
        RemoveVisualChild(_editor);
        _editor = null;
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // A density change on the cell is copied to the editor and triggers a new measure.
        if (e.Property == Density.IsCompactProperty) SyncEditorDensity();
    }

    private void SyncEditorDensity()
    {
        if (_editor is null) return;
        Density.SetIsCompact(_editor, Density.GetIsCompact(this));
        InvalidateMeasure();
    }
}

/// <summary>Language cell for an online package.</summary>
public sealed class OnlineLanguageCell : OnlineChoiceCell
{
    /// <summary>
    /// Zero or one available culture shows plain text; two or more give a ComboBox.
    /// </summary>
    protected override bool RequiresEditor(SWPackageViewModel viewModel) => viewModel.AvailableLanguageCultures.Count > 1;
    protected override string DisplayText(SWPackageViewModel viewModel) => viewModel.SelectedLanguageName;
    protected override ComboBox CreateEditor(SWPackageViewModel viewModel)
    {
        // Items show EnglishName, and SelectedValue is the item's LCID, which is matched against
        // SelectedLCID.
        var editor = new ComboBox
        {
            ItemTemplate = CreateTextTemplate("EnglishName"),
            SelectedValuePath = "LCID"
        };
        BindingOperations.SetBinding(editor, ItemsControl.ItemsSourceProperty,
            new Binding(nameof(SWPackageViewModel.AvailableLanguageCultures)));
        // The two-way binding with the PropertyChanged trigger writes a new choice back to the
        // view model as soon as the selection changes.
        BindingOperations.SetBinding(editor, System.Windows.Controls.Primitives.Selector.SelectedValueProperty,
            new Binding(nameof(SWPackageViewModel.SelectedLCID))
            {
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            });
        return editor;
    }
}

/// <summary>Platform cell for an online package.</summary>
public sealed class OnlinePlatformCell : OnlineChoiceCell
{
    /// <summary>
    /// The editor appears only when more than one platform is available.
    /// </summary>
    protected override bool RequiresEditor(SWPackageViewModel viewModel) => viewModel.AvailablePlatforms.Count > 1;
    protected override string DisplayText(SWPackageViewModel viewModel) => viewModel.SelectedPlatformTypeText;
    protected override ComboBox CreateEditor(SWPackageViewModel viewModel)
    {
        // Items show their Text, and SelectedValue is each item's Value, matched against
        // SelectedPlatformType.
        var editor = new ComboBox
        {
            ItemTemplate = CreateTextTemplate("Text"),
            SelectedValuePath = "Value"
        };
        BindingOperations.SetBinding(editor, ItemsControl.ItemsSourceProperty,
            new Binding(nameof(SWPackageViewModel.AvailablePlatforms)));
        // The tooltip follows the selected platform's text.
        BindingOperations.SetBinding(editor, FrameworkElement.ToolTipProperty,
            new Binding(nameof(SWPackageViewModel.SelectedPlatformTypeText)));
        BindingOperations.SetBinding(editor, System.Windows.Controls.Primitives.Selector.SelectedValueProperty,
            new Binding(nameof(SWPackageViewModel.SelectedPlatformType))
            {
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            });
        return editor;
    }
}
