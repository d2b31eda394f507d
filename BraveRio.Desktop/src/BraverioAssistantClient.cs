/*
 * Sends the assistant's two requests to the signed-in server, speech to text and chat. Every
 * failure becomes a BraverioAssistantException that carries a failure kind and a message for the
 * user. Both public methods follow the same path: check the session through Usable, build an
 * authorised request, let SendAsync turn the HTTP status into a failure kind, then parse the JSON
 * body. A malformed or empty body becomes InvalidResponse.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace BraveRio.Desktop;

internal enum BraverioAssistantFailure { NotSignedIn, Unauthorized, RegionUnavailable, LimitExceeded, ServiceUnavailable, NetworkError, InvalidResponse }

/// <summary>
/// The assistant «Василиса» on Компас оценка Server: speech to text and the chat reply. The server
/// answers 451 where its AI provider does not serve the server's region.
/// </summary>
internal sealed class BraverioAssistantClient
{
    public async Task<string> TranscribeAsync(BraverioServerCredentials credentials, WavRecordingResult recording, CancellationToken cancellationToken)
    {
        var session = Usable(credentials);
        // The request factory gets the normalised base URL, so a stored address with a trailing
        // slash still yields a clean path. The token is not null here because Usable has already
        // checked it.
        using var request = AssistantTranscriptionRequestFactory.Create(WindowsDpapiBraverioServerCredentialStore.NormalizeUrl(session.BaseUrl), session.AccessToken!, recording.AudioBytes);
        var body = await SendAsync(request, cancellationToken).ConfigureAwait(false);
        try { return AssistantTranscriptionProtocol.ParseResponse(body); }
        catch (JsonException) { throw new BraverioAssistantException(BraverioAssistantFailure.InvalidResponse, "Сервер не вернул распознанный текст."); }
    }

    public async Task<string> ChatAsync(BraverioServerCredentials credentials, string message, IReadOnlyList<AssistantHistoryEntry> history, CancellationToken cancellationToken)
    {
        using var request = BraverioServerClient.Authorized(HttpMethod.Post, Usable(credentials), "/api/v1/assistant/chat");
        // A null history is sent as an empty array. Each entry is projected to lower-case role and
        // content fields.
        request.Content = new StringContent(JsonSerializer.Serialize(new { message, history = (history ?? []).Select(x => new { role = x.Role, content = x.Content }) }), Encoding.UTF8, "application/json");
        var body = await SendAsync(request, cancellationToken).ConfigureAwait(false);
        try
        {
            using var document = JsonDocument.Parse(body);
            // A reply counts only when the root is an object whose reply property is a non-blank
            // string. Anything else, including JSON that fails to parse and is swallowed below,
            // ends in the InvalidResponse throw.
            if (document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.TryGetProperty("reply", out var reply) && reply.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(reply.GetString()))
                return reply.GetString()!.Trim();
        }
        catch (JsonException) { }
        throw new BraverioAssistantException(BraverioAssistantFailure.InvalidResponse, "Сервер вернул пустой ответ ассистента.");
    }

    /// <summary>
    /// A session is usable only with a base URL, a token and an expiry still in the future.
    /// Otherwise the call fails with NotSignedIn before any request is built.
    /// </summary>
    private static BraverioServerCredentials Usable(BraverioServerCredentials? credentials) =>
        credentials is { IsUsable: true } ? credentials : throw new BraverioAssistantException(BraverioAssistantFailure.NotSignedIn, "Ассистент работает через Компас оценка Server. Выполните вход под серверной учётной записью.");

    private static async Task<string> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        HttpResponseMessage response;
        try { response = await BraverioServerClient.Client.SendAsync(request, cancellationToken).ConfigureAwait(false); }
        catch (HttpRequestException) { throw new BraverioAssistantException(BraverioAssistantFailure.NetworkError, "Нет связи с Компас оценка Server."); }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested) { throw new BraverioAssistantException(BraverioAssistantFailure.NetworkError, "Сервер ассистента не ответил вовремя."); }
        using (response)
        {
            // Statuses are checked in order: 401, then 451, then 429, then any other non-success
            // code. That last case puts the number in the message, e.g. 503 gives "HTTP 503".
            var code = (int)response.StatusCode;
            if (response.StatusCode == HttpStatusCode.Unauthorized) throw new BraverioAssistantException(BraverioAssistantFailure.Unauthorized, "Серверная сессия завершена. Выполните вход снова.");
            if (code == 451) throw new BraverioAssistantException(BraverioAssistantFailure.RegionUnavailable, "ИИ недоступен в регионе сервера.");
            if (response.StatusCode == HttpStatusCode.TooManyRequests) throw new BraverioAssistantException(BraverioAssistantFailure.LimitExceeded, "Слишком много запросов к ассистенту. Повторите позже.");
            if (!response.IsSuccessStatusCode) throw new BraverioAssistantException(BraverioAssistantFailure.ServiceUnavailable, "Ассистент временно недоступен (HTTP " + code + ").");
            return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}
