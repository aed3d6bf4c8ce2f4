/*
 * Posts one contact message as JSON to the contact route under the API base address and turns
 * every outcome into a ContactSubmitResult. The result holds a success flag plus text to show,
 * which is the server's own message when it gave one and a built-in message otherwise. Network
 * errors, unreadable replies and timeouts are logged and reported as failures instead of thrown. A
 * cancellation the caller asked for still propagates.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace FenriTra.App.Services;

/// <summary>
/// Posts the contact form to the monitor API, which answers with a message to show either way.
/// </summary>
public sealed class ContactService : IContactService
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// The client is shared by every instance. Its 15-second timeout ends in a
    /// TaskCanceledException while the caller's token is not cancelled, and the filter below counts
    /// that as a failure.
    /// </summary>
    private static readonly HttpClient ContactHttpClient = new(NetworkHttpClientFactory.CreateHandler())
    {
        Timeout = TimeSpan.FromSeconds(15)
    };

    private readonly string _apiBaseUrl;
    private readonly ILoggingService _loggingService;

    public ContactService(string apiBaseUrl, ILoggingService loggingService)
    {
        // Trailing slashes are trimmed and exactly one is added, so the contact route is always
        // joined with a single slash.
        _apiBaseUrl = apiBaseUrl.TrimEnd('/') + "/";
        _loggingService = loggingService;
    }

    public async Task<ContactSubmitResult> SubmitAsync(
        string category,
        string message,
        string? email,
        string? playerName,
        CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await ContactHttpClient.PostAsJsonAsync(
                _apiBaseUrl + "contact",
                new ContactRequest(category, message, email, playerName),
                JsonOptions,
                cancellationToken);
            // The reply is read before the status check so that a refusal can carry the server's
            // reason; a body that isn't JSON throws JsonException.
            var reply = await response.Content.ReadFromJsonAsync<ContactReply>(JsonOptions, cancellationToken);
            var replyMessage = reply?.Message?.Trim() ?? string.Empty;
            if (!response.IsSuccessStatusCode)
            {
                _loggingService.Warn($"Contact message refused ({(int)response.StatusCode}): {replyMessage}");
                return new ContactSubmitResult(false, replyMessage.Length > 0 ? replyMessage : $"The message was refused ({(int)response.StatusCode}).");
            }

            _loggingService.Info("Contact message sent.");
            return new ContactSubmitResult(true, replyMessage.Length > 0 ? replyMessage : "Message sent.");
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException
            || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            _loggingService.Warn($"Contact message could not be sent: {ex.Message}");
            return new ContactSubmitResult(false, "The message could not be sent. Please try again later.");
        }
    }

    private sealed record ContactRequest(string? Category, string Message, string? Email, string? PlayerName);

    private sealed class ContactReply
    {
        public string? Message { get; set; }
    }
}
