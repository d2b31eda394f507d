/*
 * Turns failures during microphone recording into a MicrophoneCaptureException that carries a
 * MicrophoneCaptureErrorKind and a user-facing message. MicrophoneCaptureErrors.Classify maps an
 * HRESULT onto one of the four kinds. Friendly wraps any exception with the message for its kind
 * and keeps the original as the inner exception.
 */
namespace BraveRio.Desktop;

internal enum MicrophoneCaptureErrorKind { PermissionDenied, NoMicrophone, MicrophoneBusy, RecordingFailed }

internal sealed class MicrophoneCaptureException : InvalidOperationException
{
    public MicrophoneCaptureException(MicrophoneCaptureErrorKind kind, string message, Exception? innerException = null)
        : base(message, innerException)
        => Kind = kind;
    public MicrophoneCaptureErrorKind Kind { get; }
}

internal static class MicrophoneCaptureErrors
{
    /// <summary>
    /// Each constant is matched by exact value only; any code not listed here falls through to
    /// RecordingFailed.
    /// </summary>
    private const int AccessDenied = unchecked((int)0x80070005);
    private const int ElementNotFound = unchecked((int)0x80070490);
    private const int DeviceBusy = unchecked((int)0x800700AA);
    private const int BadDeviceUnit = unchecked((int)0x80070014);
    private const int AudioClientDeviceInvalidated = unchecked((int)0x88890004);
    private const int AudioClientDeviceInUse = unchecked((int)0x8889000A);
    private const int NoCaptureDevicesAvailable = unchecked((int)0xC00DABE0);
    private const int NoAudioRecordingDevice = unchecked((int)0xC00D3E9F);
    private const int AudioRecordingDeviceInUse = unchecked((int)0xC00D3EA0);
    private const int AudioRecordingDeviceInvalidated = unchecked((int)0xC00D3EA1);
    private const int HardwareTransformFailedToStart = unchecked((int)0xC00D3704);

    /// <summary>
    /// The checks run in order: an UnauthorizedAccessException or an access-denied code wins first,
    /// then missing or invalidated devices, then busy devices, and anything else, including zero,
    /// is RecordingFailed.
    /// </summary>
    public static MicrophoneCaptureErrorKind Classify(int hResult, bool isUnauthorizedAccess = false)
    {
        if (isUnauthorizedAccess || hResult == AccessDenied) return MicrophoneCaptureErrorKind.PermissionDenied;
        if (hResult is ElementNotFound or BadDeviceUnit or NoCaptureDevicesAvailable or NoAudioRecordingDevice
            or AudioClientDeviceInvalidated or AudioRecordingDeviceInvalidated)
            return MicrophoneCaptureErrorKind.NoMicrophone;
        // A hardware transform that fails to start is grouped with busy devices, not with missing
        // ones.
        if (hResult is DeviceBusy or AudioClientDeviceInUse or AudioRecordingDeviceInUse or HardwareTransformFailedToStart)
            return MicrophoneCaptureErrorKind.MicrophoneBusy;
        return MicrophoneCaptureErrorKind.RecordingFailed;
    }

    /// <summary>
    /// An exception that is already typed is returned unchanged. A null error gives HResult 0,
    /// which maps to RecordingFailed with the generic message and no inner exception.
    /// </summary>
    public static MicrophoneCaptureException Friendly(Exception? error)
    {
        if (error is MicrophoneCaptureException typed) return typed;
        MicrophoneCaptureErrorKind kind = Classify(error?.HResult ?? 0, error is UnauthorizedAccessException);
        string message = kind switch
        {
            MicrophoneCaptureErrorKind.PermissionDenied =>
                "Нет доступа к микрофону. Включите доступ для классических приложений: Параметры Windows → Конфиденциальность и безопасность → Микрофон.",
            MicrophoneCaptureErrorKind.NoMicrophone =>
                "Микрофон не найден или был отключён. Подключите микрофон и повторите.",
            MicrophoneCaptureErrorKind.MicrophoneBusy =>
                "Микрофон занят другой программой. Закройте её запись и повторите.",
            _ => "Не удалось записать голос. Проверьте микрофон и повторите."
        };
        return new MicrophoneCaptureException(kind, message, error);
    }
}
