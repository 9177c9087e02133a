using System.Windows;
using System.Windows.Controls;
using PulseTM.Core;

namespace PulseTM.Pages;

/// <summary>
/// A page in the main window's content area. Pages add their RowDefinitions and Children;
/// MainWindow sets IsActive and calls the hooks as pages are shown, hidden and fed samples.
/// </summary>
public abstract class PageBase : Grid
{
    public bool IsActive { get; set; }

    protected PageBase() { Margin = new Thickness(22, 16, 22, 8); }

    public virtual void OnShown() { }
    public virtual void OnHidden() { }
    public virtual void OnSample(Snapshot s) { }
    /// <summary>F5 / View ▸ Refresh now.</summary>
    public virtual void OnRefresh() { }
    /// <summary>Ctrl+F: focus the page's filter box.</summary>
    public virtual void OnFind() { }
    /// <summary>Delete, while no text box has focus.</summary>
    public virtual void OnDeleteKey() { }
}
