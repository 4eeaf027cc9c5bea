/*
 * The confirmation page. Its task completes with true when Uninstall is clicked, and is cancelled
 * when Cancel is clicked. In silent mode the Uninstall handler runs during construction, so
 * uninstalling begins without user input.
 */
using System.Threading.Tasks;
using System.Windows;

namespace Toolbox.Uninstaller;

/// <summary>
/// Interaction logic for StartUninstallPage.xaml
/// </summary>
public partial class StartUninstallPage
{
    private readonly TaskCompletionSource<bool> _next = new();

    public StartUninstallPage(bool isSilent)
    {
        InitializeComponent();

        if (isSilent)
        {
            UninstallButton_OnClick(this, new RoutedEventArgs());
        }
    }

    public StartUninstallPageViewModel ViewModel { get; } = new();

    public Task FinishedAsync() => _next.Task;

    private void UninstallButton_OnClick(object sender, RoutedEventArgs e)
    {
        _next.SetResult(true);
    }

    private void CancelButton_OnClick(object sender, RoutedEventArgs e)
    {
        // A cancelled task makes the caller's await throw, which stops the remaining page
        // sequence.
        _next.SetCanceled();
    }
}
