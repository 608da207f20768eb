/*
 * Runs the sign-in window: it creates the view model, binds it as the data context, attaches the
 * tray host, and passes the typed password to the view model's login. The eye toggle swaps between
 * a masked password box and a plain text box, copying the text across on each switch so both show
 * the same value.
 */
using System.Text.Json;
using FiniteSuite.Core;

namespace QualaVel;

public partial class MainWindow
{
    private readonly MainViewModel _vm;

    public MainWindow()
    {
        InitializeComponent();
        _vm = new MainViewModel();
        DataContext = _vm;
        TrayHost.Attach(this, SuiteApps.Erp, _vm);
    }

    /// <summary>
    /// Both password controls are cleared only after the awaited login returns, so the typed
    /// password does not stay on screen.
    /// </summary>
    private async void SignIn_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        await _vm.LoginAsync(CurrentPassword());
        PwBox.Clear();
        PwReveal.Clear();
    }

    private void Eye_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (EyeBtn.IsChecked == true)
        {
            PwReveal.Text = PwBox.Password;
            PwBox.Visibility = System.Windows.Visibility.Collapsed;
            PwReveal.Visibility = System.Windows.Visibility.Visible;
            EyeGlyph.Text = "\uED1A"; // HidePassword
            EyeBtn.ToolTip = "Hide password";
        }
        else
        {
            PwBox.Password = PwReveal.Text;
            PwReveal.Visibility = System.Windows.Visibility.Collapsed;
            PwBox.Visibility = System.Windows.Visibility.Visible;
            EyeGlyph.Text = "\uE7B3"; // RedEye
            EyeBtn.ToolTip = "Show password";
        }
    }

    /// <summary>
    /// After a toggle, only the visible control receives edits, so the password is read from that
    /// one.
    /// </summary>
    private string CurrentPassword() =>
        EyeBtn.IsChecked == true ? PwReveal.Text : PwBox.Password;
}
