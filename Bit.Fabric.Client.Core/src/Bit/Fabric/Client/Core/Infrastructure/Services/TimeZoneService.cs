using Microsoft.JSInterop;
using Bit.Fabric.Shared.Infrastructure.Services.Contracts;

namespace Bit.Fabric.Client.Core.Infrastructure.Services;

/// <summary>
/// The time zone times are shown in: the one chosen in the menu, else the browser's.
/// </summary>
public class TimeZoneService(IStorageService storageService, IJSRuntime jsRuntime)
{
    private const string TimeZoneKey = "time_zone";

    public TimeZoneInfo CurrentTimeZone { get; private set; } = TimeZoneInfo.Local;

    public event Action? TimeZoneChanged;

    public DateTimeOffset ToLocalTime(DateTimeOffset dateTimeOffset) => TimeZoneInfo.ConvertTime(dateTimeOffset, CurrentTimeZone);

    /// <summary>
    /// Reads the chosen zone, else asks the browser for its own.
    /// </summary>
    public async Task Load()
    {
        var id = await storageService.GetItem(TimeZoneKey) ?? await jsRuntime.InvokeAsync<string?>("App.getTimeZone");
        if (Find(id) is { } zone && zone.Id != CurrentTimeZone.Id)
        {
            CurrentTimeZone = zone;
            TimeZoneChanged?.Invoke();
        }
    }

    public async Task ChangeTimeZone(string timeZoneId)
    {
        CurrentTimeZone = Find(timeZoneId) ?? throw new TimeZoneNotFoundException(timeZoneId);
        await storageService.SetItem(TimeZoneKey, CurrentTimeZone.Id);
        TimeZoneChanged?.Invoke();
    }

    private static TimeZoneInfo? Find(string? id)
    {
        if (string.IsNullOrEmpty(id))
            return null;

        return TimeZoneInfo.TryFindSystemTimeZoneById(id, out var zone) ? zone : null;
    }
}
