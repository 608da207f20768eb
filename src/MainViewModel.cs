/*
 * Main window view model for a desktop client of a records API: after sign-in it fetches the
 * module list from the server config, shows the chosen module's records in a grid, and lets the
 * user create, edit and delete records through a dialog. Each load fetches the module's records,
 * keeps a cloned dictionary per object row for editing, and builds a string DataTable for display.
 * The grid and the raw list are built from the same object rows, so a selected grid row maps back
 * to its raw record. A 20-second timer repeats the load while signed in, and a successful save or
 * delete also reloads. Logging out, or an auth failure during a load, clears the session and the
 * loaded state.
 */
using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using FiniteSuite.Core;

namespace QualaVel;

/// <summary>
/// A record, so comparisons such as the stale-load check go by value: two entries with equal label
/// and key count as the same module.
/// </summary>
public sealed record NavModule(string Label, string Module);

public sealed class MainViewModel : ObservableObject
{
    // System fields hidden from the grid
    private static readonly string[] SystemFields =
        ["id", "tenant", "tenant_id", "version", "password_hash", "created_at", "updated_at", "organization_id"];

    /// <summary>
    /// Sets the sidebar order for modules named by the server, and its first 12 entries are the
    /// fallback list when the config gives none.
    /// </summary>
    private static readonly string[] ModuleOrder =
    [
        "invoices", "purchase_orders", "inventory_items", "stock_movements", "warehouses",
        "vendors", "employees", "payroll_runs", "payroll_slips", "projects", "assets",
        "manufacturing_orders", "bom_items", "quality_checks", "finance_entries", "gst_reports",
        "documents", "workflows", "compliance_items", "tickets", "leads", "accounts",
        "contacts", "activities", "crm_pipeline", "tenants",
    ];

    private readonly AppDescriptor _app = SuiteApps.Erp;
    private readonly ApiClient _api;
    private readonly UpdateService _updater;
    private const string Version = "1.0.0";

    /// <summary>
    /// Started only after a successful login and stopped by Logout, so background reloads never run
    /// while signed out.
    /// </summary>
    private DispatcherTimer? _sync;
    private NavModule? _selected;
    private DataView? _rows;
    /// <summary>
    /// Cloned per-row key/value maps, in the same order as the grid rows; the editor and delete
    /// read from here, not from the DataTable.
    /// </summary>
    private List<Dictionary<string, JsonElement>> _raw = [];
    /// <summary>
    /// Field names offered to the editor, taken from every row of the last load, unlike the grid
    /// columns.
    /// </summary>
    private List<string> _fieldKeys = [];
    /// <summary>
    /// -1 means no row selected; it is reset after every load and on logout.
    /// </summary>
    private int _selectedRowIndex = -1;
    private bool _busy;
    private bool _auth;
    private string _viewTitle = "";
    private string _email = "";
    private string _status = "";
    private string _error = "";
    private bool _hasUpdate;
    private string _updateText = "";
    private string _updateUrl = "";

    public ObservableCollection<NavModule> Modules { get; } = [];

    public MainViewModel()
    {
        _api = new ApiClient(_app);
        _updater = new UpdateService(_app, Version);

        RefreshCommand = new RelayCommand(async () => await LoadSelectedAsync());
        LogoutCommand = new RelayCommand(Logout);
        AboutCommand = new RelayCommand(ShowAbout);
        DownloadUpdateCommand = new RelayCommand(() => { if (!string.IsNullOrEmpty(_updateUrl)) Open(_updateUrl); });
        NewRecordCommand = new RelayCommand(() => OpenEditor(null));
        EditRecordCommand = new RelayCommand(() => OpenEditor(SelectedRaw));
        DeleteRecordCommand = new RelayCommand(async () => await DeleteRecordAsync());
        OpenAccountingCommand = new RelayCommand(OpenAccounting);

        _sync = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        _sync.Tick += async (_, _) => await LoadSelectedAsync();

        // Runs without being awaited, so the window opens without waiting for the update check.
        _ = CheckUpdateAsync();
    }

    public NavModule? SelectedModule
    {
        get => _selected;
        // Changing the selection starts a load without awaiting it; LoadSelectedAsync discards the
        // result if the selection changes again before it returns.
        set { if (Set(ref _selected, value) && value is not null) _ = LoadSelectedAsync(); }
    }

    public DataView? Rows { get => _rows; set => Set(ref _rows, value); }

    public int SelectedRowIndex { get => _selectedRowIndex; set => Set(ref _selectedRowIndex, value); }

