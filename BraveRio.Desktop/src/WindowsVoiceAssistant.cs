/*
 * Captures one spoken phrase through the WinRT speech recognizer and plays synthesized replies
 * through a MediaPlayer. Recognition runs under a static semaphore, so only one recognition at a
 * time runs across all instances. Speaking runs under a per-instance semaphore, and the playing
 * player, source, stream and completion are shared fields guarded by a lock. The overloads that
 * take a wake-word listener pause it for the operation and resume it afterward. Playback is torn
 * down only in FinishSpeech, which is reached from the media events, the timeout, StopSpeech or
 * Dispose.
 */
using Windows.Globalization;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Media.SpeechRecognition;
using Windows.Media.SpeechSynthesis;

namespace BraveRio.Desktop;

/// <summary>
/// Windows voice assistant built on the WinRT SpeechRecognizer and SpeechSynthesizer.
/// Recognizes single phrases and speaks replies.
/// </summary>
internal sealed class WindowsVoiceAssistant : IDisposable
{
    private readonly IVoiceCommandInterpreter interpreter;
    /// <summary>
    /// Static, so recognition is serialized across every instance of the class, while the speech
    /// gate below is per instance.
    /// </summary>
    private static readonly SemaphoreSlim recognitionOperationGate = new(1, 1);
    private readonly SemaphoreSlim speechOperationGate = new(1, 1);
    /// <summary>
    /// Guards the four speech fields, because the media event handlers can read and clear them
    /// while SpeakAsync is storing them.
    /// </summary>
    private readonly object speechStateGate = new();
    private MediaPlayer speechPlayer;
    private MediaSource speechSource;
    private SpeechSynthesisStream speechStream;
    private TaskCompletionSource<bool> speechCompletion;
    /// <summary>
    /// Holds 0 or 1 and is set once by Dispose. SpeakAsync reads it to refuse work after disposal.
    /// </summary>
    private int disposed;

    /// <summary>
    /// With no interpreter, successful outcomes carry only the transcript and no command.
    /// </summary>
    public WindowsVoiceAssistant() { }

    public WindowsVoiceAssistant(IVoiceCommandInterpreter interpreter)
    {
        this.interpreter = interpreter ?? throw new ArgumentNullException(nameof(interpreter));
    }

    public Task<VoiceRecognitionOutcome> ListenAsync()
    {
        return ListenCoreAsync();
    }

    public async Task<VoiceRecognitionOutcome> ListenAsync(VasilisaWakeWordListener wakeWordListener)
    {
        if (wakeWordListener is null)
        {
            return await ListenCoreAsync();
        }

        // Set only after PauseAsync returns, so the finally block resumes a listener only if this
        // call paused it.
        var pausedListener = false;
        var result = default(VoiceRecognitionOutcome);
        try
        {
            await wakeWordListener.PauseAsync();
            pausedListener = true;
            result = await ListenCoreAsync();
        }
        catch (ObjectDisposedException)
        {
            // An ObjectDisposedException falls back to listening without touching the listener
            // again.
            result = await ListenCoreAsync();
        }
        catch (Exception error)
        {
            // Other errors become a failure with an empty transcript. The message depends on
            // whether the helper classifies the error as a missing speech component.
            result = VoiceRecognitionOutcome.Failure("", WindowsSpeechRecognitionHelpers.IsMissingSpeechComponent(error)
                ? "Компонент Windows «Распознавание речи» не установлен. Windows 11: Параметры → Время и язык → Язык и регион → Русский → Параметры языка → Распознавание речи → Скачать. Windows 10: Параметры → Время и язык → Язык → Русский → Параметры → Распознавание речи → Скачать. Затем перезапустите Компас оценка."
                : "Не удалось переключить микрофон на голосовую команду: " + FriendlyMessage(error));
        }
        finally
        {
            if (pausedListener)
            {
                // Resume errors are swallowed so they cannot replace the result already computed.
                try { await wakeWordListener.ResumeAsync(); }
                catch { }
            }
        }

        return result;
    }

    public async Task<bool> SpeakAsync(string text, VasilisaWakeWordListener wakeWordListener)
    {
        if (wakeWordListener is null)
        {
            return await SpeakAsync(text);
        }

        var pausedListener = false;
        var spoke = false;
        try
        {
            await wakeWordListener.PauseAsync();
            pausedListener = true;
            spoke = await SpeakAsync(text);
        }
        catch (ObjectDisposedException)
        {
            // Same fallback as in ListenAsync: speak anyway if the listener was disposed.
            spoke = await SpeakAsync(text);
        }
        catch
        {
            spoke = false;
        }
        finally
        {
            if (pausedListener)
            {
                try { await wakeWordListener.ResumeAsync(); }
                catch { }
            }
        }

        return spoke;
    }

