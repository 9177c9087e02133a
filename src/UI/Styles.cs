/*
 * Load fills the application's resource dictionary, and so must run before any window looks these
 * styles up. Keyed styles are fetched by name, while styles keyed by a control type become the
 * implicit default for every instance without its own Style. Button, Chip and Nav share the Chrome
 * template and differ only in their colour keys, corner radius, padding and triggers. Dyn and
 * DynSetter wrap every colour in a DynamicResourceExtension, so a control resolves its brush key
 * at runtime. When a theme switch replaces a brush under the same key, the control follows it.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace PulseTM.UI;

/// <summary>
/// The control styles FindResource asks for ("Btn", "AccentBtn", "FlatBtn", "Chip", "Nav") and the
/// default grid, header, text box, check box and menu item styles. Templates are built in code, and
/// every colour is a DynamicResource on the keys Theme.Apply sets, so a theme switch restyles
/// without a rebuild.
/// </summary>
public static class Styles
{
    public static void Load()
    {
        // Application-level resources are searched after every window's own, so these keys reach
        // the main window and the dialogs alike.
        var res = Application.Current.Resources;
        // The arguments are background, foreground, border and hover keys. "Btn" is a PanelAlt
        // fill with a one-pixel Border outline that turns NavHover under the mouse.
        res["Btn"] = Button("PanelAlt", "Text", "Border", "NavHover");
        // The border key matches the fill, so the one-pixel outline blends into the accent
        // background.
        res["AccentBtn"] = Button("Accent", "AccentText", "Accent", "NavSel");
        // With no background or border key, a flat button has a transparent fill and zero border,
        // so only the hover fill shows it is a button.
        var flat = Button(null, "Text", null, "NavHover");
        flat.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Left));
        res["FlatBtn"] = flat;
        res["Chip"] = Chip();
        res["Nav"] = Nav();
        // A type key makes these the implicit styles for every DataGrid and column header in the
        // application.
        res[typeof(DataGridColumnHeader)] = Header();
        res[typeof(DataGrid)] = Grid();
        var tb = new Style(typeof(TextBox));
        Dyn(tb, Control.BackgroundProperty, "Input"); Dyn(tb, Control.ForegroundProperty, "Text");
        // The caret follows "Text" so it stays visible on a dark "Input" background.
        Dyn(tb, Control.BorderBrushProperty, "Border"); Dyn(tb, TextBoxBase.CaretBrushProperty, "Text");
        tb.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
        tb.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(5, 0, 5, 0)));
        res[typeof(TextBox)] = tb;
        // The system theme gives check boxes the near-black control-text colour, which beats the
        // window's inherited "Text" and is unreadable on the dark themes.
        var cb = new Style(typeof(CheckBox));
        Dyn(cb, Control.ForegroundProperty, "Text");
        res[typeof(CheckBox)] = cb;
        // Only the menu bar's own headers sit on "Bg"; drop-down items keep the system menu-text
        // colour because their popup keeps the light system background.
        var mi = new Style(typeof(MenuItem));
        // A menu-bar item that opens a submenu has the TopLevelHeader role, and only that role
        // matches this trigger.
        mi.Triggers.Add(When(MenuItem.RoleProperty, MenuItemRole.TopLevelHeader, DynSetter(Control.ForegroundProperty, "Text")));
        res[typeof(MenuItem)] = mi;
    }

    /// <summary>
    /// Used for every colour setter, so the style never holds a fixed brush that a theme change
    /// would miss.
    /// </summary>
    static void Dyn(Style s, DependencyProperty p, string key) => s.Setters.Add(new Setter(p, new DynamicResourceExtension(key)));
    /// <summary>
    /// While p equals value the trigger's setters apply, and they revert as soon as it stops
    /// matching.
    /// </summary>
    static Trigger When(DependencyProperty p, object value, params Setter[] setters)
    {
        var t = new Trigger { Property = p, Value = value };
        foreach (var s in setters) t.Setters.Add(s);
        return t;
    }
    /// <summary>
    /// Same lookup as Dyn, but it returns the setter for use inside a trigger rather than adding it
    /// to a style.
    /// </summary>
    static Setter DynSetter(DependencyProperty p, string key) => new(p, new DynamicResourceExtension(key));

    /// <summary>A rounded border around the content; background, border and padding come from the style.</summary>
    static ControlTemplate Chrome(System.Type target, double radius)
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
        // TemplateBinding ties the Border to the control's own properties, so style setters and
        // trigger changes to Background or BorderBrush repaint it.
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var cp = new FrameworkElementFactory(typeof(ContentPresenter));
        cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
        // Vertical alignment is fixed to centre, so VerticalContentAlignment has no effect on
        // controls that use Chrome.
        cp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(cp);
        return new ControlTemplate(target) { VisualTree = border };
    }

    static Style Button(string? bg, string fg, string? border, string hover)
    {
        var s = new Style(typeof(Button));
        s.Setters.Add(new Setter(Control.TemplateProperty, Chrome(typeof(Button), 3)));
        // Transparent rather than unset, because a Border with no background is not hit-testable;
        // this way clicks on a flat button's padding still reach it.
        if (bg != null) Dyn(s, Control.BackgroundProperty, bg); else s.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
        if (border != null) Dyn(s, Control.BorderBrushProperty, border);
        // A button with a border key gets a one-pixel border, while flat buttons get none.
        s.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(border != null ? 1 : 0)));
        Dyn(s, Control.ForegroundProperty, fg);
        s.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(12, 5, 12, 5)));
        s.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
        s.Setters.Add(new Setter(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand));
        // A null FocusVisualStyle removes the dashed keyboard-focus rectangle.
        s.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, null));
        s.Triggers.Add(When(UIElement.IsMouseOverProperty, true, DynSetter(Control.BackgroundProperty, hover)));
        // Pressed and disabled states dim the button by opacity instead of changing colour, so
        // they work the same for every colour key.
        s.Triggers.Add(When(ButtonBase.IsPressedProperty, true, new Setter(UIElement.OpacityProperty, 0.8)));
        s.Triggers.Add(When(UIElement.IsEnabledProperty, false, new Setter(UIElement.OpacityProperty, 0.45)));
        return s;
    }

    static Style Chip()
    {
        var s = new Style(typeof(RadioButton));
        s.Setters.Add(new Setter(Control.TemplateProperty, Chrome(typeof(RadioButton), 12)));
        Dyn(s, Control.BackgroundProperty, "PanelAlt"); Dyn(s, Control.BorderBrushProperty, "Border"); Dyn(s, Control.ForegroundProperty, "TextDim");
        s.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
        s.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(11, 3, 11, 4)));
        // The right margin spaces chips that sit side by side in a row.
        s.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0, 0, 6, 0)));
        s.Setters.Add(new Setter(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand));
        s.Triggers.Add(When(UIElement.IsMouseOverProperty, true, DynSetter(Control.BackgroundProperty, "NavHover")));
        // When several triggers set the same property, the one added last wins. A checked chip
        // therefore keeps its Accent fill even while hovered.
        s.Triggers.Add(When(ToggleButton.IsCheckedProperty, true, DynSetter(Control.BackgroundProperty, "Accent"),
            DynSetter(Control.BorderBrushProperty, "Accent"), DynSetter(Control.ForegroundProperty, "AccentText")));
        return s;
    }

    static Style Nav()
    {
        var s = new Style(typeof(RadioButton));
        // Same Chrome template as the buttons, with a smaller radius than the pill-shaped chips.
        s.Setters.Add(new Setter(Control.TemplateProperty, Chrome(typeof(RadioButton), 4)));
        s.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
        s.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
        Dyn(s, Control.ForegroundProperty, "TextDim");
        s.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(14, 8, 10, 8)));
        // An 8-pixel side margin insets the selection highlight from the sidebar's edges.
        s.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(8, 1, 8, 1)));
        s.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Left));
        // The value must be a double: a Setter checks the value type against the property, so an
        // int 13 would fail when the style is used.
        s.Setters.Add(new Setter(Control.FontSizeProperty, 13.0));
        s.Setters.Add(new Setter(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand));
        s.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, null));
        s.Triggers.Add(When(UIElement.IsMouseOverProperty, true, DynSetter(Control.BackgroundProperty, "NavHover"), DynSetter(Control.ForegroundProperty, "Text")));
        // This trigger is added after the hover trigger, so it wins for a checked item under the
        // mouse: NavSel and NavSelText stay, rather than NavHover and Text.
        s.Triggers.Add(When(ToggleButton.IsCheckedProperty, true, DynSetter(Control.BackgroundProperty, "NavSel"), DynSetter(Control.ForegroundProperty, "NavSelText")));
        return s;
    }

    /// <summary>
    /// Header cell with a sort arrow; the grippers keep their part names so columns still resize.
    /// The content follows HorizontalContentAlignment, which K.GC sets for right-aligned columns.
    /// </summary>
    static Style Header()
    {
        // A Grid root lets the two gripper thumbs sit on top of the header's border at its left
        // and right edges.
        var root = new FrameworkElementFactory(typeof(Grid));
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var dock = new FrameworkElementFactory(typeof(DockPanel));
        // The name lets the template's sort triggers reach this TextBlock through the setter's
        // target name.
        var arrow = new FrameworkElementFactory(typeof(TextBlock)) { Name = "Arrow" };
        // The arrow is docked right and added first, and a DockPanel's last child fills what is
        // left, so the content takes the remaining width beside the arrow.
        arrow.SetValue(DockPanel.DockProperty, Dock.Right);
        arrow.SetValue(TextBlock.FontSizeProperty, 8.0);
        arrow.SetValue(FrameworkElement.MarginProperty, new Thickness(4, 0, 0, 0));
        arrow.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        var cp = new FrameworkElementFactory(typeof(ContentPresenter));
        cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
        cp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        dock.AppendChild(arrow); dock.AppendChild(cp);
        border.AppendChild(dock);
        root.AppendChild(border);
        // The column header finds these parts by name and turns drags on them into column resizes,
        // so the names must stay exactly as written.
        foreach (var (name, side) in new[] { ("PART_LeftHeaderGripper", HorizontalAlignment.Left), ("PART_RightHeaderGripper", HorizontalAlignment.Right) })
        {
            var thumb = new FrameworkElementFactory(typeof(Thumb)) { Name = name };
            thumb.SetValue(FrameworkElement.WidthProperty, 6.0);
            thumb.SetValue(FrameworkElement.HorizontalAlignmentProperty, side);
            thumb.SetValue(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.SizeWE);
            // A transparent Border gives each thumb an invisible 6-pixel strip that can still be
            // hit and dragged.
            thumb.SetValue(Control.TemplateProperty, new ControlTemplate(typeof(Thumb)) { VisualTree = Transparent() });
            root.AppendChild(thumb);
        }
        var t = new ControlTemplate(typeof(DataGridColumnHeader)) { VisualTree = root };
        // SortDirection is null on an unsorted column, so neither trigger matches and the arrow
        // stays empty.
        t.Triggers.Add(When(DataGridColumnHeader.SortDirectionProperty, ListSortDirection.Ascending, new Setter(TextBlock.TextProperty, "▲", "Arrow")));
        t.Triggers.Add(When(DataGridColumnHeader.SortDirectionProperty, ListSortDirection.Descending, new Setter(TextBlock.TextProperty, "▼", "Arrow")));

        var s = new Style(typeof(DataGridColumnHeader));
        s.Setters.Add(new Setter(Control.TemplateProperty, t));
        Dyn(s, Control.BackgroundProperty, "Panel"); Dyn(s, Control.ForegroundProperty, "TextDim"); Dyn(s, Control.BorderBrushProperty, "Border");
        // Right and bottom lines only, so neighbouring headers share a single one-pixel divider
        // instead of drawing two.
        s.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0, 0, 1, 1)));
        s.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8, 5, 6, 5)));
        s.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Left));
        s.Triggers.Add(When(UIElement.IsMouseOverProperty, true, DynSetter(Control.BackgroundProperty, "NavHover")));
        return s;
    }

    static FrameworkElementFactory Transparent()
    {
        var b = new FrameworkElementFactory(typeof(Border));
        b.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        return b;
    }

    /// <summary>Pages make plain DataGrids and add K.GC columns, so no column is generated and nothing is edited.</summary>
    static Style Grid()
    {
        var s = new Style(typeof(DataGrid));
        // Columns come only from the page, so properties of a row item never turn into columns on
        // their own.
        s.Setters.Add(new Setter(DataGrid.AutoGenerateColumnsProperty, false));
        s.Setters.Add(new Setter(DataGrid.IsReadOnlyProperty, true));
        s.Setters.Add(new Setter(DataGrid.CanUserAddRowsProperty, false));
        s.Setters.Add(new Setter(DataGrid.CanUserDeleteRowsProperty, false));
        s.Setters.Add(new Setter(DataGrid.HeadersVisibilityProperty, DataGridHeadersVisibility.Column));
        s.Setters.Add(new Setter(DataGrid.GridLinesVisibilityProperty, DataGridGridLinesVisibility.Horizontal));
        // Transparent rows let the grid's Panel background show through.
        s.Setters.Add(new Setter(DataGrid.RowBackgroundProperty, Brushes.Transparent));
        // A zero width together with column-only headers removes the row-header strip on the left.
        s.Setters.Add(new Setter(DataGrid.RowHeaderWidthProperty, 0.0));
        s.Setters.Add(new Setter(DataGrid.SelectionUnitProperty, DataGridSelectionUnit.FullRow));
        Dyn(s, Control.BackgroundProperty, "Panel"); Dyn(s, Control.ForegroundProperty, "Text"); Dyn(s, Control.BorderBrushProperty, "Border");
        // Only horizontal lines are drawn, and they use the theme's "Grid" colour.
        Dyn(s, DataGrid.HorizontalGridLinesBrushProperty, "Grid");
        s.Setters.Add(new Setter(VirtualizingPanel.IsVirtualizingProperty, true));
        // Recycling reuses row containers as rows scroll out of view, so a long list doesn't build
        // one row element per item.
        s.Setters.Add(new Setter(VirtualizingPanel.VirtualizationModeProperty, VirtualizationMode.Recycling));
        return s;
    }
}