    private Dictionary<string, JsonElement>? SelectedRaw =>
        _selectedRowIndex >= 0 && _selectedRowIndex < _raw.Count ? _raw[_selectedRowIndex] : null;

    public string ViewTitle { get => _viewTitle; set => Set(ref _viewTitle, value); }
    public string Email { get => _email; set => Set(ref _email, value); }
    public bool NotBusy => !_busy;
    /// <summary>
    /// NotBusy is derived, so its change has to be raised by hand here.
    /// </summary>
    private void SetBusy(bool b) { _busy = b; OnPropertyChanged(nameof(NotBusy)); }

    public bool IsAuthenticated
    {
        get => _auth;
        set { if (Set(ref _auth, value)) OnPropertyChanged(nameof(IsLoginVisible)); }
    }
    public bool IsLoginVisible => !_auth;

    public string Status { get => _status; set => Set(ref _status, value); }
    public string Error { get => _error; set { if (Set(ref _error, value)) OnPropertyChanged(nameof(HasError)); } }
    public bool HasError => !string.IsNullOrEmpty(_error);
    public bool HasUpdate { get => _hasUpdate; set => Set(ref _hasUpdate, value); }
    public string UpdateText { get => _updateText; set => Set(ref _updateText, value); }

    public ICommand RefreshCommand { get; }
    public ICommand LogoutCommand { get; }
    public ICommand AboutCommand { get; }
    public ICommand DownloadUpdateCommand { get; }
    public ICommand NewRecordCommand { get; }
    public ICommand EditRecordCommand { get; }
    public ICommand DeleteRecordCommand { get; }
    public ICommand OpenAccountingCommand { get; }

