using System.Buffers.Text;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Links.Bridge.Licensing;

/// <summary>
/// Decides whether this bay may arm: a signed token from the license server, cached on disk and
/// renewed by periodic check-ins, with offline grace while the server cannot be reached.
/// </summary>
public sealed class LicenseService : BackgroundService
{
    private readonly ILogger<LicenseService> _logger;
    private readonly LicenseOptions _options;
    private readonly string _simId = "";
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private volatile LicenseState _state;

    /// <summary>The state is known from what is on disk before the first check-in.</summary>
    public LicenseService(ILogger<LicenseService> logger, IOptions<LicenseOptions> options)
    {
        _logger = logger;
        _options = options.Value;
        if (!_options.Enabled)
        {
            SetState(LicenseState.Disabled, "licensing is not in use on this bay");
            return;
        }

        _simId = ResolveSimId();
        var cached = ReadCachedToken();
        if (cached is not null && WithinGrace(cached))
            SetState(LicenseState.Licensed, $"cached license valid until {cached.ExpiresAt:u}");
        else
            SetState(LicenseState.Unlicensed, "no valid license token on this bay");
    }

    public LicenseState State => _state;

    public string StateReason { get; private set; } = "";

    public bool CanArm => _state != LicenseState.Unlicensed;

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        if (!_options.Enabled) return;
        while (true)
        {
            await CheckInAsync(ct);
            await Task.Delay(TimeSpan.FromHours(_options.CheckInIntervalHours), ct);
        }
    }

    /// <summary>
    /// Asks the server for a fresh token; a refusal unlicenses the bay at once, while an
    /// unreachable server leaves it on the cached token for the grace days.
    /// </summary>
    public async Task CheckInAsync(CancellationToken ct)
    {
        try
        {
            using var response = await _http.PostAsJsonAsync($"{_options.ServerUrl.TrimEnd('/')}/api/license/checkin",
                new { simId = _simId, licenseKey = _options.LicenseKey }, ct);
            var answer = ParseAnswer(await response.Content.ReadAsStringAsync(ct));
            var payload = response.IsSuccessStatusCode ? Verify(answer?.Token) : null;
            if (payload is not null)
            {
                File.WriteAllText(AppPaths.LicenseTokenFile, answer!.Token);
                SetState(LicenseState.Licensed, $"licensed until {payload.ExpiresAt:u}");
                return;
            }

            File.Delete(AppPaths.LicenseTokenFile);
            SetState(LicenseState.Unlicensed, answer?.Reason
                ?? (response.IsSuccessStatusCode ? "the server sent no valid token" : $"refused with HTTP {(int)response.StatusCode}"));
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException && !ct.IsCancellationRequested)
        {
            var cached = ReadCachedToken();
            if (cached is not null && WithinGrace(cached))
                SetState(LicenseState.Grace, $"license server unreachable; offline grace until {cached.IssuedAt.AddDays(_options.OfflineGraceDays):u}");
            else
                SetState(LicenseState.Unlicensed, "license server unreachable and no cached license within the grace days");
        }
    }

    private void SetState(LicenseState state, string reason)
    {
        // The first state is logged too: no reason is set before it.
        var changed = state != _state || StateReason.Length == 0;
        StateReason = reason;
        _state = state;
        if (changed) _logger.LogInformation("License {State}: {Reason}", state, reason);
    }

    private bool WithinGrace(LicensePayload payload) =>
        payload.IssuedAt.AddDays(_options.OfflineGraceDays) >= DateTimeOffset.UtcNow;

    /// <summary>The sim id from the settings, else the one kept on disk, else a new one kept from now on.</summary>
    private string ResolveSimId()
    {
        if (!string.IsNullOrWhiteSpace(_options.SimId)) return _options.SimId;
        var kept = File.Exists(AppPaths.SimIdFile) ? File.ReadAllText(AppPaths.SimIdFile).Trim() : "";
        if (kept.Length > 0) return kept;
        var simId = Guid.NewGuid().ToString();
        File.WriteAllText(AppPaths.SimIdFile, simId);
        return simId;
    }

    private LicensePayload? ReadCachedToken() =>
        File.Exists(AppPaths.LicenseTokenFile) ? Verify(File.ReadAllText(AppPaths.LicenseTokenFile).Trim()) : null;

    /// <summary>
    /// The payload of a token "payload.signature" (both base64url), or null unless the RSA SHA-256
    /// signature over the payload part verifies with the configured public key, the token is this
    /// bay's and it has not expired.
    /// </summary>
    private LicensePayload? Verify(string? token)
    {
        try
        {
            var parts = token?.Split('.');
            if (parts is not { Length: 2 }) return null;
            using var rsa = RSA.Create();
            rsa.ImportFromPem(_options.PublicKeyPem);
            if (!rsa.VerifyData(Encoding.ASCII.GetBytes(parts[0]), Base64Url.DecodeFromChars(parts[1]),
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                return null;
            var payload = JsonSerializer.Deserialize<LicensePayload>(Base64Url.DecodeFromChars(parts[0]), JsonSerializerOptions.Web);
            return payload is not null && payload.SimId == _simId && payload.LicenseKey == _options.LicenseKey
                && payload.ExpiresAt > DateTimeOffset.UtcNow ? payload : null;
        }
        catch (Exception ex) when (ex is ArgumentException or CryptographicException or FormatException or JsonException)
        {
            return null;
        }
    }

    private static Answer? ParseAnswer(string body)
    {
        try
        {
            return JsonSerializer.Deserialize<Answer>(body, JsonSerializerOptions.Web);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>The server's answer to a check-in: a token when it grants, a reason when it refuses.</summary>
    private sealed record Answer(string? Token, string? Reason);
}
