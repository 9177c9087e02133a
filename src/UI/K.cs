/*
 * Builds WPF elements in code: text blocks, cards, rows, buttons, search boxes, key/value grids,
 * grid columns, menus and page headers. Colours are bound with SetResourceReference to resource
 * keys such as Text, TextDim and Panel, so elements follow later changes to those resources.
 * Button and chip styles are looked up once, through Application.Current.FindResource, when the
 * element is created. The M extension returns its argument, so margins can be set inline inside
 * Row and Col calls. Search and WithHint work as a pair, and Menu and MI share the SingleRow
 * attached property to disable single-row items during multi-selection.
 */
namespace PulseTM.UI;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;

// Small declarative-UI helpers: keep View code readable.
// Resource-only TextBlock (colours from theme only, vertically centred by default).
public static class K
{
    /// <summary>
    /// brush is a resource key, not a colour; weight is applied only when given, otherwise the
    /// TextBlock default stays.
    /// </summary>
    public static TextBlock T(string text, double size = 12, string brush = "Text", FontWeight? weight = null)
    {
        var t = new TextBlock { Text = text, FontSize = size, VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis };
        t.SetResourceReference(TextBlock.ForegroundProperty, brush);
        if (weight != null) t.FontWeight = weight.Value;
        return t;
    }
    public static TextBlock Title(string text, double size = 26)
    {
        var t = new TextBlock { Text = text, FontSize = size, FontFamily = Theme.TitleFont, VerticalAlignment = VerticalAlignment.Center };
        t.SetResourceReference(TextBlock.ForegroundProperty, "Text");
        return t;
    }
    public static TextBlock Icon(string glyph, double size = 14, string brush = "Text")
    {
        var t = new TextBlock { Text = glyph, FontFamily = Theme.IconFont, FontSize = size,
            VerticalAlignment = VerticalAlignment.Center };
        t.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return t;
    }

    /// <summary>
    /// Padding defaults to 8 on every side when pad is null; the background always comes from the
    /// Panel resource.
    /// </summary>
    public static Border Card(UIElement child, string borderBrush = "Border", Thickness? pad = null)
    {
        var b = new Border { Child = child, CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(1), Padding = pad ?? new Thickness(8) };
        b.SetResourceReference(Border.BackgroundProperty, "Panel");
        b.SetResourceReference(Border.BorderBrushProperty, borderBrush);
        return b;
    }

