/*
 * Listens continuously through the Windows speech recognizer for a fixed Russian wake phrase, and
 * raises events when the phrase is heard, when availability changes, or when an error occurs.
 * StartAsync picks a Russian recognition language, compiles a list constraint of the phrases and
 * starts a continuous session. The session's ResultGenerated and Completed handlers filter the
 * matches and restart the session after it stops unexpectedly. PauseAsync and ResumeAsync nest
 * through a depth counter so the microphone can be freed for a while, and StopAsync and
 * ShutdownAsync tear everything down. All lifecycle operations take turns on a one-slot semaphore,
 * and events are posted to the synchronization context captured at construction, or to the thread
 * pool when there was none.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Globalization;
using Windows.Media.SpeechRecognition;

namespace BraveRio.Desktop;

internal sealed class VasilisaWakeWordListener : IDisposable
{
    /// <summary>
    /// Used when no supported Russian topic language exists, when constraint compilation reports
    /// TopicLanguageNotSupported, or when an exception is classified as a missing speech component.
    /// </summary>
    private const string MissingSpeechComponentMessage =
        "Компонент Windows «Распознавание речи» не установлен. Windows 11: Параметры → Время и язык → Язык и регион → Русский → Параметры языка → Распознавание речи → Скачать. Windows 10: Параметры → Время и язык → Язык → Русский → Параметры → Распознавание речи → Скачать. Затем перезапустите Компас оценка.";

    /// <summary>
    /// Both spellings go into one list constraint so the grammar accepts either, and each match is
    /// still checked again by VasilisaVoiceHelpers.IsWakePhrase.
    /// </summary>
    private static readonly string[] WakePhrases =
    [
        "Василиса привет",
        "Василиса, привет"
    ];

    /// <summary>
    /// Null when construction happened without a synchronization context, in which case
    /// DispatchEvent queues events to the thread pool.
    /// </summary>
    private readonly SynchronizationContext? eventContext;
    /// <summary>
    /// Serializes Start, Pause, Resume, Stop and the delayed restart; a SemaphoreSlim is used
    /// because these paths await while holding it.
    /// </summary>
    private readonly SemaphoreSlim lifecycleGate = new(1, 1);
    /// <summary>
    /// Keeps available, listening and availabilityMessage consistent while SetAvailability compares
    /// and overwrites them as one triple.
    /// </summary>
    private readonly object eventStateGate = new();
    private readonly object shutdownStateGate = new();
    private SpeechRecognizer? recognizer;
    private SpeechContinuousRecognitionSession? session;
    /// <summary>
    /// The caller's intent: it stays true while paused, and the result handler and the restart path
    /// both check it before acting.
    /// </summary>
    private volatile bool requestedRunning;
    /// <summary>
    /// True once the session has been started, including while it is paused; ResumeAsync uses it to
    /// choose between Resume and StartAsync.
    /// </summary>
    private volatile bool sessionStarted;
    private volatile bool listening;
    private volatile bool available;
    /// <summary>
    /// Nesting count: only the 0 to 1 step actually pauses the session, and only the 1 to 0 step
    /// resumes it.
    /// </summary>
    private int pauseDepth;
    /// <summary>
    /// Completed events expected from cancels made by the PauseAsync fallback; SessionCompleted
    /// swallows these instead of treating them as an unexpected stop.
    /// </summary>
    private int suppressedCompletionCount;
    /// <summary>
    /// A 0/1 flag set by compare-exchange so that at most one delayed restart is queued at a time.
    /// </summary>
    private int restartPending;
    private int disposed;
    private string availabilityMessage = "";
    private Task? shutdownTask;

    public VasilisaWakeWordListener()
    {
        eventContext = SynchronizationContext.Current;
    }

    public event EventHandler<VasilisaWakeDetectedEventArgs>? WakeDetected;
    public event EventHandler<VasilisaWakeAvailabilityChangedEventArgs>? AvailabilityChanged;
    public event EventHandler<VasilisaWakeErrorEventArgs>? Error;

    public bool IsRunning => requestedRunning;
    public bool IsListening => listening;
    public bool IsPaused => requestedRunning && Volatile.Read(ref pauseDepth) > 0;
    public bool IsAvailable => available;

    /// <summary>
    /// Returns whether the listener ended up available; failures are reported through events and a
    /// false result, and only ObjectDisposedException escapes. A repeated call while already
    /// running returns the current availability without rebuilding anything.
    /// </summary>
    public async Task<bool> StartAsync()
    {
        ThrowIfDisposed();
        await lifecycleGate.WaitAsync();
        try
        {
            ThrowIfDisposed();
            if (requestedRunning && recognizer != null)
            {
                return available;
            }

            // Every failure exit below sets this back to false.
            requestedRunning = true;
            SpeechRecognizer? createdRecognizer = null;

            try
            {
                var language = SelectWakeLanguage();
                if (language == null)
                {
                    requestedRunning = false;
                    ReportFailure(MissingSpeechComponentMessage);
                    return false;
                }

                createdRecognizer = new SpeechRecognizer(language);
                createdRecognizer.Constraints.Add(
                    new SpeechRecognitionListConstraint(WakePhrases, "vasilisa-wake"));

                var compilation = await createdRecognizer.CompileConstraintsAsync();
                if (compilation.Status != SpeechRecognitionResultStatus.Success)
                {
                    requestedRunning = false;
                    var compileError = RecognitionError(compilation.Status);
                    createdRecognizer.Dispose();
                    ReportFailure(compileError);
                    return false;
                }

                recognizer = createdRecognizer;
                // Ownership has moved to the field, so nulling the local keeps the catch below
                // from disposing a recognizer that CleanupRecognizer disposes as well.
                createdRecognizer = null;
                session = recognizer.ContinuousRecognitionSession;
                session.ResultGenerated += SessionResultGenerated;
                session.Completed += SessionCompleted;
                try
                {
                    // Any exception from this setter is ignored and the default timeout stays;
                    // when the session stops, SessionCompleted schedules a restart anyway.
                    session.AutoStopSilenceTimeout = TimeSpan.FromHours(12);
                }
                catch
                {
                }

                // If PauseAsync ran before start, the depth is already above zero, so the session
                // is built but not started; ResumeAsync later calls StartAsync because
                // sessionStarted is false.
                if (Volatile.Read(ref pauseDepth) == 0)
                {
                    await session.StartAsync();
                    sessionStarted = true;
                    listening = true;
                }

                SetAvailability(true, listening,
                    listening ? "Фраза «Василиса, привет» включена" : "Фраза пробуждения временно приостановлена");
                return true;
            }
            catch (Exception ex)
            {
                // Non-null only when the exception came before ownership moved to the field.
                createdRecognizer?.Dispose();
                requestedRunning = false;
                sessionStarted = false;
                listening = false;
                CleanupRecognizer();
                ReportFailure(FriendlyMessage(ex), ex);
                return false;
            }
        }
        finally
        {
            lifecycleGate.Release();
        }
    }

    /// <summary>
    /// Frees the microphone. Only the first of nested calls acts, and later calls just raise the
    /// depth. Each call must be matched by a ResumeAsync, because the depth rises even when this
    /// returns early.
    /// </summary>
    public async Task PauseAsync()
    {
        ThrowIfDisposed();
        await lifecycleGate.WaitAsync();
        SpeechContinuousRecognitionSession? pausedSession = null;
        try
        {
            ThrowIfDisposed();
            // The increment runs first and unconditionally. Example: Pause, Pause gives depth 2;
            // the first Resume brings it to 1 and does nothing, and the second brings it to 0 and
            // resumes.
            if (Interlocked.Increment(ref pauseDepth) != 1 ||
                !requestedRunning ||
                session == null ||
                !sessionStarted)
            {
                listening = false;
                return;
            }

            pausedSession = session;
            try
            {
                await pausedSession.PauseAsync();
                listening = false;
                SetAvailability(true, false, "Фраза пробуждения временно приостановлена");
            }
            catch (Exception pauseError)
            {
                try
                {
                    // Fallback when pausing throws: the session is cancelled instead. The counter
                    // is raised before the cancel so that the resulting Completed event is
                    // swallowed, and the false sessionStarted makes ResumeAsync call StartAsync.
                    Interlocked.Increment(ref suppressedCompletionCount);
                    await pausedSession.CancelAsync();
                    sessionStarted = false;
                    listening = false;
                    SetAvailability(true, false, "Фраза пробуждения временно приостановлена");
                }
                catch (Exception cancelError)
                {
                    // Both pause and cancel failed: the suppression reservation and the depth
                    // increment are undone so the state reads as not paused, and then the cancel
                    // error is rethrown.
                    TryConsumeSuppressedCompletion();
                    Interlocked.Decrement(ref pauseDepth);
                    ReportFailure(
                        "Не удалось освободить микрофон для голосовой команды: " + FriendlyMessage(pauseError),
                        new AggregateException(pauseError, cancelError));
                    throw;
                }
            }
        }
        finally
        {
            lifecycleGate.Release();
        }
    }

    public async Task ResumeAsync()
    {
        ThrowIfDisposed();
        await lifecycleGate.WaitAsync();
        try
        {
            ThrowIfDisposed();
            // The zero check comes before the decrement so an unmatched Resume cannot drive the
            // depth negative. The decrement still happens when the listener is not running or has
            // no session.
            if (Volatile.Read(ref pauseDepth) == 0 ||
                Interlocked.Decrement(ref pauseDepth) > 0 ||
                !requestedRunning ||
                session == null)
            {
                return;
            }

            try
            {
                // A session paused in place is resumed; one that was cancelled by the pause
                // fallback, or never started, is started again.
                if (sessionStarted)
                {
                    session.Resume();
                }
                else
                {
                    await session.StartAsync();
                    sessionStarted = true;
                }

                listening = true;
                SetAvailability(true, true, "Фраза «Василиса, привет» включена");
            }
            catch (Exception ex)
            {
                // After this failure the depth stays at 0 and requestedRunning stays true, while
                // ReportFailure marks the listener unavailable; no restart is scheduled from here.
                sessionStarted = false;
                listening = false;
                ReportFailure("Не удалось возобновить фразу пробуждения: " + FriendlyMessage(ex), ex);
            }
        }
        finally
        {
            lifecycleGate.Release();
        }
    }

    public Task StopAsync()
    {
        // Does nothing once shutdown has begun, because DisposeCoreAsync runs StopCoreAsync
        // itself; unlike the other public methods, it does not throw after disposal.
        return Volatile.Read(ref disposed) != 0
            ? Task.CompletedTask
            : StopCoreAsync();
    }

    private async Task StopCoreAsync()
    {
        await lifecycleGate.WaitAsync();
        try
        {
            requestedRunning = false;
            listening = false;
            // Resetting the depth and the suppression count lets a later StartAsync begin
            // unpaused, with no stale completions waiting to be swallowed.
            Interlocked.Exchange(ref pauseDepth, 0);
            Interlocked.Exchange(ref suppressedCompletionCount, 0);

            var current = session;
            if (current != null)
            {
                // Handlers are detached before the cancel so its Completed event triggers neither
                // an error nor a restart; cancel errors are ignored so teardown still reaches
                // cleanup.
                current.ResultGenerated -= SessionResultGenerated;
                current.Completed -= SessionCompleted;
                if (sessionStarted)
                {
                    try
                    {
                        await current.CancelAsync();
                    }
                    catch
                    {
                    }
                }
            }

            sessionStarted = false;
            CleanupRecognizer();
            SetAvailability(false, false, "Фраза пробуждения выключена");
        }
        finally
        {
            lifecycleGate.Release();
        }
    }

    private void SessionResultGenerated(
        SpeechContinuousRecognitionSession sender,
        SpeechContinuousRecognitionResultGeneratedEventArgs args)
    {
        // Runs on the recognizer's thread. Results are dropped while disposed, stopped or paused;
        // after that, Success status, a confidence other than Rejected, and a passing IsWakePhrase
        // are required, so Low confidence still counts.
        if (Volatile.Read(ref disposed) != 0 || !requestedRunning || IsPaused)
        {
            return;
        }

        var result = args.Result;
        if (result == null ||
            result.Status != SpeechRecognitionResultStatus.Success ||
            result.Confidence == SpeechRecognitionConfidence.Rejected ||
            !VasilisaVoiceHelpers.IsWakePhrase(result.Text))
        {
            return;
        }

        DispatchEvent(() => WakeDetected?.Invoke(
            this,
            new VasilisaWakeDetectedEventArgs(result.Text, result.Confidence)));
    }

    private void SessionCompleted(
        SpeechContinuousRecognitionSession sender,
        SpeechContinuousRecognitionCompletedEventArgs args)
    {
        // Completions caused by the pause fallback are consumed here first and change no state.
        if (TryConsumeSuppressedCompletion())
        {
            return;
        }

        sessionStarted = false;
        listening = false;
        if (Volatile.Read(ref disposed) != 0 || !requestedRunning || IsPaused)
        {
            return;
        }

        SetAvailability(true, false, "Фраза пробуждения перезапускается…");
        // UserCanceled is not reported as an error, while other failures are, such as
        // TimeoutExceeded, which falls to the generic message; in every case a restart is still
        // scheduled.
        if (args.Status != SpeechRecognitionResultStatus.Success &&
            args.Status != SpeechRecognitionResultStatus.UserCanceled)
        {
            RaiseError(RecognitionError(args.Status));
        }

        // The restart runs fire-and-forget; the flag stops a second Completed from queuing an
        // overlapping restart before the first finishes.
        if (Interlocked.CompareExchange(ref restartPending, 1, 0) == 0)
        {
            _ = RestartCompletedSessionAsync(sender);
        }
    }

    private async Task RestartCompletedSessionAsync(SpeechContinuousRecognitionSession completedSession)
    {
        try
        {
            // Back off briefly and serialize with Pause/Stop to avoid a tight restart loop.
            await Task.Delay(500);
            if (Volatile.Read(ref disposed) != 0)
            {
                return;
            }

            await lifecycleGate.WaitAsync();
            try
            {
                // Everything is checked again under the gate because Stop, Pause or a new Start
                // may have run during the delay. ReferenceEquals makes sure only the session that
                // completed is restarted, not one built by a later Start.
                if (Volatile.Read(ref disposed) != 0 ||
                    !requestedRunning ||
                    IsPaused ||
                    session == null ||
                    sessionStarted ||
                    !ReferenceEquals(session, completedSession))
                {
                    return;
                }

                try
                {
                    await session.StartAsync();
                    sessionStarted = true;
                    listening = true;
                    SetAvailability(true, true, "Фраза «Василиса, привет» включена");
                }
                catch (Exception ex)
                {
                    sessionStarted = false;
                    listening = false;
                    ReportFailure("Фраза пробуждения остановилась: " + FriendlyMessage(ex), ex);
                }
            }
            finally
            {
                lifecycleGate.Release();
            }
        }
        finally
        {
            // Cleared on every exit, including the early returns, so a later completion can
            // schedule again.
            Interlocked.Exchange(ref restartPending, 0);
        }
    }

    /// <summary>
    /// Lock-free decrement that stops at zero: the compare-exchange retries whenever another thread
    /// changed the count between the read and the exchange, and returns false without going
    /// negative.
    /// </summary>
    private bool TryConsumeSuppressedCompletion()
    {
        while (true)
        {
            var count = Volatile.Read(ref suppressedCompletionCount);
            if (count <= 0)
            {
                return false;
            }

            if (Interlocked.CompareExchange(ref suppressedCompletionCount, count - 1, count) == count)
            {
                return true;
            }
        }
    }

    private void CleanupRecognizer()
    {
        // Handlers are detached before the recognizer is disposed so none stay attached to the
        // disposed session.
        if (session != null)
        {
            session.ResultGenerated -= SessionResultGenerated;
            session.Completed -= SessionCompleted;
            session = null;
        }

        recognizer?.Dispose();
        recognizer = null;
    }

    private void ReportFailure(string message, Exception? exception = null)
    {
        // The fields are written before SetAvailability, so its change check sees available and
        // listening already false; the event then fires only when the message differs from the
        // previous one.
        available = false;
        listening = false;
        SetAvailability(false, false, message);
        RaiseError(message, exception);
    }

    private void SetAvailability(bool isAvailable, bool isListening, string message)
    {
        bool changed;
        lock (eventStateGate)
        {
            // The comparison and the writes happen under the lock, and dispatch happens outside
            // it; repeating an identical state raises no event.
            changed = available != isAvailable ||
                listening != isListening ||
                !string.Equals(availabilityMessage, message, StringComparison.Ordinal);
            available = isAvailable;
            listening = isListening;
            availabilityMessage = message ?? "";
        }
        if (!changed)
        {
            return;
        }

        DispatchEvent(() => AvailabilityChanged?.Invoke(
            this,
            new VasilisaWakeAvailabilityChangedEventArgs(isAvailable, isListening, message)));
    }

    private void RaiseError(string message, Exception? exception = null)
    {
        DispatchEvent(() => Error?.Invoke(this, new VasilisaWakeErrorEventArgs(message, exception)));
    }

    private void DispatchEvent(Action action)
    {
        // The disposed flag is checked both before queueing and again inside the queued callback,
        // so events queued before ShutdownAsync are dropped, including the final availability
        // change raised by shutdown's own StopCoreAsync.
        if (action == null || Volatile.Read(ref disposed) != 0)
        {
            return;
        }

        if (eventContext != null)
        {
            eventContext.Post(_ =>
            {
                if (Volatile.Read(ref disposed) == 0)
                {
                    action();
                }
            }, null);
        }
        else
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                if (Volatile.Read(ref disposed) == 0)
                {
                    action();
                }
            });
        }
    }

    /// <summary>
    /// Maps a recognizer status to a user message; statuses without a mapping produce a message
    /// that includes the enum name.
    /// </summary>
    private static string RecognitionError(SpeechRecognitionResultStatus status)
    {
        return status switch
        {
            SpeechRecognitionResultStatus.AudioQualityFailure =>
                "Windows не получает достаточно чистый звук с микрофона.",
            SpeechRecognitionResultStatus.MicrophoneUnavailable =>
                "Микрофон недоступен или используется другой программой.",
            SpeechRecognitionResultStatus.NetworkFailure =>
                "Локальное распознавание Windows сейчас недоступно.",
            SpeechRecognitionResultStatus.TopicLanguageNotSupported =>
                MissingSpeechComponentMessage,
            SpeechRecognitionResultStatus.UserCanceled =>
                "Прослушивание фразы пробуждения отменено.",
            _ => "Фраза пробуждения Windows недоступна (" + status + ")."
        };
    }

    private static string FriendlyMessage(Exception error)
    {
        // The checks run in order: access denial, then the missing-component classification, then
        // the exception's own message, with a fallback when that is blank.
        if (error is UnauthorizedAccessException)
        {
            return "Нет доступа к микрофону. Разрешите его для классических приложений в настройках Windows.";
        }

        if (WindowsSpeechRecognitionHelpers.IsMissingSpeechComponent(error))
        {
            return MissingSpeechComponentMessage;
        }

        return string.IsNullOrWhiteSpace(error?.Message)
            ? "проверьте микрофон и русский языковой пакет Windows"
            : error.Message;
    }

    /// <summary>
    /// Returns null when the recognizer lists no topic languages, when the helper picks no tag, or
    /// when no listed language matches the picked tag case-insensitively.
    /// </summary>
    private static Language? SelectWakeLanguage()
    {
        var languages = SpeechRecognizer.SupportedTopicLanguages;
        if (languages == null || languages.Count == 0)
        {
            return null;
        }

        var selectedTag = WindowsSpeechRecognitionHelpers.SelectPreferredRussianLanguageTag(
            languages.Select(language => language?.LanguageTag));
        if (string.IsNullOrWhiteSpace(selectedTag))
        {
            return null;
        }

        return languages.FirstOrDefault(language =>
            language != null &&
            string.Equals(language.LanguageTag, selectedTag, StringComparison.OrdinalIgnoreCase));
    }

    private void ThrowIfDisposed()
    {
        if (Volatile.Read(ref disposed) != 0)
        {
            throw new ObjectDisposedException(nameof(VasilisaWakeWordListener));
        }
    }

    public Task ShutdownAsync()
    {
        // Guarded by shutdownStateGate so that only the first call sets disposed and starts
        // teardown, and later calls get the same task; once disposed is set, public methods throw
        // and event dispatch stops.
        lock (shutdownStateGate)
        {
            if (shutdownTask != null)
            {
                return shutdownTask;
            }

            Interlocked.Exchange(ref disposed, 1);
            requestedRunning = false;
            listening = false;
            shutdownTask = DisposeCoreAsync();
            return shutdownTask;
        }
    }

    /// <summary>
    /// StopCoreAsync waits on the lifecycle gate, so teardown follows any Start, Pause or Resume
    /// already in progress; if it throws, the cleanup is done here without the gate.
    /// </summary>
    private async Task DisposeCoreAsync()
    {
        try
        {
            await StopCoreAsync();
        }
        catch
        {
            requestedRunning = false;
            listening = false;
            sessionStarted = false;
            CleanupRecognizer();
        }
    }

    public void Dispose()
    {
        // Does not wait, so teardown goes on in the background; await ShutdownAsync to wait for it
        // to finish.
        _ = ShutdownAsync();
    }
}
