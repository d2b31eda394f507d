/*
 * A WPF panel that runs a chat with the assistant from typed or spoken input. Voice input goes
 * microphone recorder, then server transcription, then the input box, so it reaches the same
 * SendCurrentAsync path as typed text. That path either handles an address command locally through
 * the findComparables callback or sends the text with recent history to the assistant client. Each
 * reply is added to Messages and then spoken. The busy flag lets only one exchange run at a time,
 * and the lifetime token, cancelled in Dispose, ends pending calls. Configure must run before
 * sending works; helper types below normalise the wake phrase, pick a voice and build SSML.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Windows.Media.SpeechSynthesis;
using Braverio.Infrastructure;

namespace BraveRio.Desktop;

public partial class VasilisaAssistantPanel : UserControl, IDisposable
{
    private readonly TypedVoiceCommandInterpreter interpreter = new();
    private readonly BraverioAssistantClient assistantClient = new();
    private readonly WindowsVoiceAssistant voice = new();
    private readonly MicrophoneWavRecorder microphoneRecorder = new();
    /// <summary>
    /// Cancelled and disposed in Dispose; pending recorder, transcription and chat calls take its
    /// token, and their OperationCanceledException is swallowed only when this source asked for it.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private Func<BraverioServerCredentials>? credentialsProvider;
    private Action<string>? findComparables;
    private VasilisaWakeWordListener? wakeWordListener;
    private bool configured;
    /// <summary>
    /// Set only through SetBusy; HandleWakePhraseAsync, RecordTranscribeAndSendAsync and
    /// SendCurrentAsync all return early while it is true.
    /// </summary>
    private bool busy;
    private bool disposed;

    /// <summary>
    /// The first item is the greeting added by Configure, which SendCurrentAsync skips when it
    /// builds chat history.
    /// </summary>
    public ObservableCollection<VasilisaMessageItem> Messages { get; } = [];

    public VasilisaAssistantPanel()
    {
        InitializeComponent();
    }

    internal FrameworkElement DragHandle => DragHeader;
    public event EventHandler? CloseRequested;
    public event EventHandler? WakePhraseToggleRequested;
    public event EventHandler<VasilisaAssistantStateChangedEventArgs>? StateChanged;

    /// <summary>
    /// Runs once: later calls return without replacing the callbacks. A null argument throws before
    /// configured is set, so a failed call can be repeated.
    /// </summary>
    internal void Configure(Func<BraverioServerCredentials> credentialsProvider, Action<string> findComparables)
    {
        if (configured)
        {
            return;
        }
        this.credentialsProvider = credentialsProvider ?? throw new ArgumentNullException(nameof(credentialsProvider));
        this.findComparables = findComparables ?? throw new ArgumentNullException(nameof(findComparables));
        configured = true;
        Messages.Add(new VasilisaMessageItem(false, "Василиса", "Здравствуйте! Я рядом: могу поддержать разговор и помочь найти аналоги по названному адресу."));
        SetState(VasilisaAssistantState.Idle, "Готова помочь");
    }

    internal void FocusInput()
    {
        // Controls may not yet be focusable if the popup is still opening,
        // so focus is requested in the next dispatcher pass.
        _ = Dispatcher.BeginInvoke(new Action(() =>
        {
            InputBox.Focus();
            Keyboard.Focus(InputBox);
        }));
    }

    internal void AttachWakeWordListener(VasilisaWakeWordListener listener)
    {
        wakeWordListener = listener;
    }

    internal void UpdateWakePhraseStatus(bool enabled, string status)
    {
        // Blank status falls back to a default chosen by enabled; any other status is trimmed, and
        // the same suffix is always appended.
        var text = string.IsNullOrWhiteSpace(status)
            ? enabled ? "Фраза «Василиса, привет» включена" : "Фраза пробуждения выключена"
            : status.Trim();
        WakePhraseText.Text = text + " · звук не сохраняется";
        WakePhraseButton.Content = enabled ? "выключить" : "включить";
    }

    /// <summary>
    /// Greets by text and speech, then starts a recording.
    /// </summary>
    internal async Task HandleWakePhraseAsync()
    {
        if (!configured || busy || disposed)
        {
            return;
        }

        SetBusy(true);
        try
        {
            await ReplyAsync("Здравствуй! Я рядом и внимательно слушаю тебя.");
        }
        finally
        {
            // Busy must be cleared before recording starts, because RecordTranscribeAndSendAsync
            // returns at once while busy is set.
            SetBusy(false);
        }

        // The gesture that opens the panel does not fire KeyDown on the newly
        // focused input, so wake the ear explicitly once the word has been heard.
        if (!disposed)
        {
            await RecordTranscribeAndSendAsync();
        }
    }

    private void CloseClick(object sender, RoutedEventArgs e) => CloseRequested?.Invoke(this, EventArgs.Empty);
    private void WakePhraseClick(object sender, RoutedEventArgs e) => WakePhraseToggleRequested?.Invoke(this, EventArgs.Empty);
    private async void SendClick(object sender, RoutedEventArgs e) => await SendCurrentAsync();

    private async void InputKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            // Esc closes the open assistant without hiding it globally.
            CloseRequested?.Invoke(this, EventArgs.Empty);
            return;
        }

        // Shift+Enter is left unhandled so the key reaches the input box's own handling; plain
        // Enter sends.
        if (e.Key != Key.Enter || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            return;
        }
        e.Handled = true;
        await SendCurrentAsync();
    }

    private async void MicrophoneClick(object sender, RoutedEventArgs e)
    {
        if (disposed)
        {
            return;
        }

        // A click during recording only stops the recorder; the finished recording arrives through
        // Completion, which RecordTranscribeAndSendAsync is already awaiting.
        if (microphoneRecorder.IsRecording)
        {
            try
            {
                await microphoneRecorder.StopAsync(lifetime.Token);
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
            {
            }
            catch
            {
                // The completion task carries the actionable microphone failure.
            }
            return;
        }

        await RecordTranscribeAndSendAsync();
    }

    /// <summary>
    /// Runs in two phases. Capture keeps busy set but leaves the microphone button enabled so it
    /// can stop the recording, and pauses the wake listener for that time. Transcription then fills
    /// the input box and hands off to SendCurrentAsync.
    /// </summary>
    private async Task RecordTranscribeAndSendAsync()
    {
        if (busy || disposed)
        {
            return;
        }

        // The token is read once up front, so later checks never read lifetime.Token after Dispose
        // has disposed the source.
        var cancellationToken = lifetime.Token;
        WavRecordingResult? recording = null;
        var wakePaused = false;
        SetBusy(busy: true, microphoneCanStop: true);
        SetState(VasilisaAssistantState.Listening, "Подготавливаю микрофон…");
        try
        {
            // The wake listener is paused only if it was running, and wakePaused records this so
            // the finally block resumes only what was paused here.
            if (wakeWordListener is not null && wakeWordListener.IsRunning)
            {
                await wakeWordListener.PauseAsync();
                wakePaused = true;
            }

            await microphoneRecorder.StartAsync(cancellationToken);
            SetMicrophoneRecordingVisual(true);
            SetState(VasilisaAssistantState.Listening, "Слушаю… Нажмите микрофон ещё раз, чтобы закончить");
            // Waits until the recorder finishes, which the second microphone click triggers
            // through StopAsync.
            recording = await microphoneRecorder.Completion;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return;
        }
        catch (ObjectDisposedException) when (disposed)
        {
            return;
        }
        catch (Exception exception)
        {
            ReportVoiceInputFailure("capture", VoiceCaptureMessage(exception), exception);
            return;
        }
        finally
        {
            // The icon is reset on every outcome, including failure and cancellation.
            SetMicrophoneRecordingVisual(false);
            if (wakePaused && wakeWordListener is not null && !disposed)
            {
                try
                {
                    await wakeWordListener.ResumeAsync();
                }
                catch (Exception exception)
                {
                    // A failed auxiliary ear must not hide the assistant reply.
                    AppLog.Warning("Vasilisa wake listener resume after recording failed", exception);
                }
            }
            // With a recording in hand and the panel alive, busy stays set so no send can slip in
            // before the transcription phase sets it again.
            if (recording is null || disposed)
            {
                SetBusy(busy: false);
            }
        }

        if (recording is null)
        {
            return;
        }
        // After disposal the recording is released here, because the transcription block and its
        // finally never run.
        if (disposed)
        {
            recording.Dispose();
            return;
        }

        SetBusy(busy: true);
        SetState(VasilisaAssistantState.Thinking, "Распознаю речь…");
        try
        {
            var text = await assistantClient.TranscribeAsync(
                credentialsProvider!(),
                recording,
                cancellationToken);
            if (disposed)
            {
                return;
            }
            // The text goes into the input box rather than straight to the server, so voice and
            // typed input share one send path; busy is cleared in finally before SendCurrentAsync,
            // which would otherwise return at once.
            InputBox.Text = text;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return;
        }
        catch (Exception exception)
        {
            ReportVoiceInputFailure("transcription", TranscriptionMessage(exception), exception);
            return;
        }
        finally
        {
            recording.Dispose();
            SetBusy(busy: false);
        }

        await SendCurrentAsync();
    }

    /// <summary>
    /// Logs the failure and shows userMessage in the dialog; the status line prefers the region
    /// message, then picks one by stage.
    /// </summary>
    private void ReportVoiceInputFailure(string stage, string userMessage, Exception error)
    {
        AppLog.Warning($"Vasilisa voice input failed during {stage}", error);
        AddMessage(false, "Василиса", userMessage);
        SetState(
            VasilisaAssistantState.Error,
            IsRegionUnavailable(error) ? "ИИ недоступен в регионе сервера"
            : stage == "capture" ? "Микрофон недоступен"
            : "Не удалось распознать речь");
    }

    private void SetMicrophoneRecordingVisual(bool isRecording)
    {
        var label = isRecording ? "Остановить запись" : "Говорить с Василисой";
        MicrophoneButton.ToolTip = label;
        AutomationProperties.SetName(MicrophoneButton, label);
        if (MicrophoneButton.Content is TextBlock icon)
        {
            icon.Text = isRecording ? "\uE71A" : "\uE720";
        }
    }

    /// <summary>
    /// Only MicrophoneCaptureException gets a specific text by Kind; other kinds and any other
    /// exception type get a generic retry message.
    /// </summary>
    private static string VoiceCaptureMessage(Exception error) => error is MicrophoneCaptureException microphoneError
        ? microphoneError.Kind switch
        {
            MicrophoneCaptureErrorKind.PermissionDenied => "Нет доступа к микрофону. Разрешите его в настройках Windows.",
            MicrophoneCaptureErrorKind.NoMicrophone => "Микрофон не найден. Проверьте подключение.",
            MicrophoneCaptureErrorKind.MicrophoneBusy => "Микрофон занят другой программой.",
            _ => "Не удалось записать голос. Попробуйте ещё раз."
        }
        : "Не удалось включить микрофон. Попробуйте ещё раз.";

    /// <summary>
    /// The exception's own message is shown only for InvalidOperationException or ArgumentException
    /// whose trimmed message is non-blank and at most 180 characters; a 200-character message, for
    /// example, falls back to the generic text.
    /// </summary>
    private static string TranscriptionMessage(Exception error) =>
        error is InvalidOperationException or ArgumentException
        && !string.IsNullOrWhiteSpace(error.Message?.Trim())
        && error.Message!.Trim().Length <= 180
            ? error.Message.Trim()
            : "Не удалось распознать речь. Попробуйте ещё раз.";

    private static bool IsRegionUnavailable(Exception error) =>
        error is BraverioAssistantException { Failure: BraverioAssistantFailure.RegionUnavailable };

    private async Task SendCurrentAsync()
    {
        var text = InputBox.Text?.Trim();
        if (!configured || busy || disposed || string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        InputBox.Clear();
        // History is built before the new message is added, so it holds at most the last 8 earlier
        // messages without the greeting: with the greeting plus 11 messages, Skip(1) leaves 11 and
        // TakeLast(8) sends the 4th to the 11th. The new text is passed separately.
        var history = Messages
            .Skip(1)
            .TakeLast(8)
            .Select(item => new AssistantHistoryEntry
            {
                Role = item.IsUser ? "user" : "assistant",
                Content = item.Text
            })
            .ToArray();
        AddMessage(true, "Вы", text);

        // Only FindComparablesByAddress is handled locally; any other result, or text the
        // interpreter rejects, goes to the chat service.
        if (interpreter.TryInterpret(text, out var command, out _)
            && command.Kind == VoiceCommandKind.FindComparablesByAddress)
        {
            // Address commands keep their established local, no-credentials path.
            findComparables!(command.Address);
            SetBusy(true);
            try
            {
                // Idle is set only when speech played; otherwise the status ReplyAsync set for
                // failed speech stays.
                if (await ReplyAsync($"Открываю рынок и ищу аналоги по адресу: {command.Address}."))
                    SetState(VasilisaAssistantState.Idle, "Готова помочь");
            }
            finally
            {
                SetBusy(false);
            }
            return;
        }

        SetBusy(true);
        SetState(VasilisaAssistantState.Thinking, "Думаю…");
        try
        {
            var reply = await assistantClient.ChatAsync(
                credentialsProvider!(),
                text,
                history,
                lifetime.Token);
            // As above, a false result keeps the status about speech being unavailable.
            if (await ReplyAsync(reply))
                SetState(VasilisaAssistantState.Idle, "Готова помочь");
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // The exact cause is surfaced in the dialog itself, not only the
            // status line: a user can read it, copy it and attach it to a
            // support request without anyone having to guess.
            AddMessage(false, "Василиса", exception.Message);
            SetState(
                VasilisaAssistantState.Error,
                IsRegionUnavailable(exception)
                    ? "ИИ недоступен в регионе сервера"
                    : "Нет связи · ответ показан в диалоге");
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Adds the text to the dialog, then speaks it; returns whether speech actually played.
    /// </summary>
    private async Task<bool> ReplyAsync(string text)
    {
        AddMessage(false, "Василиса", text);
        SetState(VasilisaAssistantState.Speaking, "Отвечаю…");
        // SpeakAsync receives the wake listener, and a false result means speech was not played.
        // The text is already in the dialog either way; the result goes back to the caller, which
        // keeps this status when speech failed.
        var spoke = await voice.SpeakAsync(text, wakeWordListener);
        if (!spoke)
        {
            SetState(VasilisaAssistantState.Idle, "Ответ показан · озвучивание недоступно");
        }
        return spoke;
    }

    private void AddMessage(bool isUser, string author, string text)
    {
        Messages.Add(new VasilisaMessageItem(isUser, author, text));
        // Scrolling is queued on the dispatcher so it runs after the list has processed the added
        // item; the count check guards the last-index access.
        _ = Dispatcher.BeginInvoke(new Action(() =>
        {
            if (Messages.Count > 0)
            {
                MessagesList.ScrollIntoView(Messages[^1]);
            }
        }));
    }

    private void SetBusy(bool busy, bool microphoneCanStop = false)
    {
        // The parameter shares the field's name, hence this.busy.
        this.busy = busy;
        InputBox.IsEnabled = !busy;
        SendButton.IsEnabled = !busy;
        // While recording, the microphone button stays enabled so the user can
        // stop the recording; otherwise it is off whenever the panel is busy.
        MicrophoneButton.IsEnabled = !busy || microphoneCanStop;
    }

    private void SetState(VasilisaAssistantState state, string status)
    {
        StatusText.Text = status;
        // Error and Idle get their own brushes; Listening, Thinking and Speaking all share the
        // accent brush.
        StatusDot.Fill = state switch
        {
            VasilisaAssistantState.Error => FindResource("DangerBrush") as Brush,
            VasilisaAssistantState.Idle => FindResource("PositiveBrush") as Brush,
            _ => FindResource("AccentBrush") as Brush
        };
        StateChanged?.Invoke(this, new VasilisaAssistantStateChangedEventArgs(state, status));
    }

    /// <summary>
    /// Repeat calls return at once. The disposed flag is set first so async continuations see it,
    /// and cancellation comes before disposing the recorder and voice so awaiting operations see
    /// cancellation. The token source is disposed last.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }
        disposed = true;
        lifetime.Cancel();
        microphoneRecorder.Dispose();
        voice.Dispose();
        lifetime.Dispose();
    }
}

public sealed class VasilisaMessageItem(bool isUser, string author, string text)
{
    public bool IsUser { get; } = isUser;
    public string Author { get; } = author;
    public string Text { get; } = text;
}

internal sealed class VasilisaVoiceCandidate
{
    /// <summary>
    /// Null strings become empty, so callers can test them without null checks.
    /// </summary>
    public VasilisaVoiceCandidate(string? id, string? language, string? displayName, bool isFemale)
    {
        Id = id ?? "";
        Language = language ?? "";
        DisplayName = displayName ?? "";
        IsFemale = isFemale;
    }

    public string Id { get; }
    public string Language { get; }
    public string DisplayName { get; }
    public bool IsFemale { get; }
}

internal static class VasilisaVoiceHelpers
{
    /// <summary>
    /// Written in the form NormalizeWakePhrase produces, so it can be compared to normalised text
    /// directly.
    /// </summary>
    internal const string CanonicalWakePhrase = "василиса привет";

    /// <summary>
    /// Lowercases invariantly, maps ё to е, turns each run of non-letter, non-digit characters
    /// between words into one space, and drops any such run at either end. Example: "Василиса,
    /// ПРИВЕТ!" becomes "василиса привет", because the comma and space set pendingSeparator once
    /// and the final "!" is never followed by a letter.
    /// </summary>
    public static string NormalizeWakePhrase(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "";
        }

        var buffer = new System.Text.StringBuilder(value.Length);
        var pendingSeparator = false;
        var trimmed = value.Trim();
        for (var index = 0; index < trimmed.Length; index++)
        {
            var current = char.ToLowerInvariant(trimmed[index]);
            if (current == 'ё')
            {
                current = 'е';
            }

            if (char.IsLetterOrDigit(current))
            {
                if (pendingSeparator && buffer.Length > 0)
                {
                    buffer.Append(' ');
                }
                buffer.Append(current);
                pendingSeparator = false;
                continue;
            }

            // A separator is remembered only once text exists, so leading punctuation adds no
            // space.
            if (buffer.Length > 0)
            {
                pendingSeparator = true;
            }
        }

        return buffer.ToString();
    }

    /// <summary>
    /// Equal only when normalisation yields exactly the canonical phrase; extra words make it fail.
    /// </summary>
    public static bool IsWakePhrase(string? value) =>
        string.Equals(
            NormalizeWakePhrase(value),
            CanonicalWakePhrase,
            StringComparison.Ordinal);

    /// <summary>
    /// Drops candidates with a blank Id, then tries four tiers in order: exact ru-RU female, any
    /// Russian female, exact ru-RU, any Russian. Within a tier the first candidate in input order
    /// wins. A "ru" female is chosen over a "ru-RU" male by the second tier; if no candidate is
    /// Russian, the result is null.
    /// </summary>
    public static VasilisaVoiceCandidate? SelectPreferredVoice(
        System.Collections.Generic.IEnumerable<VasilisaVoiceCandidate>? candidates)
    {
        if (candidates is null)
        {
            return null;
        }

        var usable = candidates
            .Where(candidate => candidate is not null && !string.IsNullOrWhiteSpace(candidate.Id))
            .ToList();
        return usable.FirstOrDefault(candidate => IsExactRussian(candidate.Language) && candidate.IsFemale)
            ?? usable.FirstOrDefault(candidate => IsRussian(candidate.Language) && candidate.IsFemale)
            ?? usable.FirstOrDefault(candidate => IsExactRussian(candidate.Language))
            ?? usable.FirstOrDefault(candidate => IsRussian(candidate.Language));
    }

    /// <summary>
    /// A missing or non-Russian language is replaced with ru-RU. The text is added as element
    /// content, so LINQ to XML escapes XML special characters. The prosody slows the rate, softens
    /// the volume and raises the pitch by one semitone, and DisableFormatting returns the markup on
    /// one line.
    /// </summary>
    public static string BuildGentleSsml(string? text, string? language)
    {
        var lang = IsRussian(language) ? language! : "ru-RU";
        System.Xml.Linq.XNamespace ssml = "http://www.w3.org/2001/10/synthesis";
        System.Xml.Linq.XNamespace xml = System.Xml.Linq.XNamespace.Xml;
        var document = new System.Xml.Linq.XElement(
            ssml + "speak",
            new System.Xml.Linq.XAttribute("version", "1.0"),
            new System.Xml.Linq.XAttribute(xml + "lang", lang),
            new System.Xml.Linq.XElement(
                ssml + "prosody",
                new System.Xml.Linq.XAttribute("rate", "92%"),
                new System.Xml.Linq.XAttribute("volume", "soft"),
                new System.Xml.Linq.XAttribute("pitch", "+1st"),
                text ?? ""));
        return document.ToString(System.Xml.Linq.SaveOptions.DisableFormatting);
    }

    private static bool IsExactRussian(string? language) =>
        string.Equals(language, "ru-RU", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Matches "ru" or any tag starting with "ru-", ignoring case; a value such as "rus" does not
    /// match.
    /// </summary>
    private static bool IsRussian(string? language) =>
        !string.IsNullOrWhiteSpace(language)
        && (string.Equals(language, "ru", StringComparison.OrdinalIgnoreCase)
            || language.StartsWith("ru-", StringComparison.OrdinalIgnoreCase));
}

internal sealed class VasilisaWakeDetectedEventArgs : EventArgs
{
    public VasilisaWakeDetectedEventArgs(string? transcript, Windows.Media.SpeechRecognition.SpeechRecognitionConfidence confidence)
    {
        Transcript = transcript ?? "";
        Confidence = confidence;
        // Captured in local time, with its offset, when the event args are constructed.
        DetectedAt = DateTimeOffset.Now;
    }

    public string Transcript { get; }
    public Windows.Media.SpeechRecognition.SpeechRecognitionConfidence Confidence { get; }
    public DateTimeOffset DetectedAt { get; }
}

internal sealed class VasilisaWakeAvailabilityChangedEventArgs : EventArgs
{
    public VasilisaWakeAvailabilityChangedEventArgs(bool isAvailable, bool isListening, string? message)
    {
        IsAvailable = isAvailable;
        IsListening = isListening;
        Message = message ?? "";
    }

    public bool IsAvailable { get; }
    public bool IsListening { get; }
    public string Message { get; }
}

internal sealed class VasilisaWakeErrorEventArgs : EventArgs
{
    public VasilisaWakeErrorEventArgs(string? message, Exception? exception = null)
    {
        Message = message ?? "";
        Exception = exception;
    }

    public string Message { get; }
    public Exception? Exception { get; }
}
