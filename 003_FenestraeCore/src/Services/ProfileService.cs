/*
 * Persists profiles as indented JSON, one file per profile, at profiles/{Id}.json in the injected
 * storage provider. Saving with a name already in use (ignoring case) overwrites that profile's
 * file under its Id and keeps its CreatedAt.
 */
using System.Text.Json;
using Common.Core.Interfaces;
using Fenestrae.Core.Models;

namespace Fenestrae.Core.Services;

public class ProfileService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly IStorageProvider _storage;

    public ProfileService(IStorageProvider storage)
    {
        _storage = storage;
    }

    public async Task<Profile> SaveProfileAsync(
        string name, List<WindowSnapshot> windows, MonitorTopology topology, string? virtualDesktopName = null)
    {
        // Finding a name match means reading and parsing every stored profile, so the cost grows
        // with the number of profiles.
        var existing = (await ListProfilesAsync()).FirstOrDefault(p =>
            string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

        var profile = new Profile
        {
            Id = existing?.Id ?? Guid.NewGuid().ToString(),
            Name = name,
            Topology = topology,
            Windows = windows,
            VirtualDesktopName = virtualDesktopName,
            CreatedAt = existing?.CreatedAt ?? DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };

        var json = JsonSerializer.Serialize(profile, JsonOptions);
        await _storage.WriteAsync($"profiles/{profile.Id}.json", json);
        return profile;
    }

    public async Task<Profile?> LoadProfileAsync(string id)
    {
        var json = await _storage.ReadAsync($"profiles/{id}.json");
        // Returns null when storage yields no content for the id.
        return json is null ? null : JsonSerializer.Deserialize<Profile>(json, JsonOptions);
    }

    public async Task<List<Profile>> ListProfilesAsync()
    {
        // Files that read back as null, or deserialize to null, are skipped instead of being added
        // to the list.
        var files = await _storage.ListAsync("profiles");
        var profiles = new List<Profile>();
        foreach (var f in files)
        {
            var json = await _storage.ReadAsync(f);
            var p = json is null ? null : JsonSerializer.Deserialize<Profile>(json, JsonOptions);
            if (p is not null)
                profiles.Add(p);
        }
        return profiles;
    }

    public async Task DeleteProfileAsync(string id)
    {
        await _storage.DeleteAsync($"profiles/{id}.json");
    }

    public async Task UpdateProfileAsync(Profile profile)
    {
        // Stamps UpdatedAt on the caller's object before writing, and writes under the existing Id
        // without any name check.
        profile.UpdatedAt = DateTime.UtcNow;
        var json = JsonSerializer.Serialize(profile, JsonOptions);
        await _storage.WriteAsync($"profiles/{profile.Id}.json", json);
    }
}
