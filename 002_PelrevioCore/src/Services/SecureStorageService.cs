using System.Text.Json;
using Microsoft.Maui.Storage;
using Pelrevio.Core.Abstractions;

namespace Pelrevio.Core.Services;

/// <summary>
/// Keeps each value as JSON under its key in the device's secure storage. State's members are
/// mostly public fields, so fields are included.
/// </summary>
public class SecureStorageService : IStorageService
{
    private static readonly JsonSerializerOptions _options = new() { IncludeFields = true };

    public async Task<T> GetAsync<T>(string key)
    {
        var json = await SecureStorage.Default.GetAsync(key);
        return string.IsNullOrEmpty(json) ? default : JsonSerializer.Deserialize<T>(json, _options);
    }

    public Task SaveAsync<T>(string key, T obj)
    {
        return SecureStorage.Default.SetAsync(key, JsonSerializer.Serialize(obj, _options));
    }

    public Task RemoveAsync(string key)
    {
        SecureStorage.Default.Remove(key);
        return Task.CompletedTask;
    }
}
