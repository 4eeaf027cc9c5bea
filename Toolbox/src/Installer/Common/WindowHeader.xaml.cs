/*
 * Code-behind for a custom title bar. Its mouse handlers minimize, close or drag the window that
 * hosts the control. Each handler looks up that window when the event fires, and logs a warning
 * instead of failing when there is none.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Serilog;

namespace Toolbox.Installer.Common;

/// <summary>
/// Interaction logic for WindowHeader.xaml
/// </summary>
public partial class WindowHeader : UserControl
{
    public WindowHeader()
    {
        InitializeComponent();
    }

    private void Minimize_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        var window = GetWindowWithWarning();
        if (window == null)
        {
            return;
        }

        window.WindowState = WindowState.Minimized;
    }

    private void Close_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        GetWindowWithWarning()?.Close();
    }

    private void Header_OnLeftMouseDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove only works while the left button is held down, so presses of other buttons are
        // ignored.
        if (e.ChangedButton == MouseButton.Left)
        {
            GetWindowWithWarning()?.DragMove();
        }
    }

    /// <summary>
    /// Window.GetWindow returns null when the control is not placed in a window. Callers therefore
    /// check for null or use null-conditional calls.
    /// </summary>
    private Window GetWindowWithWarning()
    {
        var window = Window.GetWindow(this);
        if (window == null)
        {
            Log.Warning("Failed to get current window");
        }

        return window;
    }
}
