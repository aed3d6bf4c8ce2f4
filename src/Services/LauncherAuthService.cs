/*
 * Obtains a short-lived access token for this installation by proving it holds a per-install ECDSA
 * key. On first use it creates a P-256 key pair and a random 32-hex-digit install ID. The private
 * key is encrypted with Windows DPAPI for the current user, and the identity is saved as JSON
 * under local application data. Each refresh registers the public key to get a challenge, signs
 * the challenge, and exchanges the signature for a token, which is cached until 30 seconds before
 * it expires. Some failure responses count as the backend lacking this flow, and these stop
 * further attempts for five minutes.
 */
using System.IO;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenriTra.App.Services;


/// <summary>
/// Signals that no token could be obtained. IsBackendCompatibilityIssue separates a backend without
/// launcher auth from other failures, and every throw of this type in this service sets it to true.
/// </summary>
public sealed class LauncherAuthUnavailableException : Exception
{
    public LauncherAuthUnavailableException(string message, bool isBackendCompatibilityIssue, Exception? innerException = null)
        : base(message, innerException)
    {
        IsBackendCompatibilityIssue = isBackendCompatibilityIssue;
    }

    public bool IsBackendCompatibilityIssue { get; }
}

public sealed class LauncherAuthService : ILauncherAuthService
{
    /// <summary>
    /// Shared by all instances; each request to either endpoint gets at most 12 seconds.
    /// </summary>
    private static readonly HttpClient AuthHttpClient = new(NetworkHttpClientFactory.CreateHandler())
    {
        Timeout = TimeSpan.FromSeconds(12)
    };
    /// <summary>
    /// Indented output only affects the saved identity file; case-insensitive matching applies when
    /// reading responses and the file, on top of the explicit snake_case names on the DTOs.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };
    private static readonly TimeSpan BackendCompatibilityCooldown = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Static, so loading and creating the identity file is serialized across every instance, while
    /// _tokenLock guards only one instance's token cache.
    /// </summary>
    private static readonly SemaphoreSlim IdentityLock = new(1, 1);

