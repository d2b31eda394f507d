/*
 * Turns recognized speech text into a typed command. TypedVoiceCommandInterpreter collapses
 * whitespace, matches the text against a fixed set of command prefixes, and treats whatever
 * follows as an address that must pass cleanup and length checks. On success it yields a
 * VoiceAssistantCommand holding the kind, the cleaned address and the raw input. On any failure it
 * returns false with a user-facing message and a null command.
 */
namespace BraveRio.Desktop;

internal enum VoiceCommandKind { FindComparablesByAddress }

internal interface IVoiceCommandInterpreter
{
    bool TryInterpret(string? text, out VoiceAssistantCommand? command, out string errorMessage);
}

// Команды задаёт только типизированный интерпретатор.
// Расшифровка речи получает не права выполнения, а сырой текст для разбора.
internal sealed class VoiceAssistantCommand
{
    public VoiceCommandKind Kind { get; init; }
    public string Address { get; init; } = "";
    public string OriginalText { get; init; } = "";
}

internal sealed class TypedVoiceCommandInterpreter : IVoiceCommandInterpreter
{
    /// <summary>
    /// The prefixes are tried in array order, and the first one that the normalized text starts
    /// with is used.
    /// </summary>
    private static readonly string[] FindComparablesPrefixes =
    [
        "найди аналоги по адресу",
        "найдите аналоги по адресу",
        "найти аналоги по адресу",
        "найди аналог по адресу",
        "найдите аналог по адресу"
    ];

    public bool TryInterpret(string? text, out VoiceAssistantCommand? command, out string errorMessage)
    {
        command = null;
        var normalized = Normalize(text);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            errorMessage = "Речь не распознана. Скажите: «Найди аналоги по адресу…».";
            return false;
        }

        // The comparison uses the current culture and ignores case, so capitalized recognizer
        // output still matches a lowercase prefix.
        var prefix = FindComparablesPrefixes.FirstOrDefault(value =>
            normalized.StartsWith(value, StringComparison.CurrentCultureIgnoreCase));
        if (prefix is null)
        {
            errorMessage = "Команда не поддерживается. Скажите: «Найди аналоги по адресу…».";
            return false;
        }

        // Everything after the matched prefix becomes the address, with leading separators
        // stripped; for example, ": Main St 7" becomes "Main St 7".
        var rawAddress = normalized[prefix.Length..]
            .Trim(' ', '.', ',', ':', ';', '-', '—');
        if (!TryValidateAddress(rawAddress, out var address, out errorMessage))
            return false;

        command = new VoiceAssistantCommand
        {
            Kind = VoiceCommandKind.FindComparablesByAddress,
            Address = address,
            OriginalText = text ?? ""
        };
        return true;
    }

    /// <summary>
    /// Control characters are removed before trimming. The result must then be 3 to 240 characters
    /// long; "ab\n c" becomes "ab c" and passes at length 4, while "7" fails.
    /// </summary>
    internal static bool TryValidateAddress(string? value, out string safeAddress, out string errorMessage)
    {
        safeAddress = new string((value ?? "")
            .Where(character => !char.IsControl(character))
            .ToArray())
            .Trim();

        if (safeAddress.Length < 3)
        {
            errorMessage = "После команды нужно назвать адрес.";
            return false;
        }

        if (safeAddress.Length > 240)
        {
            errorMessage = "Адрес слишком длинный. Назовите город, улицу и номер дома короче.";
            return false;
        }

        errorMessage = "";
        return true;
    }

    private static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        // Passing a null separator array splits on any whitespace, so runs of spaces, tabs or
        // newlines collapse to single spaces before prefix matching.
        var collapsed = string.Join(" ", value.Trim().Split((char[]?)null,
            StringSplitOptions.RemoveEmptyEntries));
        return collapsed.Trim(' ', '.', ',', ':', ';');
    }
}
