/*
 * Records microphone audio into an in-memory WAV stream as 16 kHz mono 16-bit PCM and returns the
 * bytes as a validated result, capping each recording at a fixed maximum duration. StartAsync
 * initializes capture and publishes the capture, stream, timer token and completion source under a
 * lock. StopAsync or the background timer then stops capture, reads the stream and completes the
 * shared task. An async semaphore serializes start and stop, while a separate lock guards the
 * fields that those operations, the properties and Dispose read. Dispose can run at any time and
 * faults a still-pending completion with ObjectDisposedException.
 */
namespace BraveRio.Desktop;

using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Windows.Media;
using Windows.Media.Capture;
using Windows.Media.MediaProperties;
using Windows.Storage.Streams;

internal sealed class MicrophoneWavRecorder : IDisposable
{
    /// <summary>
    /// Recordings stopped by the timer report at most this duration, even if stopping took a little
    /// longer.
    /// </summary>
    public static readonly TimeSpan MaximumDuration = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Serializes StartAsync and StopCoreAsync across their awaits, which a lock statement cannot
    /// span.
    /// </summary>
    private readonly SemaphoreSlim operationGate = new(1, 1);
    /// <summary>
    /// Guards the fields below against concurrent access from the properties, the timer and
    /// Dispose; it is held only briefly and never across an await.
    /// </summary>
    private readonly object stateGate = new();
    private MediaCapture? mediaCapture;
    private InMemoryRandomAccessStream? recordingStream;
    private CancellationTokenSource? maximumDurationCancellation;
    /// <summary>
    /// Replaced on each successful start, so the timer and Complete compare it by reference to tell
    /// whether a newer recording has taken over.
    /// </summary>
    private TaskCompletionSource<WavRecordingResult>? completion;
    private RecorderState state;
    /// <summary>
    /// Holds Stopwatch ticks rather than wall-clock time, so the measured duration is unaffected by
    /// clock changes.
    /// </summary>
    private long startedTimestamp;
    /// <summary>
    /// Holds 0 or 1; Dispose sets it once through Interlocked.Exchange, and every other reader uses
    /// Volatile.Read.
    /// </summary>
    private int disposed;

    public bool IsRecording
    {
        get
        {
            lock (stateGate)
            {
                return state == RecorderState.Recording;
            }
        }
    }

