/*
 * Wraps the server's mail endpoints on the client side: account setup and testing,
 * synchronisation, listing and reading messages, marking them read, turning a message into a
 * request draft and then a request, and downloading attachments. Every call except the attachment
 * download goes through the generic SendAsync. It attaches the session, serialises an optional
 * JSON body with the shared options, checks the status and deserialises the reply. The request
 * classes are plain bodies, and nothing is validated on the client.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace BraveRio.Desktop;

/// <summary>
/// Body for testing or saving a mailbox account. Protocol defaults to imap and Folder to INBOX when
/// the caller sets neither.
/// </summary>
internal sealed class MailAccountSaveRequest
{
    public string? Provider { get; set; }
    public string Protocol { get; set; } = "imap";
    public string? EmailAddress { get; set; }
    public string? Host { get; set; }
    public int Port { get; set; }
    public string? Security { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }
    public string Folder { get; set; } = "INBOX";
    public bool Enabled { get; set; }
}

internal sealed class MailCreateRequest
{
    public string? SourceMessageId { get; set; }
    public string? RequestNumber { get; set; }
    public string? CustomerName { get; set; }
    public string? CustomerEmail { get; set; }
    public string? CustomerPhone { get; set; }
    public string? Address { get; set; }
    public string? PropertyType { get; set; }
    public int ObjectCount { get; set; }
    public string? Description { get; set; }
    public string? AssignedToUserId { get; set; }
    public DateTimeOffset DueDate { get; set; }
}

/// <summary>
/// The downloaded bytes of an attachment, with the file name taken from the response or from the
/// attachment info.
/// </summary>
internal sealed class MailAttachmentContent { public string FileName { get; set; } = ""; public byte[] Bytes { get; set; } = []; }

/// <summary>
/// The personal mailbox, read by Компас оценка Server over IMAP: the desktop only talks to the
/// server, with the session's Bearer token, under /api/v1/mail/.
/// </summary>
internal sealed class BraverioMailClient
{
    public Task<MailAccountsState> GetAccountStateAsync(BraverioServerCredentials credentials, CancellationToken cancellationToken) =>
        SendAsync<MailAccountsState>(HttpMethod.Get, credentials, "/api/v1/mail/accounts", null, cancellationToken);

    public Task<MailOperationResult> TestAccountAsync(BraverioServerCredentials credentials, MailAccountSaveRequest request, CancellationToken cancellationToken) =>
        SendAsync<MailOperationResult>(HttpMethod.Post, credentials, "/api/v1/mail/accounts/test", request, cancellationToken);

    public Task<MailAccountInfo> SaveAccountAsync(BraverioServerCredentials credentials, MailAccountSaveRequest request, CancellationToken cancellationToken) =>
        SendAsync<MailAccountInfo>(HttpMethod.Post, credentials, "/api/v1/mail/accounts", request, cancellationToken);

    /// <summary>
    /// Passing object as the type makes SendAsync return right after the status check, without
    /// reading a body.
    /// </summary>
    public Task DeleteAccountAsync(BraverioServerCredentials credentials, string accountId, CancellationToken cancellationToken) =>
        SendAsync<object>(HttpMethod.Delete, credentials, "/api/v1/mail/accounts/" + Uri.EscapeDataString(accountId), null, cancellationToken);

    /// <summary>
    /// An empty anonymous object is sent so that the POST carries a {} JSON body rather than no
    /// body.
    /// </summary>
    public Task<MailOperationResult> SynchronizeAsync(BraverioServerCredentials credentials, CancellationToken cancellationToken) =>
        SendAsync<MailOperationResult>(HttpMethod.Post, credentials, "/api/v1/mail/sync", new { }, cancellationToken);

    /// <summary>
    /// Limit is clamped to 1..200 and offset is floored at 0 before they go into the query, e.g.
    /// limit 500 and offset -3 become limit=200&amp;offset=0.
    /// </summary>
    public Task<MailMessagePage> GetMessagesAsync(BraverioServerCredentials credentials, bool unreadOnly, int limit, int offset, CancellationToken cancellationToken) =>
        SendAsync<MailMessagePage>(HttpMethod.Get, credentials, "/api/v1/mail/messages?unreadOnly=" + (unreadOnly ? "true" : "false") + "&limit=" + Math.Clamp(limit, 1, 200) + "&offset=" + Math.Max(0, offset), null, cancellationToken);

    public Task<MailMessageDetail> GetMessageAsync(BraverioServerCredentials credentials, string messageId, CancellationToken cancellationToken) =>
        SendAsync<MailMessageDetail>(HttpMethod.Get, credentials, Message(messageId), null, cancellationToken);

    public Task MarkReadAsync(BraverioServerCredentials credentials, string messageId, CancellationToken cancellationToken) =>
        SendAsync<object>(HttpMethod.Post, credentials, Message(messageId) + "/read", new { }, cancellationToken);

    public Task<MailRequestDraft> GetRequestDraftAsync(BraverioServerCredentials credentials, string messageId, CancellationToken cancellationToken) =>
        SendAsync<MailRequestDraft>(HttpMethod.Get, credentials, Message(messageId) + "/request-draft", null, cancellationToken);

    public Task<MailCreateRequestResult> CreateRequestAsync(BraverioServerCredentials credentials, string messageId, MailCreateRequest request, CancellationToken cancellationToken) =>
        SendAsync<MailCreateRequestResult>(HttpMethod.Post, credentials, Message(messageId) + "/request", request, cancellationToken);

    public async Task<MailAttachmentContent> DownloadAttachmentAsync(BraverioServerCredentials credentials, string messageId, MailAttachmentInfo attachment, CancellationToken cancellationToken)
    {
        using var request = BraverioServerClient.Authorized(HttpMethod.Get, credentials, Message(messageId) + "/attachments/" + Uri.EscapeDataString(attachment.Id));
        using var response = await BraverioServerClient.Client.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await BraverioServerClient.EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        // The extended filename* form is preferred over the plain filename, whose surrounding
        // quotes are trimmed. When the server sends neither, the name from the attachment info is
        // used, or an empty string.
        var name = response.Content.Headers.ContentDisposition?.FileNameStar ?? response.Content.Headers.ContentDisposition?.FileName?.Trim('"');
        return new MailAttachmentContent
        {
            FileName = string.IsNullOrWhiteSpace(name) ? attachment.FileName ?? "" : name,
            Bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false)
        };
    }

    /// <summary>
    /// A null id becomes an empty segment. The id is escaped so that slashes or spaces stay inside
    /// one path segment.
    /// </summary>
    private static string Message(string messageId) => "/api/v1/mail/messages/" + Uri.EscapeDataString(messageId ?? "");

    private static async Task<T> SendAsync<T>(HttpMethod method, BraverioServerCredentials credentials, string path, object? body, CancellationToken cancellationToken) where T : class
    {
        using var request = BraverioServerClient.Authorized(method, credentials, path);
        // Serialising by the runtime type lets anonymous objects and the request classes share
        // this one path.
        if (body != null) request.Content = new StringContent(JsonSerializer.Serialize(body, body.GetType(), BraverioServerClient.JsonOptions), Encoding.UTF8, "application/json");
        using var response = await BraverioServerClient.Client.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await BraverioServerClient.EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        // Callers that expect no body pass object and get null back, so they must not use the
        // result.
        if (typeof(T) == typeof(object)) return null!;
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        // A body that deserialises to null raises InvalidDataException instead of returning null.
        return await JsonSerializer.DeserializeAsync<T>(stream, BraverioServerClient.JsonOptions, cancellationToken).ConfigureAwait(false)
               ?? throw new InvalidDataException("Сервер вернул пустой ответ почты.");
    }
}
