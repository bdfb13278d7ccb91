/*
 * Activates and re-verifies a machine-bound cloud license over HTTP/3. ActivationClient sends an
 * activation code, then stores the returned token encrypted with Windows data protection in the
 * user's local application data folder. On later checks it loads that token, checks its format and
 * sends it to a verify endpoint. Every request carries a machine key that MachineIdentity derives
 * from the Windows MachineGuid, and replies pass through CloudService's size-capped JSON reader.
 * After the first successful load or activation, the decrypted token is cached in the instance, so
 * the file is not read again.
 */
namespace ActivationMarkup;

using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.DataProtection;

internal sealed class ActivationClient
{
    /// <summary>
    /// Gives 32 lowercase hex characters with the hyphens removed. The registry is read during
    /// construction, so a missing MachineGuid throws from the constructor.
    /// </summary>
    private readonly string machineKey = MachineIdentity.GetMachineId().Replace("-", "").ToLowerInvariant();
    private readonly string tokenPath = Path.Combine(CloudService.DataDirectory, "cloud-activation.bin");
    /// <summary>
    /// Stays null until a successful load or activation, and is reset to null when a loaded token
    /// fails the format check.
    /// </summary>
    private string? cloudToken;

    public async Task<CloudLicense> EnsureActivatedAsync(CancellationToken cancellationToken)
    {
        if (this.cloudToken is null)
        {
            try
            {
                var data = await File.ReadAllBytesAsync(this.tokenPath, cancellationToken);
                // Rejects empty or oversized files before any decryption is attempted.
                if (data.Length > 4096 || data.Length == 0)
                {
                    return new(ActivationStatus.Invalid, null);
                }
                // Unprotecting uses the parameterless provider, because the protection descriptor
                // is carried inside the protected data.
                var buffer = await new DataProtectionProvider().UnprotectAsync(CryptographicBuffer.CreateFromByteArray(data));
                this.cloudToken = CryptographicBuffer.ConvertBinaryToString(BinaryStringEncoding.Utf8, buffer);
                if (!IsValidToken(this.cloudToken))
                {
                    this.cloudToken = null;
                    return new(ActivationStatus.Invalid, null);
                }
            }
            catch (FileNotFoundException)
            {
                return new(ActivationStatus.NotFound, null);
            }
            catch (DirectoryNotFoundException)
            {
                return new(ActivationStatus.NotFound, null);
            }
            catch (COMException)
            {
                return new(ActivationStatus.Invalid, null);
            }
        }
        // The server's status becomes the result, and any token it returns here is ignored.
        // Network and parse errors propagate to the caller.
        return (await PostAsync("api/verify", this.cloudToken, null, cancellationToken)).Item1;
    }

    public async Task<CloudLicense> ActivateAsync(string code, CancellationToken cancellationToken)
    {
        // Codes are normalized before sending, for example " ab12-cd " becomes "AB12-CD".
        var (result, token) = await PostAsync("api/activate", null, code.Trim().ToUpperInvariant(), cancellationToken);
        if (result.Status == ActivationStatus.Activated && token is not null)
        {
            // The LOCAL=user descriptor binds the encrypted token to the current Windows user.
            var protectedBuffer = await new DataProtectionProvider("LOCAL=user").ProtectAsync(CryptographicBuffer.ConvertStringToBinary(token, BinaryStringEncoding.Utf8));
            CryptographicBuffer.CopyToByteArray(protectedBuffer, out var bytes);
            Directory.CreateDirectory(CloudService.DataDirectory);
            // Writing to a random temp name and then moving it over the token file keeps a
            // half-written file from replacing an existing token.
            var tempPath = Path.Combine(CloudService.DataDirectory, $"{Guid.NewGuid():N}.tmp");
            try
            {
                await File.WriteAllBytesAsync(tempPath, bytes, cancellationToken);
                File.Move(tempPath, this.tokenPath, overwrite: true);
                this.cloudToken = token;
            }
            finally
            {
                // After a successful move the temp file is gone, so this only deletes it when the
                // write or the move failed.
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            return result;
        }
        return result;
    }

    private async Task<(CloudLicense, string?)> PostAsync(string path, string? token, string? code, CancellationToken cancellationToken)
    {
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Sets a 12-second deadline for the whole exchange on top of the caller's token, because
        // HttpClient's own timeout is disabled.
        timeoutSource.CancelAfter(TimeSpan.FromSeconds(12));
        using HttpRequestMessage request = new(HttpMethod.Post, new Uri(CloudService.BaseUri, path));
        request.Version = HttpVersion.Version30;
        // Only HTTP/3 is accepted, with no fallback to older versions.
        request.VersionPolicy = HttpVersionPolicy.RequestVersionExact;
        request.Headers.Add("X-VideoTools-Machine", this.machineKey);
        if (token is not null)
        {
            request.Headers.Add("X-VideoTools-Cloud", token);
        }
        // The body is sent even for verify calls, where it serializes as {"code":null}.
        request.Content = JsonContent.Create(new { code });
        // The HTTP status code is not consulted, so the outcome comes entirely from the JSON body.
        using var response = await CloudService.Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeoutSource.Token);
        using var document = await CloudService.ReadJsonAsync(response, 4096, timeoutSource.Token);
        var root = document.RootElement;
        // A missing or non-string status, or an unknown name, throws instead of mapping to a
        // status.
        var status = Enum.Parse<ActivationStatus>(root.GetProperty("status").GetString()!);
        // expiresAt is optional, and an absent, non-string or unparseable value yields null.
        var expiresAt = root.TryGetProperty("expiresAt", out var expiresElement) && expiresElement.ValueKind is JsonValueKind.String &&
            DateTimeOffset.TryParse(expiresElement.GetString(), out var parsed)
            ? parsed
            : default(DateTimeOffset?);
        // GetString throws if cloudToken is present but is neither a string nor null.
        return (new CloudLicense(status, expiresAt), root.TryGetProperty("cloudToken", out var tokenElement) ? tokenElement.GetString() : null);
    }

