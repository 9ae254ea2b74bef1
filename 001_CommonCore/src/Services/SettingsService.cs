/*
 * Loads and saves a single TSettings object as indented JSON in settings.json and caches it after
 * the first load. A missing or unparsable file yields a new TSettings. SaveAsync replaces the
 * cache before writing, so later loads return that same instance without reading storage again.
 */
using System.Text.Json;

using Common.Core.Interfaces;

namespace Common.Core.Services;

public class SettingsService<TSettings> where TSettings : new()
{
    private const string SettingsFile = "settings.json";
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly IStorageProvider _storage;
    private TSettings? _cached;

    public SettingsService(IStorageProvider storage)
    {
        _storage = storage;
    }

    public async Task<TSettings> LoadAsync()
    {
        if (_cached != null)
            return _cached;

        var json = await _storage.ReadAsync(SettingsFile);
        if (json != null)
            try { _cached = JsonSerializer.Deserialize<TSettings>(json, JsonOptions); }
            catch (JsonException) { /* corrupt settings → fall through to defaults */ }

        // This also covers the JSON text null, for which Deserialize returns null.
        _cached ??= new TSettings();
        return _cached;
    }

    public async Task SaveAsync(TSettings settings)
    {
        _cached = settings;
        var json = JsonSerializer.Serialize(settings, JsonOptions);
        await _storage.WriteAsync(SettingsFile, json);
    }
}
