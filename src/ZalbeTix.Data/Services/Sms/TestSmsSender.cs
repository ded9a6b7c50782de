namespace ZalbeTix.Data.Services.Sms;

using Core.Abstractions;

/// <summary>
/// Dev/test: gerçekte göndermez, sahte ref üretir. Hatasız akışı sınamak için.
/// </summary>
public sealed class TestSmsSender : ISmsSender
{
    public string Name => "test";
    public Task<(bool ok, string? providerRef, string? error)> SendAsync(
        string phone, string text, SmsConfig cfg, CancellationToken ct = default)
    {
        return Task.FromResult<(bool, string?, string?)>(
            (true, "TEST-" + DateTime.UtcNow.Ticks.ToString()[^8..], null));
    }
}