    private async Task<VoiceRecognitionOutcome> ListenCoreAsync()
    {
        // A second caller waits here until the current recognition finishes and the gate is
        // released in finally.
        await recognitionOperationGate.WaitAsync();
        try
        {
            return await RecognizeCoreAsync();
        }
        finally
        {
            recognitionOperationGate.Release();
        }
    }

    private async Task<VoiceRecognitionOutcome> RecognizeCoreAsync()
    {
        try
        {
            var language = SelectRecognitionLanguage();
            if (language is null)
            {
                return VoiceRecognitionOutcome.Failure(
                    "",
                    "Компонент Windows «Распознавание речи» не установлен. Windows 11: Параметры → Время и язык → Язык и регион → Русский → Параметры языка → Распознавание речи → Скачать. Windows 10: Параметры → Время и язык → Язык → Русский → Параметры → Распознавание речи → Скачать. Затем перезапустите Компас оценка.");
            }

            // A new recognizer is created for each call and disposed when the method returns.
            using var recognizer = new SpeechRecognizer(language);
            // It waits up to 7 s for speech to start and stops after 8 s of non-speech noise. A
            // 1.2 s pause ends the phrase.
            recognizer.Timeouts.InitialSilenceTimeout = TimeSpan.FromSeconds(7);
            recognizer.Timeouts.BabbleTimeout = TimeSpan.FromSeconds(8);
            recognizer.Timeouts.EndSilenceTimeout = TimeSpan.FromSeconds(1.2);

            recognizer.Constraints.Add(new SpeechRecognitionTopicConstraint(
                SpeechRecognitionScenario.Dictation,
                "braverio-address-command"));

            // Constraints must compile before RecognizeAsync. A non-success status is mapped to a
            // message by RecognitionError.
            var compile = await recognizer.CompileConstraintsAsync();
            if (compile.Status != SpeechRecognitionResultStatus.Success)
            {
                return VoiceRecognitionOutcome.Failure("", RecognitionError(compile.Status));
            }

            var speech = await recognizer.RecognizeAsync();
            if (speech.Status != SpeechRecognitionResultStatus.Success)
            {
                // Any partial text the recognizer returned is kept in the failure outcome.
                return VoiceRecognitionOutcome.Failure(speech.Text, RecognitionError(speech.Status));
            }

            if (string.IsNullOrWhiteSpace(speech.Text))
            {
                return VoiceRecognitionOutcome.Failure("", "Речь не распознана. Повторите фразу чуть ближе к микрофону.");
            }

            // For example, "  turn left " becomes "turn left" before it is interpreted.
            var transcript = speech.Text.Trim();
            if (interpreter is not null)
            {
                // A phrase the interpreter rejects becomes a failure that still carries the
                // transcript and the interpreter's message.
                if (!interpreter.TryInterpret(transcript, out var command, out var message))
                {
                    return VoiceRecognitionOutcome.Failure(transcript, message);
                }

                return new VoiceRecognitionOutcome { Transcript = transcript, Command = command };
            }

            return new VoiceRecognitionOutcome { Transcript = transcript };
        }
        catch (UnauthorizedAccessException)
        {
            return VoiceRecognitionOutcome.Failure(
                "",
                "Нет доступа к микрофону. Разрешите его для классических приложений в настройках Windows.");
        }
        catch (Exception error)
        {
            return VoiceRecognitionOutcome.Failure("", WindowsSpeechRecognitionHelpers.FriendlyRecognitionFailure(error));
        }
    }

    private static Language SelectRecognitionLanguage()
    {
        var supported = SpeechRecognizer.SupportedTopicLanguages;
        // A null or empty list yields null, which RecognizeCoreAsync reports as the missing speech
        // component.
        if (supported is null || supported.Count == 0)
        {
            return null;
        }

        string systemTag = null;
        try
        {
            // If reading the system language throws, systemTag stays null and selection continues
            // without it.
            systemTag = SpeechRecognizer.SystemSpeechLanguage?.LanguageTag;
        }
        catch { }

        // The helper picks a tag from the supported tags and the system tag. The matching Language
        // object is then found by a case-insensitive comparison, or null if none matches.
        var selectedTag = WindowsSpeechRecognitionHelpers.SelectPreferredLanguageTag(
            supported.Select(language => language?.LanguageTag),
            systemTag);
        if (string.IsNullOrWhiteSpace(selectedTag))
        {
            return null;
        }

        return supported.FirstOrDefault(language =>
            language is not null
            && string.Equals(language.LanguageTag, selectedTag, StringComparison.OrdinalIgnoreCase));
    }

