/*
 * Supports Windows speech recognition by choosing a recognition language, spotting exceptions that
 * mean the speech component is absent, and turning failures into user messages.
 * FriendlyRecognitionFailure relies on IsMissingSpeechComponent to choose between the installation
 * instructions and a generic message. VoiceRecognitionOutcome bundles a transcript, error text and
 * optional command, and it counts as a success only when the transcript is non-blank and the error
 * is blank.
 */
using System.Runtime.InteropServices;
using Windows.Media.SpeechRecognition;

namespace BraveRio.Desktop;

internal static class WindowsSpeechRecognitionHelpers
{
    public const string SpeechComponentInstallationMessage =
        "Компонент Windows «Распознавание речи» не установлен. " +
        "Windows 11: Параметры → Время и язык → Язык и регион → Русский → " +
        "Параметры языка → Распознавание речи → Скачать. " +
        "Windows 10: Параметры → Время и язык → Язык → Русский → Параметры → " +
        "Распознавание речи → Скачать. Затем перезапустите Компас оценка.";

    /// <summary>
    /// Tags are cleaned by dropping blanks, trimming and removing case-insensitive duplicates (the
    /// first copy is kept). A Russian tag is preferred, then the system tag, then the first
    /// supported tag. For example, ["en-US","ru-RU"] gives "ru-RU"; ["en-US","de-DE"] with system
    /// "de-de" gives "de-DE" in its listed casing; and an empty list gives null.
    /// </summary>
    public static string? SelectPreferredLanguageTag(
        IEnumerable<string>? supportedLanguageTags,
        string? systemSpeechLanguageTag)
    {
        var supported = (supportedLanguageTags ?? [])
            .Where(tag => !string.IsNullOrWhiteSpace(tag))
            .Select(tag => tag.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (supported.Count == 0) return null;

        var russian = SelectPreferredRussianLanguageTag(supported);
        if (russian is not null) return russian;

        if (!string.IsNullOrWhiteSpace(systemSpeechLanguageTag))
        {
            var matched = supported.FirstOrDefault(tag =>
                string.Equals(tag, systemSpeechLanguageTag.Trim(), StringComparison.OrdinalIgnoreCase));
            if (matched is not null) return matched;
        }

        return supported[0];
    }

    // Выбирается только русский язык и конкретный ru-RU, если он поддержан.
    // Тихого перехода на английский или другой язык нет.
    public static string? SelectPreferredRussianLanguageTag(IEnumerable<string>? supportedLanguageTags)
    {
        var supported = (supportedLanguageTags ?? [])
            .Where(tag => !string.IsNullOrWhiteSpace(tag))
            .Select(tag => tag.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // An exact ru-RU wins regardless of its position, so ["ru-UA","ru-RU"] gives "ru-RU".
        // Otherwise the first "ru" or "ru-" tag is returned, or null if there is none.
        return supported.FirstOrDefault(tag => string.Equals(tag, "ru-RU",
                   StringComparison.OrdinalIgnoreCase))
               ?? supported.FirstOrDefault(IsRussianLanguage);
    }

    public static bool IsMissingSpeechComponent(Exception error)
    {
        // The loop walks the InnerException chain, so a matching error wrapped inside other
        // exceptions is still detected.
        for (Exception? current = error; current is not null; current = current.InnerException)
        {
            if (current is FileNotFoundException || current is DllNotFoundException)
            {
                return true;
            }

            if (current is COMException com)
            {
                // HResult is a signed int, so the unchecked cast to uint lets it be compared with
                // the hex constants without sign problems.
                var code = unchecked((uint)com.HResult);
                if (code == 0x80070002 || code == 0x80040154 || code == 0x80070490)
                {
                    return true;
                }
            }
        }
        return false;
    }

    private static bool IsRussianLanguage(string languageTag) =>
        string.Equals(languageTag, "ru", StringComparison.OrdinalIgnoreCase) ||
        languageTag.StartsWith("ru-", StringComparison.OrdinalIgnoreCase);

    public static string FriendlyRecognitionFailure(Exception error)
    {
        if (IsMissingSpeechComponent(error))
        {
            return SpeechComponentInstallationMessage;
        }

        // A null error skips the detection loop and falls through to the generic message instead
        // of throwing.
        var message = error?.Message;
        return string.IsNullOrWhiteSpace(message)
            ? "Голосовой ввод Windows недоступен. Проверьте микрофон и языковые компоненты."
            : $"Голосовой ввод Windows недоступен: {message}";
    }
}

internal sealed class VoiceRecognitionOutcome
{
    public string Transcript { get; init; } = "";
    public string ErrorMessage { get; init; } = "";
    public VoiceAssistantCommand? Command { get; init; }
    /// <summary>
    /// IsSuccess ignores Command, so an outcome can be successful while Command is null.
    /// </summary>
    public bool IsSuccess =>
        !string.IsNullOrWhiteSpace(Transcript) && string.IsNullOrWhiteSpace(ErrorMessage);

    /// <summary>
    /// Failure leaves Command null and turns null arguments into empty strings.
    /// </summary>
    public static VoiceRecognitionOutcome Failure(string transcript, string errorMessage) =>
        new()
        {
            Transcript = transcript ?? "",
            ErrorMessage = errorMessage ?? ""
        };
}
