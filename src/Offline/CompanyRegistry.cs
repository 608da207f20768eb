using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace QualaVel.Offline;

/// <summary>
/// Multi-company support for the offline store. Each company has its own
/// SQLite database file; the registry records which one is active.
/// </summary>
public sealed class CompanyRegistry
{
    public sealed record Company(string Id, string Name, string File);

    private sealed class State
    {
        public List<Company> Companies { get; set; } = new();
        public string ActiveId { get; set; } = "";
    }

    private readonly string _dir;
    private readonly string _companiesDir;
    private readonly string _registryPath;
    private readonly string _legacyDb;
    private State _state;
    private bool _registryUnreadable;

    /// <summary>
    /// Order matters: the folder must exist before Load or Save touch the registry file, and
    /// seeding needs the loaded list.
    /// </summary>
    public CompanyRegistry()
    {
        _dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SeldaNo", "erp");
        _companiesDir = Path.Combine(_dir, "companies");
        _registryPath = Path.Combine(_dir, "companies.json");
        _legacyDb = Path.Combine(_dir, "company.db");
        Directory.CreateDirectory(_companiesDir);
        _state = Load();
        EnsureSeed();
    }

    private State Load()
    {
        // A missing, unreadable or malformed registry yields an empty state, which EnsureSeed then
        // fills; a registry file that exists but can't be read is left on disk, never saved over.
        try { if (File.Exists(_registryPath)) return JsonSerializer.Deserialize<State>(File.ReadAllText(_registryPath)) ?? new State(); }
        catch { _registryUnreadable = true; }
        return new State();
    }

    /// <summary>
    /// Write failures are ignored, and an unreadable registry is not written, so the in-memory
    /// state still holds for this session.
    /// </summary>
    private void Save() { if (_registryUnreadable) return; try { File.WriteAllText(_registryPath, JsonSerializer.Serialize(_state, new JsonSerializerOptions { WriteIndented = true })); } catch { } }

    // First launch: if there's a pre-existing single-company db, adopt it as the
    // first company; otherwise create a blank one so every install has one.
    private void EnsureSeed()
    {
        if (_state.Companies.Count == 0)
        {
            if (File.Exists(_legacyDb))
            {
                var c = new Company("default", "My Company", _legacyDb);
                _state.Companies.Add(c);
                _state.ActiveId = c.Id;
            }
            else
            {
                Create("My Company"); // creates + activates a fresh db
                // Create has already saved, so the Save below is skipped.
                return;
            }
            Save();
        }
        else if (string.IsNullOrEmpty(_state.ActiveId) || _state.Companies.All(c => c.Id != _state.ActiveId))
        {
            _state.ActiveId = _state.Companies[0].Id;
        }
    }

    public IReadOnlyList<Company> Companies => _state.Companies;
    /// <summary>
    /// Companies[0] cannot fail here, because the constructor always leaves at least one company
    /// registered.
    /// </summary>
    public Company Active => _state.Companies.FirstOrDefault(c => c.Id == _state.ActiveId) ?? _state.Companies[0];
    public string ActiveDbPath => Active.File;

    /// <summary>Switch the active company, if it is registered.</summary>
    public void SetActive(string id)
    {
        if (_state.Companies.Any(c => c.Id == id))
        {
            _state.ActiveId = id;
            Save();
        }
    }

    /// <summary>
    /// Register a new company with its own database file and make it active.
    /// </summary>
    public Company Create(string name)
    {
        name = string.IsNullOrWhiteSpace(name) ? "New Company" : name.Trim();
        // Keeps 12 of the GUID's 32 hex digits as both id and file name. Only the path is
        // recorded, and no file is created here.
        var id = Guid.NewGuid().ToString("N").Substring(0, 12);
        var dbPath = Path.Combine(_companiesDir, id + ".db");
        var c = new Company(id, name, dbPath);
        _state.Companies.Add(c);
        _state.ActiveId = id;
        Save();
        return c;
    }
}
