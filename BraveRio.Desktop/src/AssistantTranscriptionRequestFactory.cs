/*
 * Turns a recording, a server base address and a session token into an authenticated POST that
 * carries the audio as one multipart file part. Inputs are checked before anything disposable is
 * built, with the audio checked first. If assembly fails, every object created so far is disposed
 * before the exception is rethrown.
 */
using System.Net.Http.Headers;

namespace BraveRio.Desktop;

/// <summary>
/// Builds an endpoint-bound multipart transcription request. The caller owns
/// submitting and disposing the returned request.
/// </summary>
internal static class AssistantTranscriptionRequestFactory
{
    public const string EndpointPath = "api/v1/assistant/transcribe";
    public const string AudioFieldName = "audio";
    public const string AudioFileName = "voice.wav";
    public const string AudioContentType = "audio/wav";

    public static HttpRequestMessage Create(string baseUrl, string accessToken, byte[] wavAudio)
    {
        AssistantTranscriptionProtocol.ValidateWav(wavAudio);
        if (string.IsNullOrWhiteSpace(baseUrl)) throw new ArgumentException("Server URL is required.", nameof(baseUrl));
        if (string.IsNullOrWhiteSpace(accessToken)) throw new ArgumentException("Session token is required.", nameof(accessToken));
        // Trimming and then appending leaves exactly one trailing slash. A base ending in /app or
        // /app/ therefore resolves the endpoint under /app, where a base without the slash would
        // have its last segment replaced.
        var requestUri = new Uri(new Uri(baseUrl.TrimEnd('/') + "/"), EndpointPath);
        var request = new HttpRequestMessage(HttpMethod.Post, requestUri);
        MultipartFormDataContent? content = null;
        ByteArrayContent? audio = null;
        try
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            content = new MultipartFormDataContent();
            audio = new ByteArrayContent(wavAudio);
            audio.Headers.ContentType = new MediaTypeHeaderValue(AudioContentType);
            content.Add(audio, AudioFieldName, AudioFileName);
            // From here the multipart content owns the part; clearing the local keeps the catch
            // from disposing it a second time.
            audio = null;
            request.Content = content;
            // From here the request owns the content and disposes it along with itself.
            content = null;
            return request;
        }
        catch
        {
            audio?.Dispose();
            content?.Dispose();
            request.Dispose();
            throw;
        }
    }
}
