/*
 * Edits text replacements on a working copy and writes them back to the settings only on save. The
 * constructor copies each stored entry into a new row. OnSaveClick replaces the whole list and
 * calls Save, so closing without saving discards all edits.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using SttApp.Core;

namespace SttApp.Wpf;

public partial class ReplacementsWindow : Window
{
    private readonly AppSettings _settings;
    private readonly ObservableCollection<TextReplacement> _items = new();

    public ReplacementsWindow(AppSettings settings)
    {
        _settings = settings;
        InitializeComponent();
        foreach (var r in settings.Replacements)
            _items.Add(new TextReplacement { Trigger = r.Trigger, Replacement = r.Replacement });
        List.ItemsSource = _items;
        // Subscribed after the initial fill, so the explicit call below sets the hint for the
        // starting count.
        _items.CollectionChanged += (_, _) => UpdateEmptyHint();
        UpdateEmptyHint();
        // The native handle only exists once the window is loaded, hence this hook.
        Loaded += (_, _) => ApplyRoundedCorners();
    }

    private void OnAddClick(object sender, RoutedEventArgs e) =>
        _items.Add(new TextReplacement());

    private void OnRemoveClick(object sender, RoutedEventArgs e)
    {
        // The button's DataContext is the row it sits in; any other context removes nothing.
        if (((FrameworkElement)sender).DataContext is TextReplacement item)
            _items.Remove(item);
    }

    /// <summary>
    /// For example, a trigger of "  hi " is saved as "hi", a row whose trigger is only spaces is
    /// dropped, and a null replacement becomes an empty string.
    /// </summary>
    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        // Keep only rows with a non-empty trigger; normalize whitespace.
        _settings.Replacements = _items
            .Where(r => !string.IsNullOrWhiteSpace(r.Trigger))
            .Select(r => new TextReplacement
            {
                Trigger = r.Trigger.Trim(),
                Replacement = r.Replacement ?? "",
            })
            .ToList();
        _settings.Save();
        Close();
    }

    private void UpdateEmptyHint() =>
        EmptyHint.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

    private void OnTitleBarDrag(object sender, MouseButtonEventArgs e)
    {
        // DragMove needs a pressed mouse button.
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    private void ApplyRoundedCorners()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero) return;
        const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
        const int DWMWCP_ROUND = 2;
        // If the native call throws, the exception is swallowed and the window keeps its default
        // corners.
        try
        {
            int pref = DWMWCP_ROUND;
            DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref pref, sizeof(int));
        }
        catch { }
    }
}
