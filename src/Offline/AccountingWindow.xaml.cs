/*
 * Shows the accounting screen. It builds a view model over the given API client and makes it the
 * binding context, then checks connectivity once the window has loaded. It imports a Tally XML
 * file the user picks, showing a warning on failure and a summary with any notes on success.
 */
using System;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using FiniteSuite.Core;

namespace QualaVel.Offline;

public partial class AccountingWindow : Window
{
    private readonly AccountingViewModel _vm;

    public AccountingWindow(ApiClient api)
    {
        InitializeComponent();
        _vm = new AccountingViewModel(api);
        DataContext = _vm;
        Loaded += async (_, _) => await _vm.ProbeConnectivityAsync();
    }

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "Select a Tally XML export",
            Filter = "Tally XML (*.xml)|*.xml|All files (*.*)|*.*",
        };
        if (dlg.ShowDialog(this) != true) return;

        var r = _vm.ImportTallyXml(dlg.FileName);
        if (!r.Ok)
        {
            MessageBox.Show(this, r.Message, "Tally import failed", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var text = r.Message;
        // Only the first 15 notes are added, so a large import can't produce an oversized dialog.
        if (r.Errors.Count > 0) text += "\n\nNotes:\n" + string.Join("\n", r.Errors.Take(15));
        MessageBox.Show(this, text, "Tally import complete", MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
