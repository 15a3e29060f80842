/*
 * Wraps a chat service behind REST calls and one Socket.IO connection. Every REST call builds its
 * request in CreateRequest, which joins the base address to the path and adds the shared headers,
 * the bearer token and a tenant header. GetAsync, PostAsync or PatchAsync then send it and
 * deserialize the JSON reply, and an empty reply becomes an exception. ConnectAsync keeps one
 * socket that sends bcq_join with the token on each connect and turns server events into the
 * class's C# events. Uploads go through a second HttpClient with a longer timeout and stream the
 * file through ProgressStreamContent, which throttles progress reports to whole-percent steps. The
 * class keeps no user state beyond the socket, so callers pass the encoded user and token to each
 * call.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Windows;
using SocketIOClient;

namespace CalvaVan;

public sealed class BcqClient : IAsyncDisposable
{
    /// <summary>
    /// The base address is a property, so it is resolved again on each request and on each socket
    /// build rather than captured once.
    /// </summary>
    private static string RemoteApi => LorvalixApiBase.Resolve("https://chat-backend.example/api");
    /// <summary>
    /// Ordinary REST calls give up after 20 seconds. Uploads use the separate client below, so a
    /// large file does not hit this limit.
    /// </summary>
    private readonly HttpClient _http = new()
    {
        Timeout = TimeSpan.FromSeconds(20),
    };
    private readonly HttpClient _uploadHttp = new()
    {
        Timeout = TimeSpan.FromMinutes(30),
    };
    /// <summary>
    /// Only one socket is kept. ConnectAsync replaces it unless it is still connected, and
    /// DisposeAsync closes it.
    /// </summary>
    private SocketIO? _socket;

    /// <summary>
    /// These events are raised from the socket handlers registered in ConnectAsync, with each
    /// payload deserialized from the matching server event.
    /// </summary>
    public event Action<BcqMessage>? MessageCreated;
    public event Action<BcqMessage>? MessageUpdated;
    public event Action<BcqIdentity>? PresenceUpdated;
    public event Action<BcqConversation>? ConversationUpdated;
    /// <summary>
    /// Receives only the strings "Connected" and "Disconnected", from the socket's connect and
    /// disconnect handlers.
    /// </summary>
    public event Action<string>? ConnectionStatusChanged;
    /// <summary>
    /// Raised on the server's bcq_ready event, which carries no payload the client reads.
    /// </summary>
    public event Action? SessionReady;

    public async Task<IReadOnlyList<BcqConversation>> GetOverviewAsync(
        string encodedUser,
        string token)
    {
        var response = await GetAsync<BcqConversationsResponse>(
            $"/v4/bcq/conversations/{encodedUser}?compact=1",
            token);
        // A missing conversations field becomes an empty list, so callers never get null.
        return response.Conversations ?? [];
    }

    /// <summary>Loads the identity and the compact conversation overview.</summary>
    public async Task<BcqBootstrap> LoadBootstrapAsync(string encodedUser, string token)
    {
        // The two requests run one after the other, and a failure in the first means the second is
        // never sent. The identity is required and throws if absent, while missing conversations
        // fall back to empty.
        var identityResponse = await GetAsync<BcqIdentityResponse>(
            $"/v4/bcq/me/{encodedUser}",
            token);
        var convoResponse = await GetAsync<BcqConversationsResponse>(
            $"/v4/bcq/conversations/{encodedUser}?compact=1",
            token);
        return new BcqBootstrap(
            identityResponse.Identity ?? throw new InvalidOperationException("BCQ identity was not returned."),
            convoResponse.Conversations ?? []);
    }

    /// <summary>Loads the user id, identity and conversations in one request.</summary>
    public async Task<BcqSession> LoadSessionAsync(string token)
    {
        // Unlike LoadBootstrapAsync, this path needs no encoded user: the server works out the
        // user from the token and returns its id alongside the rest.
        var response = await GetAsync<BcqSessionResponse>(
            "/v4/bcq/session",
            token);
        return new BcqSession(
            response.UserId,
            response.Identity ?? throw new InvalidOperationException("BCQ identity was not returned."),
            response.Conversations ?? []);
    }

    public async Task<IReadOnlyList<BcqMessage>> GetMessagesAsync(
        string encodedUser,
        int conversationId,
        string token,
        int? beforeMessageId = null)
    {
        // The path already opens its query with ?limit=60, so the cursor joins with &. For
        // example, beforeMessageId 500 gives "...messages?limit=60&before_id=500", and null leaves
        // only the first 60.
        var suffix = beforeMessageId is null ? string.Empty : $"&before_id={beforeMessageId}";
        var response = await GetAsync<BcqMessagesResponse>(
            $"/v4/bcq/conversation/{encodedUser}/{conversationId}/messages?limit=60{suffix}",
            token);
        return response.Messages ?? [];
    }

    /// <summary>Sends a text message together with optional, already uploaded
    /// <paramref name="attachments"/>.</summary>
    public Task<BcqMessageResponse> SendMessageAsync(
        string encodedUser,
        int conversationId,
        string text,
        string token,
        IReadOnlyList<BcqAttachment>? attachments = null)
    {
        // The anonymous property names become the wire field names. With no attachments, an empty
        // array is sent rather than null.
        var payload = new
        {
            content = text,
            attachments = attachments?.Select(item => new
            {
                kind = item.Kind,
                file_name = item.FileName,
                storage_path = item.StoragePath,
                content_type = item.ContentType,
                file_size_bytes = item.FileSizeBytes,
                public_url = item.PublicUrl,
                thumbnail_url = item.ThumbnailUrl,
                stream_mp4_url = item.StreamMp4Url,
                allow_download = item.AllowDownload,
            }).ToArray() ?? Array.Empty<object>(),
        };

        return PostAsync<BcqMessageResponse>(
            $"/v4/bcq/conversation/{encodedUser}/{conversationId}/messages",
            payload,
            token);
    }

    /// POST /v4/bcq/conversation/{user}/{id}/messages/{message_id}/like
    public Task<BcqMessageResponse> ToggleMessageLikeAsync(
        string encodedUser,
        int conversationId,
        int messageId,
        string token)
    {
        // The empty object still makes PostAsync send a JSON body of {}. The updated message comes
        // back in the reply.
        return PostAsync<BcqMessageResponse>(
            $"/v4/bcq/conversation/{encodedUser}/{conversationId}/messages/{messageId}/like",
            new { },
            token);
    }

    /// DELETE /v4/bcq/conversation/{user}/{id}/messages/{message_id}
    public async Task DeleteMessageAsync(
        string encodedUser,
        int conversationId,
        int messageId,
        string token)
    {
        // Deletion skips the helpers: there is no body to read, and a failed status throws the
        // generic HttpRequestException without the server's message.
        using var request = CreateRequest(
            HttpMethod.Delete,
            $"/v4/bcq/conversation/{encodedUser}/{conversationId}/messages/{messageId}",
            token);

        using var response = await _http.SendAsync(request);
        response.EnsureSuccessStatusCode();
    }

    public async Task<IReadOnlyList<BcqAttachment>> UploadAttachmentAsync(
        string encodedUser,
        int conversationId,
        string filePath,
        string token,
        bool allowDownload = true,
        IProgress<BcqUploadProgress>? progress = null)
    {
        // The stream stays open until the request has been sent, because ProgressStreamContent
        // reads from it only while the multipart body is written.
        await using var fileStream = File.OpenRead(filePath);
        using var content = new MultipartFormDataContent();
        // The flag travels as a separate form field, written as the literal text true or false.
        content.Add(new StringContent(allowDownload ? "true" : "false"), "allow_download");

        using var progressContent = new ProgressStreamContent(fileStream, progress);
        // The part's content type comes from the file extension alone. Unknown extensions fall
        // back to application/octet-stream.
        progressContent.Headers.ContentType = new MediaTypeHeaderValue(GetContentType(filePath));
        content.Add(progressContent, "files", Path.GetFileName(filePath));

        using var request = CreateRequest(
            HttpMethod.Post,
            $"/v4/bcq/conversation/{encodedUser}/{conversationId}/attachments",
            token);
        request.Content = content;

        // Sent with the 30-minute client, since a large file can take far longer than the 20
        // seconds allowed for other calls.
        using var response = await _uploadHttp.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            string? reason = null;
            try
            {
                // The body is read as text and parsed only to find a top-level string "message". A
                // body that is not JSON, or has no such field, leads to a message like "Upload
                // failed (HTTP 413).".
                var json = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("message", out var messageEl) &&
                    messageEl.ValueKind == JsonValueKind.String)
                {
                    reason = messageEl.GetString();
                }
            }
            catch (JsonException)
            {
                // ignore — fall through to generic message
            }

            // The status code is kept on the exception, so callers can tell one failure kind from
            // another without parsing the text.
            throw new HttpRequestException(
                reason ?? $"Upload failed (HTTP {(int)response.StatusCode}).",
                null,
                response.StatusCode);
        }

        response.EnsureSuccessStatusCode();

        var uploadResponse = await response.Content.ReadFromJsonAsync<BcqAttachmentsResponse>();
        // A null body or a missing attachments field yields an empty list instead of an exception.
        return uploadResponse?.Attachments ?? [];
    }

    // ---- Contacts ----

    public async Task<IReadOnlyList<BcqContact>> GetContactsAsync(string encodedUser, string token)
    {
        var response = await GetAsync<BcqContactsResponse>(
            $"/v4/bcq/contacts/{encodedUser}", token);
        // A missing contacts field is returned as an empty list.
        return response.Contacts ?? [];
    }

    public async Task<IReadOnlyList<BcqBlock>> GetBlocksAsync(string encodedUser, string token)
    {
        var response = await GetAsync<BcqBlocksResponse>(
            $"/v4/bcq/blocks/{encodedUser}", token);
        // A missing blocks field is returned as an empty list.
        return response.Blocks ?? [];
    }

    /// Opens (or creates) a 1:1 conversation with a user identified by their
    /// BCQ number.
    public async Task<BcqConversation> OpenDirectAsync(
        string encodedUser, int bcqNumber, string token)
    {
        // The server picks the other party by bcq_number, and the reply must contain the
        // conversation or this throws.
        var response = await PostAsync<BcqConversationResponse>(
            $"/v4/bcq/direct/{encodedUser}",
            new { bcq_number = bcqNumber },
            token);
        return response.Conversation ?? throw new InvalidOperationException("BCQ did not return the direct conversation.");
    }

    public async Task<BcqContact> AddContactAsync(
        string encodedUser, int bcqNumber, string? localName, string? notes, string token)
    {
        // Notes is sent under its own name. Both localName and notes may be null and are
        // serialized as JSON null.
        var response = await PostAsync<BcqContactResponse>(
            $"/v4/bcq/contacts/{encodedUser}",
            new { bcq_number = bcqNumber, local_name = localName, notes },
            token);
        return response.Contact ?? throw new InvalidOperationException("BCQ did not return the saved contact.");
    }

    public async Task<BcqContact> UpdateContactAsync(
        string encodedUser, int contactUserId, string? localName, string? notes, string token)
    {
        // The contact is addressed by user id in the path here, unlike AddContactAsync, which
        // sends a BCQ number in the body.
        var response = await PatchAsync<BcqContactResponse>(
            $"/v4/bcq/contacts/{encodedUser}/{contactUserId}",
            new { local_name = localName, notes },
            token);
        return response.Contact ?? throw new InvalidOperationException("BCQ did not return the saved contact.");
    }

    public async Task BlockUserAsync(string encodedUser, int bcqNumber, string token)
    {
        // The reply is parsed only so that PostAsync can surface failures with the server's
        // message. Its contents are thrown away.
        await PostAsync<BcqReadResponse>(
            $"/v4/bcq/blocks/{encodedUser}",
            new { bcq_number = bcqNumber },
            token);
    }

    public async Task HideDirectAsync(string encodedUser, int conversationId, string token)
    {
        // Posts an empty body. Only success or failure matters to the caller.
        await PostAsync<BcqReadResponse>(
            $"/v4/bcq/conversation/{encodedUser}/{conversationId}/hide",
            new { },
            token);
    }

    // ---- Rooms ----

    public async Task<BcqConversation> CreateRoomAsync(
        string encodedUser,
        string roomName,
        string token,
        string? roomTopic = null)
    {
        var response = await PostAsync<BcqRoomResponse>(
            $"/v4/bcq/rooms/{encodedUser}",
            new { room_name = roomName, room_topic = roomTopic },
            token);
        return response.Room ?? throw new InvalidOperationException("BCQ did not return the room.");
    }

    /// Join a room by its room number.
    public async Task<BcqConversation> JoinRoomAsync(
        string encodedUser,
        int roomNumber,
        string token)
    {
        var response = await PostAsync<BcqRoomResponse>(
            $"/v4/bcq/rooms/{encodedUser}/{roomNumber}/join",
            new { },
            token);
        return response.Room ?? throw new InvalidOperationException("BCQ did not return the room.");
    }

    public async Task<BcqConversation> JoinByInviteAsync(string encodedUser, string inviteCode, string token)
    {
        // The invite code goes in the body, so no room number is needed. The server returns the
        // room that was joined.
        var response = await PostAsync<BcqRoomResponse>(
            $"/v4/bcq/join/{encodedUser}",
            new { invite_code = inviteCode },
            token);
        return response.Room ?? throw new InvalidOperationException("BCQ did not return the room.");
    }

    public async Task LeaveRoomAsync(string encodedUser, int roomNumber, string token)
    {
        await PostAsync<BcqReadResponse>(
            $"/v4/bcq/rooms/{encodedUser}/{roomNumber}/leave",
            new { },
            token);
    }

    /// PATCH /v4/bcq/rooms/{user}/{room_number}
    public async Task<BcqConversation> UpdateRoomAsync(string encodedUser, int roomNumber,
        string roomName, string roomTopic, string token)
    {
        // Sends both fields on every call, so callers must pass the current name or topic when
        // they change only the other.
        var response = await PatchAsync<BcqRoomResponse>(
            $"/v4/bcq/rooms/{encodedUser}/{roomNumber}",
            new { room_name = roomName, room_topic = roomTopic },
            token);
        return response.Room ?? throw new InvalidOperationException("BCQ did not return the updated room.");
    }

    // ---- Availability ----

    public async Task SetAvailabilityAsync(string encodedUser, string availability, string token)
    {
        // Only the availability string is sent. The identity in the reply is ignored, and updates
        // reach other clients through the socket's presence event.
        await PostAsync<BcqIdentityResponse>(
            $"/v4/bcq/presence/{encodedUser}",
            new { availability },
            token);
    }

    // ---- Read-stamps ----

    public async Task MarkConversationReadAsync(string encodedUser, int conversationId, string token)
    {
        await PostAsync<BcqReadResponse>(
            $"/v4/bcq/conversation/{encodedUser}/{conversationId}/read",
            new { },
            token);
    }

    // ---- Blocks ----

    public async Task UnblockAsync(string encodedUser, int userId, string token)
    {
        // Like DeleteMessageAsync, this goes straight to the shared client and reports failure
        // only through EnsureSuccessStatusCode.
        using var request = CreateRequest(HttpMethod.Delete,
            $"/v4/bcq/blocks/{encodedUser}/{userId}", token);
        using var response = await _http.SendAsync(request);
        response.EnsureSuccessStatusCode();
    }

    public async Task ConnectAsync(string token)
    {
        // A live socket is reused and only re-sends bcq_join, so a new token reaches the server
        // without dropping the connection.
        if (_socket?.Connected == true)
        {
            await _socket.EmitAsync("bcq_join", new { token });
            return;
        }

        // A socket that lost its connection and is reconnecting is shut before its replacement is
        // made, so it neither reconnects on its own nor raises events beside the new one.
        _socket?.Dispose();

        _socket = new SocketIO(
            RemoteApi.Replace("/api", "", StringComparison.Ordinal),
            new SocketIOOptions
            {
                Transport = SocketIOClient.Transport.TransportProtocol.WebSocket,
                ExtraHeaders = TrainerApiHeaders.Create(),
                Reconnection = true,
                ReconnectionAttempts = int.MaxValue,
                ReconnectionDelay = 1000,
            });

        // bcq_join is sent on each connect, reconnects included, so the server attaches the
        // session again after any drop. The token captured here is the one passed to this call.
        _socket.OnConnected += async (_, _) =>
        {
            ConnectionStatusChanged?.Invoke("Connected");
            await _socket.EmitAsync("bcq_join", new { token });
        };

        _socket.OnDisconnected += (_, _) => ConnectionStatusChanged?.Invoke("Disconnected");
        _socket.On("bcq_message_created", response =>
            MessageCreated?.Invoke(response.GetValue<BcqMessage>()));
        _socket.On("bcq_message_updated", response =>
            MessageUpdated?.Invoke(response.GetValue<BcqMessage>()));
        _socket.On("bcq_presence_updated", response =>
            PresenceUpdated?.Invoke(response.GetValue<BcqIdentity>()));
        _socket.On("bcq_ready", _ =>
            SessionReady?.Invoke());
        _socket.On("bcq_conversation_updated", response =>
            ConversationUpdated?.Invoke(response.GetValue<BcqConversation>()));

        // Handlers are registered before connecting, so no early event or first connect is missed.
        await _socket.ConnectAsync();
    }

    private async Task<T> GetAsync<T>(string path, string token)
    {
        using var request = CreateRequest(HttpMethod.Get, path, token);
        using var response = await _http.SendAsync(request);
        // A failed status throws the generic HttpRequestException. A body of JSON null becomes an
        // InvalidOperationException.
        response.EnsureSuccessStatusCode();
        var payload = await response.Content.ReadFromJsonAsync<T>();
        return payload ?? throw new InvalidOperationException("BCQ returned an empty response.");
    }

    private async Task<T> PostAsync<T>(string path, object payload, string token)
    {
        using var request = CreateRequest(HttpMethod.Post, path, token);
        request.Content = JsonContent.Create(payload);
        using var response = await _http.SendAsync(request);

        // Surface the server's error message instead of a generic
        // HttpRequestException when the response is non-success.
        if (!response.IsSuccessStatusCode)
        {
            string? reason = null;
            try
            {
                var json = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("message", out var messageEl) &&
                    messageEl.ValueKind == JsonValueKind.String)
                {
                    reason = messageEl.GetString();
                }
            }
            catch (JsonException)
            {
                // ignore — fall through to generic message
            }

            // The server's message, when present, replaces the generic text. Callers can show it
            // directly.
            throw new HttpRequestException(
                reason ?? $"BCQ request failed (HTTP {(int)response.StatusCode}).",
                null,
                response.StatusCode);
        }

        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadFromJsonAsync<T>();
        return body ?? throw new InvalidOperationException("BCQ returned an empty response.");
    }

    private async Task<T> PatchAsync<T>(string path, object payload, string token)
    {
        // Unlike PostAsync, a failed PATCH does not read the server's message. It throws the
        // generic HttpRequestException from EnsureSuccessStatusCode.
        using var request = CreateRequest(new HttpMethod("PATCH"), path, token);
        request.Content = JsonContent.Create(payload);
        using var response = await _http.SendAsync(request);
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadFromJsonAsync<T>();
        return body ?? throw new InvalidOperationException("BCQ returned an empty response.");
    }

    private HttpRequestMessage CreateRequest(HttpMethod method, string path, string token)
    {
        var request = new HttpRequestMessage(method, RemoteApi + path);
        LorvalixApiHeaders.Apply(request.Headers);
        // Authorization is assigned after Apply, so it replaces any Authorization header Apply
        // might have set.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // Every REST request carries the same tenant header, alongside the bearer token and the
        // shared ZalriMex API headers.
        request.Headers.Add("X-Tenant-Slug", "zalrimex");
        return request;
    }

    private static string? GetContentType(string filePath)
    {
        // Matching is case-insensitive through ToLowerInvariant, so ".JPG" maps like ".jpg". A
        // file with no extension gets application/octet-stream.
        return Path.GetExtension(filePath).ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".webp" => "image/webp",
            ".gif" => "image/gif",
            ".mp4" => "video/mp4",
            ".webm" => "video/webm",
            ".mov" => "video/quicktime",
            ".mp3" => "audio/mpeg",
            ".wav" => "audio/wav",
            ".ogg" => "audio/ogg",
            ".pdf" => "application/pdf",
            ".txt" => "text/plain",
            ".zip" => "application/zip",
            _ => "application/octet-stream",
        };
    }

    /// <summary>
    /// The socket is disconnected before it is disposed, then both HttpClients are released. The
    /// instance cannot be used afterwards.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_socket is not null)
        {
            await _socket.DisconnectAsync();
            _socket.Dispose();
        }

        _http.Dispose();
        _uploadHttp.Dispose();
    }
}

/// <summary>
/// Carries raw byte counts, not a percentage, so each receiver works out its own ratio.
/// </summary>
public readonly record struct BcqUploadProgress(long UploadedBytes, long TotalBytes);

/// <summary>
/// Streams a source into the request body in fixed chunks and reports progress as it goes. The
/// source is owned by the caller and is not disposed here.
/// </summary>
internal sealed class ProgressStreamContent : HttpContent
{
    private readonly Stream _source;
    private readonly IProgress<BcqUploadProgress>? _progress;
    private long _uploaded;
    /// <summary>
    /// Starts at -1 so the first report, at 0 percent, always differs from the last one sent.
    /// </summary>
    private int _lastPercent;

    public ProgressStreamContent(Stream source, IProgress<BcqUploadProgress>? progress)
    {
        _source = source;
        _progress = progress;
        _lastPercent = -1;
    }

    /// <summary>
    /// A seekable source gives an exact Content-Length. Otherwise the length is reported as
    /// unknown.
    /// </summary>
    protected override bool TryComputeLength(out long length)
    {
        length = _source.CanSeek ? _source.Length : 0;
        return _source.CanSeek;
    }

    protected override async Task SerializeToStreamAsync(Stream target, TransportContext? context)
    {
        var buffer = new byte[64 * 1024];
        var total = _source.CanSeek ? _source.Length : 0;
        // A forced report at zero bytes lets listeners show the total before any data is sent.
        Report(total, force: true);

        int read;
        while ((read = await _source.ReadAsync(buffer, 0, buffer.Length)) > 0)
        {
            await target.WriteAsync(buffer, 0, read);
            _uploaded += read;
            // Reporting is forced on the final chunk so 100 percent always arrives. For example,
            // with 200,000 bytes in 64 KiB reads, reports come at 0, 32, 65, 98 and 100 percent.
            Report(total, force: _uploaded == total);
        }
    }

    private void Report(long total, bool force)
    {
        // Nothing is reported without a listener, or when the total is unknown or zero, which
        // covers non-seekable sources and empty files.
        if (_progress is null || total <= 0) return;
        var percent = (int)Math.Floor(_uploaded * 100d / total);
        // Unforced calls are dropped while the whole percent is unchanged, so a large file raises
        // at most about one report per percent plus the forced ones.
        if (!force && percent == _lastPercent) return;
        _lastPercent = percent;
        _progress.Report(new BcqUploadProgress(_uploaded, total));
    }
}

/// <summary>
/// Returned by LoadBootstrapAsync, pairing the required identity with the conversation list, which
/// may be empty.
/// </summary>
public sealed record BcqBootstrap(
    BcqIdentity Identity,
    IReadOnlyList<BcqConversation> Conversations);
