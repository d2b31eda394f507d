/*
 * Plain immutable records holding WAV header details, 16-bit linear PCM audio data, and parsed
 * transcription text.
 */
namespace Braverio.AI.Speech;

public sealed record WaveAudioMetadata(
    TimeSpan Duration,
    int SampleRate,
    int Channels,
    int BitsPerSample);

public sealed record LinearPcm16Audio(
    byte[] Bytes,
    int Length,
    int SampleRate,
    TimeSpan Duration);

public sealed record ParsedSpeechTranscription(string Text);