    public async Task<bool> SpeakAsync(string text)
    {
        // The disposal check is repeated after taking the gate, because Dispose may run while this
        // call waits.
        if (string.IsNullOrWhiteSpace(text) || Volatile.Read(ref disposed) != 0)
        {
            return false;
        }

        await speechOperationGate.WaitAsync();
        // These locals own the new resources until they are handed to the fields. The catch block
        // disposes only what is still held here.
        SpeechSynthesisStream stream = null;
        MediaSource source = null;
        MediaPlayer player = null;
        try
        {
            if (Volatile.Read(ref disposed) != 0)
            {
                return false;
            }
            using var synthesizer = new SpeechSynthesizer();
            var voice = SelectVoice();
            if (voice is not null)
            {
                synthesizer.Voice = voice;
            }

            try
            {
                // Failures to set rate or volume are ignored, and synthesis proceeds with the
                // synthesizer's defaults.
                synthesizer.Options.SpeakingRate = 0.92;
                synthesizer.Options.AudioVolume = 0.86;
            }
            catch { }

            // Falls back to "ru-RU" when no voice was selected.
            var languageTag = voice?.Language ?? "ru-RU";
            var ssml = VasilisaVoiceHelpers.BuildGentleSsml(text, languageTag);
            // SSML synthesis is tried first. If it throws, the plain text is synthesized instead.
            try
            {
                stream = await synthesizer.SynthesizeSsmlToStreamAsync(ssml);
            }
            catch
            {
                stream = await synthesizer.SynthesizeTextToStreamAsync(text);
            }

            source = MediaSource.CreateFromStream(stream, stream.ContentType);
            player = new MediaPlayer
            {
                Source = source
            };

            // RunContinuationsAsynchronously keeps the continuation of this method from running
            // inline on the thread that calls TrySetResult.
            var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Clears any playback still held in the fields before the new one is stored.
            StopSpeech();
            lock (speechStateGate)
            {
                // Throwing here sends control to the catch block while the locals still own the
                // new resources, so they get disposed.
                if (Volatile.Read(ref disposed) != 0)
                {
                    throw new ObjectDisposedException(nameof(WindowsVoiceAssistant));
                }

                speechStream = stream;
                speechSource = source;
                speechPlayer = player;
                speechCompletion = completion;
                speechPlayer.MediaEnded += SpeechPlayerMediaEnded;
                speechPlayer.MediaFailed += SpeechPlayerMediaFailed;
            }
            var playingPlayer = player;
            // From here FinishSpeech owns the resources. Clearing the locals prevents the catch
            // block from disposing them a second time.
            stream = null;
            source = null;
            player = null;
            playingPlayer.Play();

            using var timeoutSource = new CancellationTokenSource();
            // The timeout grows with text length. For 90 characters: 8 + 90/9 = 18 s.
            var timeout = Task.Delay(SpeechTimeout(text), timeoutSource.Token);
            // If playback finishes first, the pending delay is cancelled. Otherwise FinishSpeech
            // tears down this player, but only if it is still current, and completes with false.
            if (ReferenceEquals(await Task.WhenAny(completion.Task, timeout), completion.Task))
            {
                timeoutSource.Cancel();
            }
            else
            {
                FinishSpeech(playingPlayer, false);
            }

            // The result is true only when MediaEnded fired. Failure, timeout, StopSpeech and
            // Dispose all complete it with false.
            return await completion.Task;
        }
        catch
        {
            if (player is not null)
            {
                try { player.Source = null; }
                catch { }
                player.Dispose();
            }
            source?.Dispose();
            stream?.Dispose();
            // Clears any fields that were already stored before the failure.
            StopSpeech();
            return false;
        }
        finally
        {
            speechOperationGate.Release();
        }
    }