    public async Task LoginAsync(string password)
    {
        Error = "";
        if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrEmpty(password))
        {
            Error = "Enter your email and password.";
            return;
        }
        SetBusy(true);
        Status = "Signing in...";
        try
        {
            // The login call only needs to succeed; no body is read, and any session it sets up is
            // kept inside ApiClient.
            await _api.PostJsonAsync("/api/login", new { email = Email.Trim(), password });
            await LoadModulesAsync();
            // Must be set before choosing the first module, because LoadSelectedAsync returns at
            // once while IsAuthenticated is false.
            IsAuthenticated = true;
            Status = "";
            if (Modules.Count > 0) SelectedModule = Modules[0];
            _sync?.Start();
        }
        catch (ApiException ae) { Error = ae.IsAuth ? "Invalid email or password." : ae.Message; }
        catch (Exception e) { Error = e.Message; }
        finally
        {
            SetBusy(false);
            // On success the first module's load has already set a "Loading" status, so the status
            // is cleared only when sign-in failed.
            if (!IsAuthenticated) Status = "";
        }
    }

    private async Task LoadModulesAsync()
    {
        Modules.Clear();
        try
        {
            // Any failure here, whether network or JSON shape, is swallowed so the user still gets
            // the fallback list.
            var cfg = await _api.GetJsonAsync("/api/config");
            if (cfg.TryGetProperty("modules", out var modules) && modules.ValueKind == JsonValueKind.Object)
            {
                var loaded = new List<NavModule>();
                foreach (var prop in modules.EnumerateObject())
                {
                    var key = prop.Name;
                    // Uses the module's own non-blank "label" string when there is one, otherwise
                    // a label made from the key, e.g. "purchase_orders" becomes "Purchase orders".
                    var label = prop.Value.ValueKind == JsonValueKind.Object
                                && prop.Value.TryGetProperty("label", out var l)
                                && l.ValueKind == JsonValueKind.String
                                && !string.IsNullOrWhiteSpace(l.GetString())
                        ? l.GetString()!
                        : Pretty(key);
                    loaded.Add(new NavModule(label, key));
                }
                // OrderBy is stable, so modules not in ModuleOrder keep the server's order after
                // all known ones.
                foreach (var nav in loaded.OrderBy(m => OrderIndex(m.Module)))
                    Modules.Add(nav);
            }
        }
        catch { /* fall through to defaults */ }

        if (Modules.Count == 0)
            foreach (var key in ModuleOrder.Take(12))
                Modules.Add(new NavModule(Pretty(key), key));
    }

    private static int OrderIndex(string key)
    {
        int i = Array.IndexOf(ModuleOrder, key);
        // Unknown keys sort last: "invoices" gives 0, "tenants" gives 25, "foo" gives
        // int.MaxValue.
        return i < 0 ? int.MaxValue : i;
    }

    private async Task LoadSelectedAsync()
    {
        if (SelectedModule is null || !IsAuthenticated) return;
        // Captured so the checks after each await can tell whether the user picked another module
        // in the meantime.
        var nav = SelectedModule;
        ViewTitle = nav.Label;
        Status = $"Loading {nav.Label}...";
        Error = "";

        try
        {
            var obj = await _api.GetJsonAsync($"/api/records/{nav.Module}");
            // A load overtaken by a newer module choice drops its answer.
            if (nav != SelectedModule) return;
            var arr = ExtractArray(obj);
            _raw = arr
                .Where(r => r.ValueKind == JsonValueKind.Object)
                .Select(r => r.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.Clone()))
                .ToList();
            _fieldKeys = DeriveFields(_raw, nav.Module);
            SelectedRowIndex = -1;
            // Grid rows come from the same object elements as _raw, so SelectedRaw can read the
            // grid row index as an index into _raw.
            Rows = BuildTable(arr.Where(r => r.ValueKind == JsonValueKind.Object).ToList()).DefaultView;
            // Counts every array element, including any non-object entries that were left out of
            // the grid.
            Status = $"{arr.Count} record(s)";
        }
        catch (ApiException ae) when (ae.IsAuth)
        {
            // Logout clears the session and stops the timer; the message is set afterwards because
            // Logout does not touch Error.
            Logout();
            Error = "Session expired — please sign in again.";
        }
        catch (ApiException ae)
        {
            if (nav != SelectedModule) return;
            Error = $"Could not load {nav.Label}: {ae.Message}";
            Rows = null;
            Status = "";
        }
        catch (Exception e)
        {
            if (nav != SelectedModule) return;
            Error = e.Message;
            Rows = null;
            Status = "";
        }
    }

    private void OpenAccounting()
    {
        var win = new Offline.AccountingWindow(_api);
        if (Application.Current?.MainWindow is { } main && main.IsLoaded) win.Owner = main;
        win.Show();
    }

    private void OpenEditor(Dictionary<string, JsonElement>? existing)
    {
        if (SelectedModule is null) { Status = "Choose a module first."; return; }
        var win = new RecordEditWindow(SelectedModule.Label, _fieldKeys, existing);
        if (Application.Current?.MainWindow is { } main && main.IsLoaded) win.Owner = main;
        // Saves only when the dialog returns true, and does not await the save, so the dialog
        // closes straight away.
        if (win.ShowDialog() == true) _ = SaveRecordAsync(win.Values, existing);
    }

    private async Task SaveRecordAsync(Dictionary<string, string> values, Dictionary<string, JsonElement>? existing)
    {
        if (SelectedModule is null) return;
        Error = "";
        try
        {
            // Every value is sent as a string, as the editor returns it; the server gets no
            // numbers or booleans from here.
            var body = values.ToDictionary(kv => kv.Key, kv => (object?)kv.Value);
            var id = existing is null ? null : IdOf(existing);
            // A record with no usable id goes the POST path, so editing it creates a new record
            // instead of updating.
            if (!string.IsNullOrEmpty(id))
            {
                await _api.PutJsonAsync($"/api/records/{SelectedModule.Module}/{id}", body);
                Status = "Record updated";
            }
            else
            {
                await _api.PostJsonAsync($"/api/records/{SelectedModule.Module}", body);
                Status = "Record created";
            }
            await LoadSelectedAsync();
        }
        catch (Exception e)
        {
            Error = e.Message;
        }
    }

    private async Task DeleteRecordAsync()
    {
        var rec = SelectedRaw;
        // Uses the row selected at click time; the confirmation box comes after the id check, so
        // an id-less row is refused without asking.
        if (SelectedModule is null || rec is null) { Status = "Select a record to delete."; return; }
        var id = IdOf(rec);
        if (string.IsNullOrEmpty(id)) { Status = "This record cannot be deleted."; return; }
        if (MessageBox.Show("Delete this record? This cannot be undone.", "Confirm delete",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        Error = "";
        try
        {
            await _api.DeleteAsync($"/api/records/{SelectedModule.Module}/{id}");
            Status = "Record deleted";
            await LoadSelectedAsync();
        }
        catch (Exception e)
        {
            Error = e.Message;
        }
    }

    private static string? IdOf(Dictionary<string, JsonElement> rec)
    {
        if (!rec.TryGetValue("id", out var id)) return null;
        // A number id keeps its raw text (42 gives "42"); a string id gives its value, and a JSON
        // null gives null, which callers treat as no id.
        return id.ValueKind == JsonValueKind.Number ? id.GetRawText() : id.GetString();
    }

    private static List<string> DeriveFields(List<Dictionary<string, JsonElement>> raw, string module)
    {
        var keys = new List<string>();
        foreach (var r in raw)
            foreach (var k in r.Keys)
                if (!SystemFields.Contains(k) && !keys.Contains(k)) keys.Add(k);
        // A module with no rows or only system fields still gets one editable "name" field, so a
        // new record can be entered.
        return keys.Count == 0 ? new List<string> { "name" } : keys;
    }

    private static List<JsonElement> ExtractArray(JsonElement obj)
    {
        var result = new List<JsonElement>();
        if (obj.ValueKind == JsonValueKind.Array)
        {
            foreach (var e in obj.EnumerateArray()) result.Add(e);
            return result;
        }
        // Priority matters when several exist: given both "data" and "records" arrays, "records"
        // wins.
        string[] keys = ["records", "items", "data", "results", "rows"];
        foreach (var k in keys)
            if (obj.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Array)
            {
                foreach (var e in v.EnumerateArray()) result.Add(e);
                return result;
            }
        if (obj.ValueKind == JsonValueKind.Object)
            foreach (var prop in obj.EnumerateObject())
                if (prop.Value.ValueKind == JsonValueKind.Array)
                {
                    foreach (var e in prop.Value.EnumerateArray()) result.Add(e);
                    return result;
                }
        return result;
    }

    private static DataTable BuildTable(List<JsonElement> rows)
    {
        var dt = new DataTable();
        var keys = new List<string>();
        // Columns come only from the first 8 object rows, so a key that first appears later gets
        // no column, though the editor still sees it.
        foreach (var r in rows.Take(8))
        {
            if (r.ValueKind != JsonValueKind.Object) continue;
            foreach (var p in r.EnumerateObject())
                if (!SystemFields.Contains(p.Name) && !keys.Contains(p.Name)) keys.Add(p.Name);
        }
        // At most 9 columns, in first-seen order.
        if (keys.Count > 9) keys = keys.Take(9).ToList();
        // Headers use the pretty form of the key; cell lookup still uses the raw key by position.
        foreach (var k in keys) dt.Columns.Add(Pretty(k));
        foreach (var r in rows)
        {
            var row = dt.NewRow();
            for (int i = 0; i < keys.Count; i++)
                row[i] = r.ValueKind == JsonValueKind.Object && r.TryGetProperty(keys[i], out var v) ? Cell(v) : "";
            dt.Rows.Add(row);
        }
        return dt;
    }

    /// <summary>
    /// Turns a JSON value into grid text: true gives "Yes", [1,2,3] gives "3 item(s)", and an
    /// object shows its "name" or "{...}".
    /// </summary>
    private static string Cell(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.String => v.GetString() ?? "",
        JsonValueKind.Number => v.ToString(),
        JsonValueKind.True => "Yes",
        JsonValueKind.False => "No",
        JsonValueKind.Array => $"{v.GetArrayLength()} item(s)",
        JsonValueKind.Object => v.TryGetProperty("name", out var n) ? (n.GetString() ?? "{...}") : "{...}",
        _ => "",
    };

    private static string Pretty(string k)
    {
        var s = k.Replace('_', ' ');
        // Only the first character is upper-cased: "bom_items" gives "Bom items".
        return s.Length == 0 ? s : char.ToUpper(s[0]) + s[1..];
    }

    private async Task CheckUpdateAsync()
    {
        var info = await _updater.CheckAsync();
        if (info is { Available: true })
        {
            // Stored here for DownloadUpdateCommand, which does nothing while it is empty.
            _updateUrl = info.Url;
            UpdateText = $"A new version (v{info.Version}) is available.";
            HasUpdate = true;
        }
    }

    private void ShowAbout()
        => MessageBox.Show(
            $"QualaVel\nVersion {Version}\n\nNative Windows client for {_app.BaseUrl}.\n© 2026 Northwind Labs.",
            "About QualaVel", MessageBoxButton.OK, MessageBoxImage.Information);

    private void Logout()
    {
        _api.ClearSession();
        _sync?.Stop();
        Rows = null;
        ViewTitle = "";
        Email = "";
        IsAuthenticated = false;
        Modules.Clear();
        // Fresh lists replace the old ones, so SelectedRaw returns null until the next load.
        _raw = new List<Dictionary<string, JsonElement>>();
        _fieldKeys = new List<string>();
        SelectedRowIndex = -1;
    }

    private static void Open(string url)
    {
        // Shell execute hands the URL to the system's default handler; any launch failure is
        // ignored.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }
}