    private static readonly string AppDataRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SyviRio",
        "FenriTra");
    private static readonly string AppDataDataRoot = Path.Combine(AppDataRoot, "Data");

    private readonly ILoggingService _loggingService;
    private LauncherIdentityState? _identity;
    private readonly SemaphoreSlim _tokenLock = new(1, 1);
    /// <summary>
    /// The token cache and the compatibility cooldown are only touched while _tokenLock is held,
    /// since CreateLauncherAuthException is reached only from inside GetAccessTokenAsync.
    /// </summary>
    private string _cachedAccessToken = string.Empty;
    private DateTimeOffset _cachedAccessTokenExpiresAtUtc = DateTimeOffset.MinValue;
    private string _cachedCompatibilityFailureMessage = string.Empty;
    private DateTimeOffset _cachedCompatibilityFailureExpiresAtUtc = DateTimeOffset.MinValue;

    public LauncherAuthService(ILoggingService loggingService)
    {
        _loggingService = loggingService;
    }

    /// <summary>
    /// Empty until the first token request has loaded or created an identity.
    /// </summary>
    public string InstallId => _identity?.InstallId ?? string.Empty;

    public async Task<string> GetAccessTokenAsync(CancellationToken cancellationToken = default)
    {
        await _tokenLock.WaitAsync(cancellationToken);
        try
        {
            var now = DateTimeOffset.UtcNow;
            // Refreshes 30 seconds early: a token expiring at 12:00:00 is returned only until
            // 11:59:30, so a caller never gets one that is about to lapse.
            if (!string.IsNullOrWhiteSpace(_cachedAccessToken) &&
                now < _cachedAccessTokenExpiresAtUtc.AddSeconds(-30))
            {
                return _cachedAccessToken;
            }

            // While a compatibility failure is inside its cooldown, the last message is thrown
            // again without any network call.
            if (!string.IsNullOrWhiteSpace(_cachedCompatibilityFailureMessage) &&
                now < _cachedCompatibilityFailureExpiresAtUtc)
            {
                throw new LauncherAuthUnavailableException(
                    _cachedCompatibilityFailureMessage,
                    isBackendCompatibilityIssue: true);
            }

            // The steps must run in this order. Registering the public key yields the challenge,
            // and the token exchange needs both that challenge and its signature.
            var identity = await LoadOrCreateIdentityAsync(cancellationToken);
            var challenge = await RegisterInstallAsync(identity, cancellationToken);
            var signature = SignChallenge(identity, challenge.ChallengeToken);
            var token = await ExchangeAccessTokenAsync(identity.InstallId, challenge.ChallengeToken, signature, cancellationToken);

            _cachedAccessToken = token.AccessToken.Trim();
            _cachedAccessTokenExpiresAtUtc = token.ExpiresAt;
            // A successful exchange clears any cooldown, so a later failure starts a fresh one.
            _cachedCompatibilityFailureMessage = string.Empty;
            _cachedCompatibilityFailureExpiresAtUtc = DateTimeOffset.MinValue;
            _loggingService.Debug($"Launcher auth token refreshed for install {identity.InstallId} until {_cachedAccessTokenExpiresAtUtc:O}.");
            return _cachedAccessToken;
        }
        finally
        {
            _tokenLock.Release();
        }
    }

    /// <summary>
    /// Makes the next GetAccessTokenAsync run the full register and exchange. The identity and any
    /// compatibility cooldown stay in place, and it blocks synchronously on the same lock.
    /// </summary>
    public void InvalidateCachedToken()
    {
        _tokenLock.Wait();
        try
        {
            _cachedAccessToken = string.Empty;
            _cachedAccessTokenExpiresAtUtc = DateTimeOffset.MinValue;
        }
        finally
        {
            _tokenLock.Release();
        }
    }

    private async Task<LauncherIdentityState> LoadOrCreateIdentityAsync(CancellationToken cancellationToken)
    {
        // Fast path without the lock; the second check under the lock stops two callers from both
        // reading or creating the file.
        if (_identity is not null)
        {
            return _identity;
        }

        await IdentityLock.WaitAsync(cancellationToken);
        try
        {
            if (_identity is not null)
            {
                return _identity;
            }

            var statePath = GetIdentityStatePath();
            if (File.Exists(statePath))
            {
                try
                {
                    var raw = await File.ReadAllTextAsync(statePath, cancellationToken);
                    var loaded = JsonSerializer.Deserialize<LauncherIdentityState>(raw, JsonOptions);
                    // A file that parses but fails validation, or one that cannot be read or
                    // parsed, falls through to creating a new identity. That overwrites the file
                    // and produces a new install ID.
                    if (loaded is not null && IsIdentityStateUsable(loaded))
                    {
                        _identity = loaded;
                        return loaded;
                    }

                    _loggingService.Warn("Launcher identity file was invalid. Regenerating install identity.");
                }
                catch (Exception ex)
                {
                    _loggingService.Warn($"Failed to load launcher identity. Regenerating. Reason: {ex.Message}");
                }
            }

            _identity = await CreateIdentityAsync(statePath, cancellationToken);
            return _identity;
        }
        finally
        {
            IdentityLock.Release();
        }
    }

    private async Task<LauncherIdentityState> CreateIdentityAsync(string statePath, CancellationToken cancellationToken)
    {
        // Makes sure the Data folder exists before the file is written.
        Directory.CreateDirectory(Path.GetDirectoryName(statePath)!);

        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var privateKey = ecdsa.ExportPkcs8PrivateKey();
        var publicKey = ecdsa.ExportSubjectPublicKeyInfo();
        // With CurrentUser scope only the same Windows user account can decrypt the key. Anywhere
        // else, validation throws, counts as unusable, and a new identity is made.
        var protectedPrivateKey = ProtectedData.Protect(privateKey, null, DataProtectionScope.CurrentUser);

        var state = new LauncherIdentityState
        {
            InstallId = Guid.NewGuid().ToString("N"),
            PublicKeyPem = ToPem("PUBLIC KEY", publicKey),
            ProtectedPrivateKey = Convert.ToBase64String(protectedPrivateKey),
            CreatedAtUtc = DateTimeOffset.UtcNow
        };

        var raw = JsonSerializer.Serialize(state, JsonOptions);
        await File.WriteAllTextAsync(statePath, raw, Encoding.UTF8, cancellationToken);
        _loggingService.Info($"Created protected launcher install identity {state.InstallId}.");
        return state;
    }

    private async Task<LauncherRegisterResponse> RegisterInstallAsync(LauncherIdentityState identity, CancellationToken cancellationToken)
    {
        var baseUrl = "https://api.mod-hub.example".TrimEnd('/');
        var url = $"{baseUrl}/launcher/auth/register";
        var payload = new LauncherRegisterRequest
        {
            InstallId = identity.InstallId,
            PublicKeyPem = identity.PublicKeyPem
        };

        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(JsonSerializer.Serialize(payload, JsonOptions), Encoding.UTF8, "application/json")
        };

        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // The install ID is sent both in the JSON body and in this header.
        request.Headers.TryAddWithoutValidation("X-Launcher-Install-Id", identity.InstallId);

        using var response = await AuthHttpClient.SendAsync(request, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw CreateLauncherAuthException("register", response.StatusCode, body);
        }

        var result = JsonSerializer.Deserialize<LauncherRegisterResponse>(body, JsonOptions);
        // A success status without a challenge token raises a plain InvalidOperationException, so
        // it starts no cooldown.
        if (result is null || string.IsNullOrWhiteSpace(result.ChallengeToken))
        {
            throw new InvalidOperationException("Launcher register response did not return a challenge token.");
        }

        return result;
    }

    private async Task<LauncherTokenResponse> ExchangeAccessTokenAsync(
        string installId,
        string challengeToken,
        string signature,
        CancellationToken cancellationToken)
    {
        var baseUrl = "https://api.mod-hub.example".TrimEnd('/');
        var url = $"{baseUrl}/launcher/auth/token";
        var payload = new LauncherTokenRequest
        {
            InstallId = installId,
            ChallengeToken = challengeToken,
            Signature = signature
        };

        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(JsonSerializer.Serialize(payload, JsonOptions), Encoding.UTF8, "application/json")
        };

        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        request.Headers.TryAddWithoutValidation("X-Launcher-Install-Id", installId);

        using var response = await AuthHttpClient.SendAsync(request, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw CreateLauncherAuthException("token", response.StatusCode, body);
        }

        var result = JsonSerializer.Deserialize<LauncherTokenResponse>(body, JsonOptions);
        if (result is null || string.IsNullOrWhiteSpace(result.AccessToken))
        {
            throw new InvalidOperationException("Launcher token response did not return an access token.");
        }

        return result;
    }

    /// <summary>
    /// Accepts a stored identity only if all three strings are present, the ID is 32 hex digits,
    /// and the private key decrypts, imports and reproduces the stored public key. Any exception
    /// during that check counts as unusable.
    /// </summary>
    private static bool IsIdentityStateUsable(LauncherIdentityState state)
    {
        if (state is null ||
            string.IsNullOrWhiteSpace(state.InstallId) ||
            string.IsNullOrWhiteSpace(state.PublicKeyPem) ||
            string.IsNullOrWhiteSpace(state.ProtectedPrivateKey))
        {
            return false;
        }

        if (state.InstallId.Length != 32 || !state.InstallId.All(Uri.IsHexDigit))
        {
            return false;
        }

        try
        {
            var privateKey = ProtectedData.Unprotect(Convert.FromBase64String(state.ProtectedPrivateKey), null, DataProtectionScope.CurrentUser);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportPkcs8PrivateKey(privateKey, out _);
            var publicKey = ecdsa.ExportSubjectPublicKeyInfo();
            // The stored PEM is trimmed before the ordinal comparison, so whitespace around it is
            // ignored, but its inner line breaks must match ToPem's 64-character layout.
            return string.Equals(ToPem("PUBLIC KEY", publicKey), state.PublicKeyPem.Trim(), StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }

    private static string SignChallenge(LauncherIdentityState identity, string challengeToken)
    {
        var privateKey = ProtectedData.Unprotect(
            Convert.FromBase64String(identity.ProtectedPrivateKey),
            null,
            DataProtectionScope.CurrentUser);

        using var ecdsa = ECDsa.Create();
        ecdsa.ImportPkcs8PrivateKey(privateKey, out _);
        // The signed bytes are this fixed prefix plus the trimmed challenge in UTF-8; changing
        // either one changes the signature. SignData hashes with SHA-256, and .NET returns the
        // signature as raw r||s (IEEE P1363), which is then base64-encoded.
        var message = Encoding.UTF8.GetBytes($"FenriTra.AuthChallenge:{challengeToken.Trim()}");
        return Convert.ToBase64String(ecdsa.SignData(message, HashAlgorithmName.SHA256));
    }

    private static string GetIdentityStatePath()
    {
        return Path.Combine(AppDataDataRoot, "launcher-auth.json");
    }

    /// <summary>
    /// Builds the exception for a non-success response. A compatibility failure also starts or
    /// extends the five-minute cooldown. The warning is logged only when the previous cooldown has
    /// lapsed or the message text has changed, so identical repeat failures are not logged again.
    /// </summary>
    private Exception CreateLauncherAuthException(string phase, System.Net.HttpStatusCode statusCode, string body)
    {
        var trimmedBody = body?.Trim() ?? string.Empty;
        var message = $"Launcher {phase} request failed ({(int)statusCode}): {trimmedBody}";

        if (!IsBackendCompatibilityFailure(statusCode, trimmedBody))
        {
            // Any other response becomes a plain InvalidOperationException and starts no cooldown,
            // for example a 500 whose body has none of the matched phrases.
            return new InvalidOperationException(message);
        }

        var shouldLogWarning =
            DateTimeOffset.UtcNow >= _cachedCompatibilityFailureExpiresAtUtc ||
            !string.Equals(_cachedCompatibilityFailureMessage, message, StringComparison.Ordinal);

        _cachedCompatibilityFailureMessage = message;
        _cachedCompatibilityFailureExpiresAtUtc = DateTimeOffset.UtcNow.Add(BackendCompatibilityCooldown);

        if (shouldLogWarning)
        {
            _loggingService.Warn(
                $"Launcher auth backend is not ready for token-based launcher access. Falling back to local-only behavior for {BackendCompatibilityCooldown.TotalMinutes:0} minutes. Reason: {message}");
        }

        return new LauncherAuthUnavailableException(message, isBackendCompatibilityIssue: true);
    }

    /// <summary>
    /// True if the body contains any of three phrases, matched case-insensitively, or if the status
    /// is 401, 403, 404, 405 or 503.
    /// </summary>
    private static bool IsBackendCompatibilityFailure(System.Net.HttpStatusCode statusCode, string body)
    {
        if (body.Contains("missing api key", StringComparison.OrdinalIgnoreCase) ||
            body.Contains("invalid api key", StringComparison.OrdinalIgnoreCase) ||
            body.Contains("launcher auth not configured", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return statusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden
            or System.Net.HttpStatusCode.NotFound or System.Net.HttpStatusCode.MethodNotAllowed
            or System.Net.HttpStatusCode.ServiceUnavailable;
    }

    /// <summary>
    /// Wraps the base64 at 64 characters per line, so a 124-character string gives lines of 64 and
    /// 60. The END line has no trailing newline, which lets it equal the trimmed stored PEM.
    /// </summary>
    private static string ToPem(string label, byte[] bytes)
    {
        var builder = new StringBuilder();
        builder.AppendLine($"-----BEGIN {label}-----");
        var base64 = Convert.ToBase64String(bytes);
        for (var offset = 0; offset < base64.Length; offset += 64)
        {
            var chunkLength = Math.Min(64, base64.Length - offset);
            builder.AppendLine(base64.Substring(offset, chunkLength));
        }

        builder.Append($"-----END {label}-----");
        return builder.ToString();
    }

    /// <summary>
    /// Shape of the saved identity file; the private key field holds base64 of the DPAPI-encrypted
    /// PKCS#8 bytes.
    /// </summary>
    private sealed class LauncherIdentityState
    {
        [JsonPropertyName("install_id")]
        public string InstallId { get; set; } = string.Empty;

        [JsonPropertyName("public_key_pem")]
        public string PublicKeyPem { get; set; } = string.Empty;

        [JsonPropertyName("protected_private_key")]
        public string ProtectedPrivateKey { get; set; } = string.Empty;

        [JsonPropertyName("created_at_utc")]
        public DateTimeOffset CreatedAtUtc { get; set; }
    }

    private sealed class LauncherRegisterRequest
    {
        [JsonPropertyName("install_id")]
        public string InstallId { get; set; } = string.Empty;

        [JsonPropertyName("public_key_pem")]
        public string PublicKeyPem { get; set; } = string.Empty;
    }

    private sealed class LauncherRegisterResponse
    {
        [JsonPropertyName("challenge_token")]
        public string ChallengeToken { get; set; } = string.Empty;

        [JsonPropertyName("challenge_expires_at")]
        public DateTimeOffset ChallengeExpiresAt { get; set; }

        [JsonPropertyName("access_token_ttl_seconds")]
        public long AccessTokenTtlSeconds { get; set; }
    }

    private sealed class LauncherTokenRequest
    {
        [JsonPropertyName("install_id")]
        public string InstallId { get; set; } = string.Empty;

        [JsonPropertyName("challenge_token")]
        public string ChallengeToken { get; set; } = string.Empty;

        [JsonPropertyName("signature")]
        public string Signature { get; set; } = string.Empty;
    }

    private sealed class LauncherTokenResponse
    {
        [JsonPropertyName("access_token")]
        public string AccessToken { get; set; } = string.Empty;

        /// <summary>
        /// Absolute expiry that sets the cache window in GetAccessTokenAsync.
        /// </summary>
        [JsonPropertyName("expires_at")]
        public DateTimeOffset ExpiresAt { get; set; }
    }
}