    /// <summary>
    /// Null entries are skipped, so callers can pass conditional elements such as cond ? x : null
    /// without filtering them first.
    /// </summary>
    public static StackPanel Row(params UIElement?[] items)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var i in items) if (i != null) p.Children.Add(i);
        return p;
    }
    public static StackPanel Col(params UIElement?[] items)
    {
        var p = new StackPanel {};
        foreach (var i in items) if (i != null) p.Children.Add(i);
        return p;
    }
    /// <summary>
    /// With only l given, every side gets l, e.g. M(4) gives 4,4,4,4; once t is given, the four
    /// values are used as left, top, right and bottom, as in M(4, 4, 14, 0).
    /// </summary>
    public static T M<T>(this T e, double l, double t = double.NaN, double r = double.NaN, double b = double.NaN) where T : FrameworkElement
    {
        e.Margin = double.IsNaN(t) ? new Thickness(l) : new Thickness(l, t, r, b); return e;
    }

    public static Button Btn(string text, Action click, string? glyph = null, string style = "Btn")
    {
        // FindResource throws when the style key is missing, and Application.Current must exist,
        // so this works only inside a running WPF application.
        var b = new Button { Style = (Style)Application.Current.FindResource(style) };
        // With a glyph, the content is an icon with 6 pixels of right margin followed by the text;
        // otherwise it is the text string itself.
        b.Content = glyph != null
            ? Row(K.M(Icon(glyph, 12), 0, 0, 6, 0), new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center })
            : text;
        b.Click += (_, _) => click?.Invoke();
        return b;
    }
    public static Button IconBtn(string glyph, string tip, Action click, double size = 13)
    {
        var b = new Button { Style = (Style)Application.Current.FindResource("FlatBtn"),
            Content = Icon(glyph, size, "TextDim"), ToolTip = tip };
        b.Click += (_, _) => click?.Invoke();
        return b;
    }

    /// <summary>
    /// Returns the TextBox alone, with its hint TextBlock stored in Tag; the hint shows only after
    /// WithHint places both in one Grid cell. The hint starts visible and collapses whenever the
    /// text is non-empty, and changed receives every edit.
    /// </summary>
    public static TextBox Search(string hint, Action<string> changed, double width = 280)
    {
        var tb = new TextBox { Width = width, Height = 30, ToolTip = hint };
        var hintText = T(hint, 12, "TextFaint");
        // Clicks pass through the overlaid hint to the TextBox beneath it.
        hintText.IsHitTestVisible = false;
        hintText.Margin = new Thickness(9, 0, 0, 0);
        tb.TextChanged += (_, _) => { hintText.Visibility = tb.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed; changed(tb.Text); };
        tb.Tag = hintText;
        return tb; // overlay added by caller via WithHint()
    }
    public static Grid WithHint(TextBox tb)
    {
        var g = new Grid();
        g.Children.Add(tb);
        // Adding the hint after the TextBox draws it on top; a TextBox whose Tag holds no
        // UIElement gets no overlay.
        if (tb.Tag is UIElement hint) g.Children.Add(hint);
        return g;
    }

    public static RadioButton Chip(string text, string group, bool isChecked, Action onChecked)
    {
        var r = new RadioButton { Content = text, GroupName = group, IsChecked = isChecked };
        r.Style = (Style)Application.Current.FindResource("Chip");
        // The handler is attached after IsChecked is set, so onChecked runs only on later checks,
        // not for the initial state.
        r.Checked += (_, _) => onChecked();
        return r;
    }

    /// Key/value grid (details pane).
    public static Grid KV(IList<(string k, string v)> items, int pairsPerRow = 2, double keyWidth = 130)
    {
        var g = new Grid();
        // Each pair takes a fixed-width key column and a star-sized value column, so a pairsPerRow
        // of 2 makes four columns.
        for (int c = 0; c < pairsPerRow; c++)
        {
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(keyWidth) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }
        // Ceiling division: 5 items at 2 per row give 3 rows, and item 3 goes to row 1, with its
        // key in column 2 and its value in column 3.
        int rows = (items.Count + pairsPerRow - 1) / pairsPerRow;
        for (int i = 0; i < rows; i++) g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (int i = 0; i < items.Count; i++)
        {
            int row = i / pairsPerRow, col = (i % pairsPerRow) * 2;
            var k = T(items[i].k, 11.5, "TextDim");
            k.Margin = new Thickness(0, 3, 8, 3);
            var v = T(items[i].v, 12);
            v.Margin = new Thickness(0, 3, 16, 3);
            // Values wrap, while keys keep the ellipsis trimming from T.
            v.TextWrapping = TextWrapping.Wrap;
            Grid.SetRow(k, row); Grid.SetColumn(k, col);
            Grid.SetRow(v, row); Grid.SetColumn(v, col + 1);
            g.Children.Add(k); g.Children.Add(v);
        }
        return g;
    }

    /// Big stat block (label + value).
    public static StackPanel Stat(string label, out TextBlock value, double size = 18, string brush = "Text")
    {
        // The value block starts as a dash and is handed back through out, so the caller can
        // update it later.
        value = T("—", size, brush);
        return Col(T(label, 11, "TextDim"), value);
    }

    public static DataGridTextColumn GC(string header, string path, double width = 100, bool right = false, string? format = null,
        IComparer<object>? sort = null)
    {
        var b = new System.Windows.Data.Binding(path) { Mode = System.Windows.Data.BindingMode.OneWay };
        if (format != null) b.StringFormat = format;
        // SortMemberPath equals the binding path, so column sorting uses the bound property.
        var c = new DataGridTextColumn { Header = header, Binding = b, Width = new DataGridLength(width), SortMemberPath = path };
        if (right)
        {
            var s = new Style(typeof(TextBlock));
            s.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
            c.ElementStyle = s;
            // The right-aligned header style is based on the application's default
            // DataGridColumnHeader style, so it keeps that style's other setters.
            c.HeaderStyle = new Style(typeof(DataGridColumnHeader), (Style)Application.Current.FindResource(typeof(DataGridColumnHeader)));
            c.HeaderStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Right));
        }
        return c;
    }

    public static ContextMenu Menu(params object[] items)
    {
        var m = new ContextMenu();
        // The string "-" becomes a Separator; any other item is added as given.
        foreach (var i in items) m.Items.Add(i is string s && s == "-" ? new Separator() : i);
        // Items that act on one row are disabled while the grid or list has several rows selected.
        m.Opened += (_, _) =>
        {
            bool many = m.PlacementTarget is MultiSelector { SelectedItems.Count: > 1 } || m.PlacementTarget is ListBox { SelectedItems.Count: > 1 };
            // Only marked items are touched, so items created disabled stay disabled, and marked
            // items are enabled again when one row or none is selected.
            foreach (var i in m.Items) if (i is MenuItem mi && (bool)mi.GetValue(SingleRowProperty)) mi.IsEnabled = !many;
        };
        return m;
    }
    /// <summary>
    /// Attached bool that defaults to false; MI sets it to true on single-row items.
    /// </summary>
    static readonly DependencyProperty SingleRowProperty = DependencyProperty.RegisterAttached("SingleRow", typeof(bool), typeof(K));
    /// <summary>
    /// multi marks an item that acts on every selected row; an enabled item without it is one
    /// that K.Menu disables while more than one row is selected.
    /// </summary>
    public static MenuItem MI(string header, Action? click, string? gesture = null, bool enabled = true, bool multi = false)
    {
        var m = new MenuItem { Header = header, InputGestureText = gesture ?? "", IsEnabled = enabled };
        // Marks the item for K.Menu unless it starts disabled or is flagged multi.
        if (enabled && !multi) m.SetValue(SingleRowProperty, true);
        if (click != null) m.Click += (_, _) => click();
        return m;
    }

    /// <summary>
    /// Horizontal scrolling is disabled, so content is laid out to the viewport width.
    /// </summary>
    public static ScrollViewer Scroll(UIElement content) =>
        new() { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };

    /// Page header: icon + title + tool row.
    public static Grid Header(string glyph, string title, params UIElement?[] tools)
    {
        // Two columns: the icon and title size to their content, and the tools fill the rest,
        // aligned right and wrapping when space is narrow.
        var h = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        h.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        h.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var left = Row(Icon(glyph, 16, "TextDim").M(4, 4, 14, 0), Title(title));
        left.VerticalAlignment = VerticalAlignment.Center;
        h.Children.Add(left);
        var right = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 0, 0, 0) };
        foreach (var t in tools)
            if (t != null)
            {
                // Overwrites any margin the caller set on a tool, e.g. one applied with M.
                if (t is FrameworkElement fe) fe.Margin = new Thickness(6, 2, 0, 2);
                right.Children.Add(t);
            }
        Grid.SetColumn(right, 1);
        h.Children.Add(right);
        return h;
    }
}