    private static bool IsValidToken(string? token)
    {
        // Accepts exactly 64 hex digits in either case.
        return token is not null && token.Length == 64 && token.All(Uri.IsHexDigit);
    }
}

internal static class CloudService
{
    public static readonly Uri BaseUri = new("https://videotools-cloud.example/");
    public static readonly string DataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VideoTools");
    /// <summary>
    /// Redirects and cookies are off, and pooled connections are recycled every 10 minutes so new
    /// DNS answers get used.
    /// </summary>
    public static readonly HttpClient Http = new(new SocketsHttpHandler()
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        ConnectTimeout = TimeSpan.FromSeconds(10),
        PooledConnectionLifetime = TimeSpan.FromMinutes(10)
    })
    {
        // The timeout is infinite because each call enforces its own deadline through its
        // cancellation token.
        Timeout = Timeout.InfiniteTimeSpan
    };

    public static async Task<JsonDocument> ReadJsonAsync(HttpResponseMessage response, int maxBytes, CancellationToken cancellationToken)
    {
        var contentLength = response.Content.Headers.ContentLength;
        // A declared length that is too large is rejected early. A missing length (null) passes
        // here and is checked while reading.
        if (contentLength > maxBytes)
        {
            throw new InvalidDataException("服务器响应超出限制。");
        }
        await using (var stream = await response.Content.ReadAsStreamAsync(cancellationToken))
        {
            // One spare byte exposes oversized bodies; with maxBytes 4096, reading 4097 bytes
            // means the body is too large.
            var buffer = new byte[maxBytes + 1];
            // Stops when the buffer is full or the stream ends, so a short body simply yields
            // fewer bytes.
            var read = await stream.ReadAtLeastAsync(buffer, buffer.Length, throwOnEndOfStream: false, cancellationToken);
            if (read > maxBytes)
            {
                throw new InvalidDataException("服务器响应超出限制。");
            }
            return JsonDocument.Parse(buffer.AsMemory(0, read));
        }
    }
}

internal static class MachineIdentity
{
    internal static string GetMachineId()
    {
        using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var cryptographyKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        // Fails when the key or value is missing, is not a GUID, or is the empty GUID.
        if (cryptographyKey?.GetValue("MachineGuid") is not string value || !Guid.TryParse(value, out var machineGuid) || machineGuid == Guid.Empty)
        {
            throw new InvalidOperationException("无法读取 Windows 机器标识。");
        }

        // The GUID is hashed behind a fixed, versioned prefix instead of being used directly.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes($"VideoTools/Machine/1/{machineGuid:D}"));
        // The first 16 bytes become 32 uppercase hex characters, which are then joined as eight
        // 4-character groups.
        var hex = Convert.ToHexString(hash.AsSpan(..16));
        return string.Join('-', Enumerable.Range(0, 8).Select(group => hex.Substring(group * 4, 4)));
    }
}
