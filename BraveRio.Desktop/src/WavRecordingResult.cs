/*
 * Holds a recorded WAV clip with its duration and fixed upload metadata, and overwrites the audio
 * buffer with zeros when disposed.
 */
using System.Security.Cryptography;

namespace BraveRio.Desktop;

internal sealed class WavRecordingResult : IDisposable
{
    /// <summary>
    /// This constructor doesn't validate the audio; a negative duration is clamped to zero.
    /// </summary>
    public WavRecordingResult(byte[] audioBytes, TimeSpan duration, bool stoppedAtMaximumDuration)
    {
        AudioBytes = audioBytes ?? throw new ArgumentNullException(nameof(audioBytes));
        Duration = duration < TimeSpan.Zero ? TimeSpan.Zero : duration;
        StoppedAtMaximumDuration = stoppedAtMaximumDuration;
    }
    public byte[] AudioBytes { get; }
    public TimeSpan Duration { get; }
    public bool StoppedAtMaximumDuration { get; }
    public string ContentType => "audio/wav";
    public string FileName => "voice.wav";

    /// <summary>
    /// Validates the WAV before wrapping it. If validation or construction throws, the caller's
    /// array is zeroed, so the caller must not reuse it. On success the result owns the array and
    /// wipes it on Dispose.
    /// </summary>
    internal static WavRecordingResult CreateValidated(
        byte[] audioBytes,
        TimeSpan duration,
        bool stoppedAtMaximumDuration)
    {
        if (audioBytes is null) throw new ArgumentNullException(nameof(audioBytes));
        bool ownershipTransferred = false;
        try
        {
            AssistantTranscriptionProtocol.ValidateWav(audioBytes);
            WavRecordingResult result = new(audioBytes, duration, stoppedAtMaximumDuration);
            ownershipTransferred = true;
            return result;
        }
        finally
        {
            if (!ownershipTransferred)
                CryptographicOperations.ZeroMemory(audioBytes);
        }
    }

    public void Dispose()
    {
        // This zeroes the same array that was passed in, so any other reference to it sees only
        // zeros afterwards.
        CryptographicOperations.ZeroMemory(AudioBytes);
        GC.SuppressFinalize(this);
    }
}
