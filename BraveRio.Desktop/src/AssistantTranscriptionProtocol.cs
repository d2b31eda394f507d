/*
 * Holds the size limits and checks for the voice transcription exchange. ValidateWav screens a
 * recording before upload, and ParseResponse extracts a trimmed transcript from the server's JSON
 * reply. Audio problems raise ArgumentException with a user-facing message, while reply problems
 * raise JsonException.
 */
using System.Text.Json;

namespace BraveRio.Desktop;

/// <summary>
/// Side-effect-free transport constants and parsers for assistant speech-to-text.
/// </summary>
internal static class AssistantTranscriptionProtocol
{
    /// <summary>
    /// 8 × 1024 × 1024 = 8,388,608 bytes; a recording of exactly that size still passes.
    /// </summary>
    public const int MaximumAudioBytes = 8 * 1024 * 1024;
    public const int MaximumResponseBytes = 64 * 1024;
    public const int MaximumTranscriptCharacters = 16 * 1024;

    public static void ValidateWav(byte[] audio)
    {
        if (audio is null || audio.Length == 0) throw new ArgumentException("Запись пуста. Скажите фразу перед отправкой.", nameof(audio));
        if (audio.Length > MaximumAudioBytes) throw new ArgumentException("Запись слишком большая. Запишите более короткую фразу.", nameof(audio));
        if (!HasWaveHeader(audio)) throw new ArgumentException("Не удалось подготовить запись в формате WAV. Повторите голосовой ввод.", nameof(audio));
    }

    /// <summary>
    /// Needs at least 12 bytes and compares fixed values at offsets 0–3 and 8–11; bytes 4–7 are not
    /// checked.
    /// </summary>
    public static bool HasWaveHeader(ReadOnlySpan<byte> audio) =>
        audio.Length >= 12 && audio[0] is 0x52 && audio[1] is 0x49 && audio[2] is 0x46 && audio[3] is 0x46 && audio[8] is 0x57 && audio[9] is 0x41 && audio[10] is 0x56 && audio[11] is 0x45;

    public static string ParseResponse(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) throw new JsonException("The transcription response is empty.");
        // Parsing is strict: trailing commas and comments are rejected, and nesting deeper than 8
        // levels throws.
        using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow, MaxDepth = 8 });
        var root = doc.RootElement;
        if (root.ValueKind is not JsonValueKind.Object || !root.TryGetProperty("text", out var text) || text.ValueKind is not JsonValueKind.String)
            throw new JsonException("The transcription response does not contain text.");
        var transcription = text.GetString()?.Trim();
        if (string.IsNullOrWhiteSpace(transcription)) throw new JsonException("The transcription text is empty.");
        // The length is measured after trimming, so surrounding whitespace does not count toward
        // the limit.
        if (transcription.Length > MaximumTranscriptCharacters) throw new JsonException("The transcription text is too long.");
        return transcription;
    }
}