    private static VoiceInformation SelectVoice()
    {
        // Wraps every installed voice for the helper, marking female voices. The chosen candidate
        // is then matched back to its VoiceInformation by ordinal Id. Null leaves the
        // synthesizer's default voice.
        var candidates = new List<VasilisaVoiceCandidate>();
        foreach (var voice in SpeechSynthesizer.AllVoices)
        {
            candidates.Add(new VasilisaVoiceCandidate(
                voice.Id,
                voice.Language,
                voice.DisplayName,
                voice.Gender == VoiceGender.Female));
        }

        var selected = VasilisaVoiceHelpers.SelectPreferredVoice(candidates);
        if (selected is null)
        {
            return null;
        }

        foreach (var voice in SpeechSynthesizer.AllVoices)
        {
            if (string.Equals(voice.Id, selected.Id, StringComparison.Ordinal))
            {
                return voice;
            }
        }

        return null;
    }

    /// <summary>
    /// Known statuses get fixed messages. Any other status falls through to a generic message that
    /// includes the enum name.
    /// </summary>
    private static string RecognitionError(SpeechRecognitionResultStatus status) => status switch
    {
        SpeechRecognitionResultStatus.NetworkFailure => "Служба распознавания Windows сейчас недоступна по сети.",
        SpeechRecognitionResultStatus.TopicLanguageNotSupported => "Компонент Windows «Распознавание речи» не установлен. Windows 11: Параметры → Время и язык → Язык и регион → Русский → Параметры языка → Распознавание речи → Скачать. Windows 10: Параметры → Время и язык → Язык → Русский → Параметры → Распознавание речи → Скачать. Затем перезапустите Компас оценка.",
        SpeechRecognitionResultStatus.AudioQualityFailure => "Не удалось разобрать речь. Проверьте микрофон и повторите.",
        SpeechRecognitionResultStatus.UserCanceled => "Голосовой ввод отменён.",
        SpeechRecognitionResultStatus.MicrophoneUnavailable => "Микрофон недоступен или используется другой программой.",
        _ => "Не удалось распознать команду Windows (" + status.ToString() + ")."
    };

    private static string FriendlyMessage(Exception error)
    {
        var message = error?.Message;
        // A null or blank exception message is replaced with a generic hint.
        return string.IsNullOrWhiteSpace(message)
            ? "проверьте микрофон и языковые компоненты"
            : message;
    }

    private static TimeSpan SpeechTimeout(string text)
    {
        // The result is clamped to 12–120 s. Empty text gives 8 s, which becomes 12 s, and 1008
        // characters give 8 + 112 = 120 s.
        var estimatedSeconds = 8d + ((text?.Length ?? 0) / 9d);
        return TimeSpan.FromSeconds(Math.Clamp(estimatedSeconds, 12d, 120d));
    }

    private void SpeechPlayerMediaEnded(MediaPlayer sender, object args)
    {
        // The sender is passed on so that an event from a player that is no longer current is
        // ignored.
        FinishSpeech(sender, true);
    }

    private void SpeechPlayerMediaFailed(MediaPlayer sender, MediaPlayerFailedEventArgs args)
    {
        FinishSpeech(sender, false);
    }

    /// <summary>
    /// Swaps the fields out under the lock and disposes them outside it. A null expectedPlayer
    /// tears down whatever is current. Because the fields are cleared, a second call finds nothing
    /// and does nothing.
    /// </summary>
    private void FinishSpeech(MediaPlayer expectedPlayer, bool result)
    {
        MediaPlayer player;
        MediaSource source;
        SpeechSynthesisStream stream;
        TaskCompletionSource<bool> completion;

        lock (speechStateGate)
        {
            if (expectedPlayer is not null && !ReferenceEquals(expectedPlayer, speechPlayer))
            {
                return;
            }

            player = speechPlayer;
            source = speechSource;
            stream = speechStream;
            completion = speechCompletion;
            speechPlayer = null;
            speechSource = null;
            speechStream = null;
            speechCompletion = null;
            if (player is not null)
            {
                player.MediaEnded -= SpeechPlayerMediaEnded;
                player.MediaFailed -= SpeechPlayerMediaFailed;
            }
        }

        if (player is not null)
        {
            try
            {
                // Pausing and detaching the source are best effort, and the player is disposed
                // even if they throw.
                player.Pause();
                player.Source = null;
            }
            catch { }
            player.Dispose();
        }

        source?.Dispose();
        stream?.Dispose();
        completion?.TrySetResult(result);
    }

    private void StopSpeech()
    {
        FinishSpeech(null, false);
    }

    public void Dispose()
    {
        // Only the first Dispose call stops speech. Later calls return at once.
        if (Interlocked.Exchange(ref disposed, 1) != 0)
        {
            return;
        }

        // Any SpeakAsync awaiting playback then completes with false.
        StopSpeech();
    }
}