    /// <summary>
    /// Throws until the first successful StartAsync; afterwards it returns the latest recording's
    /// task, which the timer completes if no explicit stop arrives.
    /// </summary>
    public Task<WavRecordingResult> Completion
    {
        get
        {
            lock (stateGate)
            {
                return completion?.Task
                    ?? throw new InvalidOperationException("Запись ещё не начата.");
            }
        }
    }

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        await this.operationGate.WaitAsync(cancellationToken);
        try
        {
            MediaCapture? capture = null;
            InMemoryRandomAccessStream? stream = null;
            // Becomes true once recording into the stream has begun, so the failure paths know
            // that StopRecordAsync must run before the capture is disposed.
            var committed = false;
            try
            {
                this.ThrowIfDisposed();
                lock (this.stateGate)
                {
                    // Idle and Completed both allow a new start, and the previous completion is
                    // replaced below.
                    if (this.state is RecorderState.Recording or RecorderState.Stopping)
                    {
                        throw new InvalidOperationException("Запись с микрофона уже выполняется.");
                    }
                }

                capture = new MediaCapture();
                stream = new InMemoryRandomAccessStream();
                var settings = new MediaCaptureInitializationSettings
                {
                    StreamingCaptureMode = StreamingCaptureMode.Audio,
                    MediaCategory = MediaCategory.Speech,
                    AudioProcessing = AudioProcessing.Default,
                    MemoryPreference = MediaCaptureMemoryPreference.Cpu,
                };
                // Cancellation is checked around InitializeAsync because that call does not take
                // the token.
                cancellationToken.ThrowIfCancellationRequested();
                await capture.InitializeAsync(settings);
                cancellationToken.ThrowIfCancellationRequested();
                var encoding = MediaEncodingProfile.CreateWav(AudioEncodingQuality.Low);
                // Overrides the WAV profile's audio to 16000 Hz, one channel and 16 bits per
                // sample, which is 32000 bytes per second, or about 480000 bytes plus header for a
                // full 15 seconds.
                encoding.Audio = AudioEncodingProperties.CreatePcm(
                    16000,
                    1,
                    16);
                await capture.StartRecordToStreamAsync(encoding, stream);
                committed = true;
                cancellationToken.ThrowIfCancellationRequested();
                this.ThrowIfDisposed();

                var durationCancellation = new CancellationTokenSource();
                // RunContinuationsAsynchronously keeps awaiters of Completion from running inline
                // inside Complete while stateGate is held.
                var taskCompletion = new TaskCompletionSource<WavRecordingResult>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                // Dispose may have run during the awaits above. Re-checking under the lock means
                // either the fields are published before Dispose snapshots them, or
                // ObjectDisposedException sends the locals to cleanup.
                lock (this.stateGate)
                {
                    this.ThrowIfDisposed();
                    this.mediaCapture = capture;
                    this.recordingStream = stream;
                    this.maximumDurationCancellation = durationCancellation;
                    this.completion = taskCompletion;
                    this.startedTimestamp = Stopwatch.GetTimestamp();
                    this.state = RecorderState.Recording;
                }
                // Clearing the locals hands ownership to the fields, so no catch below disposes
                // objects that are now live.
                capture = null;
                stream = null;
                // Fire-and-forget. A stop cancels this token, and the timer then exits quietly.
                _ = StopAtMaximumDurationAsync(taskCompletion, durationCancellation.Token);
            }
            catch (OperationCanceledException)
            {
                if (committed && capture is not null)
                {
                    try
                    {
                        await capture.StopRecordAsync();
                    }
                    catch
                    {
                    }
                }

                capture?.Dispose();
                stream?.Dispose();
                throw;
            }
            catch (ObjectDisposedException)
            {
                if (committed && capture is not null)
                {
                    try
                    {
                        await capture.StopRecordAsync();
                    }
                    catch
                    {
                    }
                }

                capture?.Dispose();
                stream?.Dispose();
                throw;
            }
            catch (InvalidOperationException) when (capture is null && stream is null)
            {
                throw;
            }
            catch (Exception exception)
            {
                if (committed && capture is not null)
                {
                    try
                    {
                        await capture.StopRecordAsync();
                    }
                    catch
                    {
                    }
                }

                capture?.Dispose();
                stream?.Dispose();
                throw MicrophoneCaptureErrors.Friendly(exception);
            }
        }
        finally
        {
            this.operationGate.Release();
        }
    }

    public Task<WavRecordingResult> StopAsync(CancellationToken cancellationToken = default)
        => this.StopCoreAsync(stoppedAtMaximumDuration: false, cancellationToken);

    /// <summary>
    /// Shared by StopAsync and the timer; stoppedAtMaximumDuration marks the timer path.
    /// </summary>
    private async Task<WavRecordingResult> StopCoreAsync(
        bool stoppedAtMaximumDuration,
        CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        await this.operationGate.WaitAsync(cancellationToken);
        Task<WavRecordingResult>? alreadyCompleted = null;
        MediaCapture? capture = null;
        InMemoryRandomAccessStream? stream = null;
        CancellationTokenSource? durationCancellation = null;
        TaskCompletionSource<WavRecordingResult>? activeCompletion = null;
        long startedTimestamp = 0;
        try
        {
            this.ThrowIfDisposed();
            lock (this.stateGate)
            {
                if (this.completion is null || this.state == RecorderState.Idle)
                {
                    throw new InvalidOperationException("Запись с микрофона не выполняется.");
                }

                // A stop after the recording already finished, for example after the timer fired,
                // returns the same result or rethrows the same error instead of stopping twice.
                if (this.state == RecorderState.Completed)
                {
                    alreadyCompleted = this.completion.Task;
                }
                else
                {
                    // Stopping is set before the awaits, so the timer's state check sees that this
                    // recording is no longer in progress.
                    this.state = RecorderState.Stopping;
                    capture = this.mediaCapture;
                    stream = this.recordingStream;
                    durationCancellation = this.maximumDurationCancellation;
                    activeCompletion = this.completion;
                    startedTimestamp = this.startedTimestamp;
                }
            }

            if (alreadyCompleted is not null)
            {
                return await alreadyCompleted;
            }

            // Cancels the pending timer delay so that it does not attempt a second stop.
            durationCancellation?.Cancel();
            await capture!.StopRecordAsync();
            await stream!.FlushAsync();
            // ReadAllAsync throws ArgumentException for an empty or oversized recording, and the
            // catch below wraps that as a RecordingFailed error.
            var bytes = await ReadAllAsync(stream);
            var rawDuration = Stopwatch.GetElapsedTime(startedTimestamp);
            // For example, a timer stop measured at 15.2 seconds reports 15 seconds, while a
            // manual stop at 15.2 seconds reports 15.2.
            var capturedDuration = stoppedAtMaximumDuration && rawDuration > MaximumDuration
                ? MaximumDuration
                : rawDuration;
            var result = WavRecordingResult.CreateValidated(bytes, capturedDuration, stoppedAtMaximumDuration);
            // Complete takes ownership of the capture, stream and token source, so the locals are
            // cleared to keep the finally block from disposing them again.
            this.Complete(activeCompletion!, capture, stream, durationCancellation, result, null);
            capture = null;
            stream = null;
            durationCancellation = null;
            return result;
        }
        catch (OperationCanceledException) when (alreadyCompleted is null)
        {
            throw;
        }
        catch (ObjectDisposedException) when (Volatile.Read(ref this.disposed) != 0)
        {
            throw;
        }
        catch (InvalidOperationException) when (activeCompletion is null && alreadyCompleted is null)
        {
            throw;
        }
        catch (Exception exception)
        {
            // Any other failure is normalized once and used both to fault the shared task and as
            // the thrown exception, so the caller and the Completion awaiters see the same error.
            var normalized = exception is ArgumentException
                ? new MicrophoneCaptureException(
                    MicrophoneCaptureErrorKind.RecordingFailed,
                    exception.Message,
                    exception)
                : MicrophoneCaptureErrors.Friendly(exception);
            if (activeCompletion is not null)
            {
                this.Complete(activeCompletion, capture, stream, durationCancellation, null, normalized);
            }
            capture = null;
            stream = null;
            durationCancellation = null;
            throw normalized;
        }
        finally
        {
            // Disposes only what is still owned here, because the paths that passed resources to
            // Complete cleared these locals first.
            capture?.Dispose();
            stream?.Dispose();
            durationCancellation?.Dispose();
            this.operationGate.Release();
        }
    }

    private async Task StopAtMaximumDurationAsync(
        TaskCompletionSource<WavRecordingResult> expectedCompletion,
        CancellationToken cancellationToken)
    {
        try
        {
            // ConfigureAwait(false) lets the stop run on a pool thread, since StopCoreAsync
            // synchronizes through its own gates and not through a UI context.
            await Task.Delay(MaximumDuration, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        lock (this.stateGate)
        {
            // Gives up if a manual stop already began or a newer recording replaced this one.
            if (!ReferenceEquals(this.completion, expectedCompletion)
                || this.state != RecorderState.Recording)
            {
                return;
            }
        }

        try
        {
            // Failures are already recorded on the completion task, so they are swallowed here.
            await this.StopCoreAsync(true, CancellationToken.None);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Clears the fields only while this completion is still current, so a late finish never
    /// detaches a newer recording; the task is completed in either case.
    /// </summary>
    private void Complete(
        TaskCompletionSource<WavRecordingResult> expectedCompletion,
        MediaCapture? capture,
        InMemoryRandomAccessStream? stream,
        CancellationTokenSource? durationCancellation,
        WavRecordingResult? result,
        Exception? error)
    {
        lock (this.stateGate)
        {
            if (ReferenceEquals(this.completion, expectedCompletion))
            {
                this.mediaCapture = null;
                this.recordingStream = null;
                this.maximumDurationCancellation = null;
                // If Dispose ran during the stop, the state stays Disposed instead of reverting to
                // Completed.
                this.state = Volatile.Read(ref this.disposed) == 0
                    ? RecorderState.Completed
                    : RecorderState.Disposed;
            }

            if (error is null)
            {
                expectedCompletion.TrySetResult(result!);
            }
            else
            {
                expectedCompletion.TrySetException(error);
            }
        }
        // Disposal happens after the lock is released, which keeps the lock held only briefly.
        capture?.Dispose();
        stream?.Dispose();
        durationCancellation?.Dispose();
    }

    private static async Task<byte[]> ReadAllAsync(InMemoryRandomAccessStream stream)
    {
        var size = stream.Size;
        // Rejects empty recordings and those above the transcription protocol's byte limit before
        // any buffer is allocated.
        if (size == 0 || size > AssistantTranscriptionProtocol.MaximumAudioBytes)
        {
            throw new ArgumentException("Запись пуста или превышает допустимый размер.");
        }
        using var input = stream.GetInputStreamAt(0);
        using var reader = new DataReader(input);
        // The checked casts turn a size beyond the uint or int range into an OverflowException
        // instead of a silently truncated count.
        var count = checked((uint)size);
        var loaded = await reader.LoadAsync(count);
        if (loaded != count)
        {
            throw new InvalidOperationException("Не удалось прочитать запись с микрофона полностью.");
        }

        var result = new byte[checked((int)count)];
        try
        {
            reader.ReadBytes(result);
            return result;
        }
        catch
        {
            // The partly filled audio buffer is zeroed before rethrowing, so recorded speech is
            // not left in memory.
            CryptographicOperations.ZeroMemory(result);
            throw;
        }
    }

    private void ThrowIfDisposed()
    {
        if (Volatile.Read(ref this.disposed) != 0)
        {
            throw new ObjectDisposedException(nameof(MicrophoneWavRecorder));
        }
    }

    public void Dispose()
    {
        // Only the first call proceeds; later calls return at once.
        if (Interlocked.Exchange(ref this.disposed, 1) != 0)
        {
            return;
        }

        MediaCapture? capture;
        InMemoryRandomAccessStream? stream;
        CancellationTokenSource? durationCancellation;
        TaskCompletionSource<WavRecordingResult>? activeCompletion;
        // Fields are detached under the lock, so a concurrent StartAsync or Complete cannot
        // publish or clear them mid-snapshot.
        lock (this.stateGate)
        {
            capture = this.mediaCapture;
            stream = this.recordingStream;
            durationCancellation = this.maximumDurationCancellation;
            activeCompletion = this.completion;
            this.mediaCapture = null;
            this.recordingStream = null;
            this.maximumDurationCancellation = null;
            this.state = RecorderState.Disposed;
        }

        // Cancel can throw ObjectDisposedException if a finishing stop has already disposed this
        // token source, and that case is ignored.
        try
        {
            durationCancellation?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
        capture?.Dispose();
        stream?.Dispose();
        durationCancellation?.Dispose();
        // Awaiters of Completion see ObjectDisposedException unless the task had already finished.
        activeCompletion?.TrySetException(new ObjectDisposedException(nameof(MicrophoneWavRecorder)));
        GC.SuppressFinalize(this);
    }

    private enum RecorderState
    {
        Idle,
        Recording,
        Stopping,
        Completed,
        Disposed
    }
}
