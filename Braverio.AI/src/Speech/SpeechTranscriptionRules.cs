/*
 * Checks uploaded WAV voice recordings, converts them to 16 kHz mono 16-bit little-endian PCM
 * within the SpeechKit limits, and normalizes transcription text from two JSON response shapes.
 * TryValidateWave first checks that the audio is not empty, its size, its content type and its
 * extension. It then walks the RIFF chunks with TryReadPcmWaveMetadata and enforces a duration
 * between 0.1 and 60 seconds. TryConvertToSpeechKitLinearPcm16 does not call TryValidateWave. It
 * parses the bytes again through TryReadWaveFormat, which also keeps the data chunk offset, then
 * mixes each frame down to mono and interpolates it to 16 kHz. Both response parsers share
 * CleanText and the same length cap.
 */
using System.Buffers.Binary;

namespace Braverio.AI.Speech;

public static class SpeechTranscriptionRules
{
    // Лимиты защищают сервер от чрезмерной памяти и расхода облачной квоты.
    public const int MaximumFileBytes = 8 * 1024 * 1024;
    /// <summary>
    /// The file limit plus 64 KiB of headroom, so 8388608 + 65536 = 8454144 bytes.
    /// </summary>
    public const int MaximumMultipartBodyBytes = MaximumFileBytes + 64 * 1024;
    public const int MaximumDurationSeconds = 60;
    public const int MaximumTranscriptionCharacters = 8_000;

    // Формат и лимиты синхронного REST-ввода Yandex SpeechKit v1.
    public const int SpeechKitMaximumPcmBytes = 1024 * 1024;
    /// <summary>
    /// At 16 kHz with 2 bytes per frame, 30 seconds is 960000 bytes. The duration check therefore
    /// rejects long audio before the 1048576-byte PCM limit can be reached.
    /// </summary>
    public const int SpeechKitMaximumDurationSeconds = 30;

    /// <summary>
    /// Compared case-insensitively, so "Audio/WAV" matches.
    /// </summary>
    private static readonly HashSet<string> AllowedContentTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "audio/wav",
        "audio/wave",
        "audio/x-wav"
    };

    /// <summary>
    /// For 16 kHz mono 16-bit audio (byte rate 32000), this means at least 3200 bytes of sample
    /// data.
    /// </summary>
    private const double MinimumDurationSeconds = 0.1;

    /// <summary>
    /// Runs the checks from cheapest to most expensive: length, then the content type and file
    /// extension, then a full RIFF parse, then the duration window. On success metadata is set and
    /// errorMessage is empty. On failure metadata stays null and errorMessage holds user-facing
    /// text.
    /// </summary>
    public static bool TryValidateWave(
        ReadOnlySpan<byte> audio,
        string? fileName,
        string? contentType,
        out WaveAudioMetadata? metadata,
        out string errorMessage)
    {
        metadata = null;
        if (audio.Length == 0)
        {
            errorMessage = "Запись пуста. Запишите голосовую команду ещё раз.";
            return false;
        }

        if (audio.Length > MaximumFileBytes)
        {
            // Integer division gives 8 for the current limit.
            errorMessage = $"Запись слишком большая. Допустимо не более {MaximumFileBytes / 1024 / 1024} МБ.";
            return false;
        }

        // Keeps only the media type before any parameters, so "audio/wav; codecs=1" becomes
        // "audio/wav". A null content type becomes "" and fails the set lookup.
        var normalizedContentType = (contentType ?? "").Split(';', 2)[0].Trim();
        // Both conditions must hold: an allowed content type and a ".wav" extension in any letter
        // case. A matching content type with a missing file name is still rejected.
        if (!AllowedContentTypes.Contains(normalizedContentType) ||
            !string.Equals(Path.GetExtension(fileName ?? ""), ".wav", StringComparison.OrdinalIgnoreCase))
        {
            errorMessage = "Поддерживается только аудиофайл WAV.";
            return false;
        }

        // The null check also satisfies nullable flow analysis, because the out parameter is
        // declared nullable.
        if (!TryReadPcmWaveMetadata(audio, out var parsedMetadata) || parsedMetadata is null)
        {
            errorMessage = "Файл WAV повреждён или имеет неподдерживаемый формат.";
            return false;
        }

        if (parsedMetadata.Duration.TotalSeconds < MinimumDurationSeconds)
        {
            errorMessage = "Запись слишком короткая. Произнесите команду и повторите отправку.";
            return false;
        }

        if (parsedMetadata.Duration.TotalSeconds > MaximumDurationSeconds)
        {
            errorMessage = $"Запись должна быть не длиннее {MaximumDurationSeconds} секунд.";
            return false;
        }

        metadata = parsedMetadata;
        errorMessage = "";
        return true;
    }

    /// <summary>
    /// Expects a JSON object whose "text" property is a string. Any other shape, or text that is
    /// empty after cleaning, returns false with a null transcription.
    /// </summary>
    public static bool TryParseOpenAiResponse(
        System.Text.Json.JsonElement root,
        out ParsedSpeechTranscription? transcription)
    {
        transcription = null;
        if (root.ValueKind != System.Text.Json.JsonValueKind.Object ||
            !root.TryGetProperty("text", out var text) ||
            text.ValueKind != System.Text.Json.JsonValueKind.String)
        {
            return false;
        }

        var normalizedText = CleanText(text.GetString());
        if (normalizedText.Length == 0)
        {
            return false;
        }

        // Cuts to 7999 characters, trims trailing whitespace and appends a single ellipsis
        // character, so the result never exceeds 8000 characters.
        if (normalizedText.Length > MaximumTranscriptionCharacters)
        {
            normalizedText = normalizedText[..(MaximumTranscriptionCharacters - 1)].TrimEnd() + "…";
        }

        transcription = new ParsedSpeechTranscription(normalizedText);
        return true;
    }

    /// <summary>
    /// Same flow as TryParseOpenAiResponse, except that the recognized text is read from the
    /// "result" property.
    /// </summary>
    public static bool TryParseYandexResponse(
        System.Text.Json.JsonElement root,
        out ParsedSpeechTranscription? transcription)
    {
        transcription = null;
        if (root.ValueKind != System.Text.Json.JsonValueKind.Object ||
            !root.TryGetProperty("result", out var text) ||
            text.ValueKind != System.Text.Json.JsonValueKind.String)
        {
            return false;
        }

        var normalizedText = CleanText(text.GetString());
        if (normalizedText.Length == 0)
        {
            return false;
        }

        if (normalizedText.Length > MaximumTranscriptionCharacters)
        {
            normalizedText = normalizedText[..(MaximumTranscriptionCharacters - 1)].TrimEnd() + "…";
        }

        transcription = new ParsedSpeechTranscription(normalizedText);
        return true;
    }

    /// <summary>
    /// Performs its own full WAV parse, so unvalidated bytes are still bounds-checked. The stricter
    /// 30-second limit is applied before any allocation.
    /// </summary>
    public static bool TryConvertToSpeechKitLinearPcm16(
        ReadOnlySpan<byte> wave,
        out LinearPcm16Audio? payload,
        out string errorMessage)
    {
        payload = null;
        if (!TryReadWaveFormat(wave, out var format, out errorMessage))
        {
            return false;
        }

        if (format.Duration.TotalSeconds > SpeechKitMaximumDurationSeconds)
        {
            errorMessage = $"Запись должна быть не длиннее {SpeechKitMaximumDurationSeconds} секунд.";
            return false;
        }

        // Always at least 1 here, because the parser rejects an empty data chunk and requires the
        // data length to be a multiple of BlockAlign. For example, 176400 bytes of 44.1 kHz stereo
        // 16-bit audio gives 176400 / 4 = 44100 frames.
        var sourceFrames = format.DataLength / format.BlockAlign;
        long targetFramesLong;
        try
        {
            // Scales the frame count to 16 kHz, rounding halves away from zero. 44100 frames at
            // 44100 Hz give 16000. A single frame at 44100 Hz gives 0.36, which rounds to 0 and is
            // rejected as empty below.
            targetFramesLong = checked((int)Math.Round(
                sourceFrames * 16_000d / format.SampleRate,
                MidpointRounding.AwayFromZero));
        }
        catch (OverflowException)
        {
            errorMessage = "Запись слишком большая для распознавания.";
            return false;
        }

        if (targetFramesLong <= 0)
        {
            errorMessage = "Запись пуста. Запишите голосовую команду ещё раз.";
            return false;
        }

        int targetFrames;
        int targetByteCount;
        try
        {
            targetFrames = checked((int)targetFramesLong);
            targetByteCount = checked(targetFrames * 2);
        }
        catch (OverflowException)
        {
            errorMessage = "Запись слишком большая для распознавания.";
            return false;
        }

        // Each output frame takes 2 bytes, so 16000 frames need 32000 bytes.
        if (targetByteCount > SpeechKitMaximumPcmBytes)
        {
            errorMessage = "Запись превышает лимит SpeechKit 1 МБ.";
            return false;
        }

        var target = new byte[targetByteCount];
        try
        {
            for (var targetFrame = 0; targetFrame < targetFrames; targetFrame++)
            {
                // Maps the output frame back to a fractional source frame. At 44100 Hz, target
                // frame 1 lands at 2.75625, so frames 2 and 3 are blended with fraction 0.75625.
                // At 48000 Hz the fraction is always 0.
                var sourcePosition = targetFrame * (double)format.SampleRate / 16_000d;
                // Clamping both neighbours to the last source frame keeps the tail inside the data
                // chunk when rounding produced a position at or past the end.
                var firstSourceFrame = Math.Min((int)sourcePosition, sourceFrames - 1);
                var secondSourceFrame = Math.Min(firstSourceFrame + 1, sourceFrames - 1);
                var fraction = sourcePosition - firstSourceFrame;
                var first = ReadMonoSample(wave, format, firstSourceFrame);
                var second = ReadMonoSample(wave, format, secondSourceFrame);
                var interpolated = first + (second - first) * fraction;
                // IEEE float input can carry NaN or infinity. These are turned into silence, not
                // allowed to poison the cast.
                if (!double.IsFinite(interpolated))
                {
                    interpolated = 0;
                }

                interpolated = Math.Clamp(interpolated, -1, 1);
                // -1 maps straight to -32768. Other values scale by 32767 with halves rounded away
                // from zero, so 0.5 becomes 16383.5 and then 16384, and 1 becomes 32767.
                var pcmSample = interpolated <= -1
                    ? short.MinValue
                    : (int)Math.Round(interpolated * short.MaxValue, MidpointRounding.AwayFromZero);
                BinaryPrimitives.WriteInt16LittleEndian(
                    target.AsSpan(targetFrame * 2, 2),
                    checked((short)Math.Clamp(pcmSample, short.MinValue, short.MaxValue)));
            }

            payload = new LinearPcm16Audio(
                target,
                target.Length,
                16_000,
                TimeSpan.FromSeconds(targetFrames / 16_000d));
            errorMessage = "";
            return true;
        }
        catch (Exception ex) when (ex is ArgumentOutOfRangeException or OverflowException)
        {
            Array.Clear(target, 0, target.Length);
            errorMessage = "Файл WAV повреждён или имеет неподдерживаемый формат.";
            return false;
        }
    }

    /// <summary>
    /// Keeps the data chunk offset and length so that samples can be read in place without copying.
    /// </summary>
    private readonly record struct ParsedWaveFormat(
        ushort FormatTag,
        int Channels,
        int SampleRate,
        int BitsPerSample,
        int BlockAlign,
        int DataOffset,
        int DataLength,
        TimeSpan Duration);

    private static bool TryReadWaveFormat(
        ReadOnlySpan<byte> wave,
        out ParsedWaveFormat format,
        out string errorMessage)
    {
        format = default;
        // 44 bytes is the smallest file that can hold the 12-byte RIFF header, a 16-byte fmt chunk
        // with its 8-byte header, and the data chunk header.
        if (wave.Length < 44 || !HasAsciiId(wave, 0, "RIFF") || !HasAsciiId(wave, 8, "WAVE"))
        {
            errorMessage = "Файл WAV повреждён.";
            return false;
        }

        // The size field counts the bytes after its own 8-byte header. It must match the buffer
        // exactly, so a 44-byte file must declare 36. Because of this, every later bound checked
        // against declaredRiffEnd is also a bound on the span.
        var declaredRiffEnd = (long)BinaryPrimitives.ReadUInt32LittleEndian(wave.Slice(4, 4)) + 8;
        if (declaredRiffEnd != wave.Length)
        {
            errorMessage = "Файл WAV имеет неверную длину.";
            return false;
        }

        var hasFormat = false;
        var hasData = false;
        ushort formatCode = 0;
        ushort channels = 0;
        uint sampleRate = 0;
        uint byteRate = 0;
        ushort blockAlign = 0;
        ushort bits = 0;
        var dataOffset = 0;
        var dataLength = 0;
        // RIFF описывает чанки последовательно: порядок может быть произвольным, а каждый чанк выровнен до 2 байт.
        var cursor = 12L;
        // The loop runs while a full 8-byte chunk header still fits. Unknown chunks are skipped.
        // Using long arithmetic stops a large uint size from wrapping.
        while (cursor + 8 <= declaredRiffEnd)
        {
            var id = checked((int)cursor);
            var size = BinaryPrimitives.ReadUInt32LittleEndian(wave.Slice(id + 4, 4));
            var contentOffset = cursor + 8;
            var contentEnd = contentOffset + size;
            if (contentEnd > declaredRiffEnd)
            {
                errorMessage = "Файл WAV повреждён.";
                return false;
            }

            if (HasAsciiId(wave, id, "fmt "))
            {
                // Rejects a second fmt chunk and any chunk too short for the fixed 16-byte fields
                // read below.
                if (hasFormat || size < 16)
                {
                    errorMessage = "Файл WAV содержит неверный блок формата.";
                    return false;
                }

                var formatOffset = checked((int)contentOffset);
                formatCode = BinaryPrimitives.ReadUInt16LittleEndian(wave.Slice(formatOffset, 2));
                channels = BinaryPrimitives.ReadUInt16LittleEndian(wave.Slice(formatOffset + 2, 2));
                sampleRate = BinaryPrimitives.ReadUInt32LittleEndian(wave.Slice(formatOffset + 4, 4));
                byteRate = BinaryPrimitives.ReadUInt32LittleEndian(wave.Slice(formatOffset + 8, 4));
                blockAlign = BinaryPrimitives.ReadUInt16LittleEndian(wave.Slice(formatOffset + 12, 2));
                bits = BinaryPrimitives.ReadUInt16LittleEndian(wave.Slice(formatOffset + 14, 2));

                // The 40-byte minimum guarantees that the 16-byte sub-format at content offset 24
                // is inside the chunk. A 0xFFFE tag with a shorter chunk keeps that tag and fails
                // the later check that requires format code 1 or 3.
                if (formatCode == 0xFFFE && size >= 40)
                {
                    // Расширенный WAV поддерживается тогда, когда SubFormat является PCM или IEEE float.
                    var subFormat = wave.Slice(formatOffset + 24, 16);
                    ReadOnlySpan<byte> mediaSubType = [
                        0x00, 0x00, 0x10, 0x00, 0x80, 0x00, 0x00, 0xAA, 0x00, 0x38, 0x9B, 0x71
                    ];
                    // The first four bytes give the actual format code, and the remaining twelve
                    // must equal mediaSubType. An accepted code replaces the tag, so sample
                    // reading treats the data as plain format 1 or 3.
                    var extensibleFormat = BinaryPrimitives.ReadUInt32LittleEndian(subFormat[..4]);
                    if ((extensibleFormat != 1 && extensibleFormat != 3) ||
                        !subFormat[4..].SequenceEqual(mediaSubType))
                    {
                        errorMessage = "Файл WAV имеет неподдерживаемый формат звука.";
                        return false;
                    }

                    formatCode = checked((ushort)extensibleFormat);
                }

                hasFormat = true;
            }
            else if (HasAsciiId(wave, id, "data"))
            {
                // Sizes above int.MaxValue are rejected so that the checked casts below cannot
                // throw.
                if (hasData || size == 0 || size > int.MaxValue)
                {
                    errorMessage = "Файл WAV содержит неверный аудиоблок.";
                    return false;
                }

                dataOffset = checked((int)contentOffset);
                dataLength = checked((int)size);
                hasData = true;
            }

            // An odd-sized chunk is followed by one pad byte, so a 3-byte chunk moves the cursor 3
            // + 1 bytes past its content.
            cursor = contentEnd + (size & 1);
            if (cursor > declaredRiffEnd)
            {
                errorMessage = "Файл WAV повреждён.";
                return false;
            }
        }

        // Rounds bits up to whole bytes: 24 bits gives 3 bytes and 16 gives 2.
        var sampleWidth = (bits + 7) / 8;
        var supported = formatCode == 3
            ? bits is 32 or 64
            : bits is 8 or 16 or 24 or 32;
        var expectedBlockAlign = (long)channels * sampleWidth;
        var expectedByteRate = sampleRate * expectedBlockAlign;
        // The cursor must land exactly on the declared end, so leftover bytes shorter than a
        // header are rejected. BlockAlign and the byte rate must agree with the channel count,
        // sample width and sample rate. For 16 kHz mono 16-bit audio, that means BlockAlign 2 and
        // byte rate 32000.
        if (cursor != declaredRiffEnd || !hasFormat || !hasData ||
            formatCode is not (1 or 3) ||
            channels is < 1 or > 2 ||
            sampleRate is < 8_000 or > 96_000 ||
            !supported ||
            blockAlign != expectedBlockAlign ||
            byteRate != expectedByteRate ||
            dataLength % blockAlign != 0)
        {
            errorMessage = "Файл WAV повреждён или имеет неподдерживаемый формат звука.";
            return false;
        }

        format = new ParsedWaveFormat(
            formatCode,
            channels,
            checked((int)sampleRate),
            bits,
            blockAlign,
            dataOffset,
            dataLength,
            TimeSpan.FromSeconds(dataLength / (double)byteRate));
        errorMessage = "";
        return true;
    }

    /// <summary>
    /// Mixes a frame down to mono by averaging its channels, so stereo samples of 0.5 and -0.5 give
    /// 0. The result is roughly in [-1, 1), and float sources can go outside that range.
    /// </summary>
    private static double ReadMonoSample(
        ReadOnlySpan<byte> wave,
        ParsedWaveFormat format,
        int frame)
    {
        var sampleWidth = (format.BitsPerSample + 7) / 8;
        var frameOffset = checked(format.DataOffset + frame * format.BlockAlign);
        var sum = 0d;
        for (var channel = 0; channel < format.Channels; channel++)
        {
            var sampleOffset = checked(frameOffset + channel * sampleWidth);
            var sample = wave.Slice(sampleOffset, sampleWidth);
            sum += format.FormatTag == 3
                ? ReadFloatSample(sample, format.BitsPerSample)
                : ReadIntegerSample(sample, format.BitsPerSample);
        }

        return sum / format.Channels;
    }

    /// <summary>
    /// 8-bit WAV samples are unsigned around 128, so 0 maps to -1 and 255 maps to about 0.992.
    /// Wider samples are signed and are divided by 2 raised to (bits - 1).
    /// </summary>
    private static double ReadIntegerSample(ReadOnlySpan<byte> sample, int bitsPerSample) =>
        bitsPerSample switch
        {
            8 => (sample[0] - 128) / 128d,
            16 => BinaryPrimitives.ReadInt16LittleEndian(sample) / 32_768d,
            24 => ReadInt24LittleEndian(sample) / 8_388_608d,
            32 => BinaryPrimitives.ReadInt32LittleEndian(sample) / 2_147_483_648d,
            _ => 0
        };

    private static double ReadFloatSample(ReadOnlySpan<byte> sample, int bitsPerSample) =>
        bitsPerSample switch
        {
            32 => BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32LittleEndian(sample)),
            64 => BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(sample)),
            _ => 0
        };

    private static int ReadInt24LittleEndian(ReadOnlySpan<byte> sample)
    {
        var value = sample[0] | (sample[1] << 8) | (sample[2] << 16);
        // Sign-extends from bit 23, so the bytes FF FF FF become -1, not 16777215.
        return (value & 0x800000) == 0 ? value : value | unchecked((int)0xFF000000);
    }

    /// <summary>
    /// Uses the same chunk walk as TryReadWaveFormat, but checks the fmt fields as soon as the fmt
    /// chunk is read. It returns only the duration, sample rate, channel count and bit depth, with
    /// no error text.
    /// </summary>
    private static bool TryReadPcmWaveMetadata(ReadOnlySpan<byte> wave, out WaveAudioMetadata? metadata)
    {
        metadata = null;
        if (wave.Length < 44 || !HasAsciiId(wave, 0, "RIFF") || !HasAsciiId(wave, 8, "WAVE"))
        {
            return false;
        }

        // RIFF размер считает содержимое после первых 8 байт. Нормализуем его, чтобы
        // дальнейшие проверки оставались в одной системе координат.
        var riffSize = (long)BinaryPrimitives.ReadUInt32LittleEndian(wave.Slice(4, 4));
        var declaredRiffEnd = riffSize + 8;
        if (declaredRiffEnd != wave.Length)
        {
            return false;
        }

        var hasFormat = false;
        var hasData = false;
        ushort audioFormat = 0;
        ushort channels = 0;
        uint sampleRate = 0;
        uint byteRate = 0;
        ushort blockAlign = 0;
        ushort bits = 0;
        uint dataSize = 0;

        var cursor = 12L;
        while (cursor + 8 <= declaredRiffEnd)
        {
            var chunkOffset = checked((int)cursor);
            var chunkSize = BinaryPrimitives.ReadUInt32LittleEndian(wave.Slice(chunkOffset + 4, 4));
            var contentOffset = cursor + 8;
            var contentEnd = contentOffset + chunkSize;
            if (contentEnd > declaredRiffEnd)
            {
                return false;
            }

            if (HasAsciiId(wave, chunkOffset, "fmt "))
            {
                if (hasFormat || chunkSize < 16)
                {
                    return false;
                }

                var formatOffset = checked((int)contentOffset);
                audioFormat = BinaryPrimitives.ReadUInt16LittleEndian(wave.Slice(formatOffset, 2));
                channels = BinaryPrimitives.ReadUInt16LittleEndian(wave.Slice(formatOffset + 2, 2));
                sampleRate = BinaryPrimitives.ReadUInt32LittleEndian(wave.Slice(formatOffset + 4, 4));
                byteRate = BinaryPrimitives.ReadUInt32LittleEndian(wave.Slice(formatOffset + 8, 4));
                blockAlign = BinaryPrimitives.ReadUInt16LittleEndian(wave.Slice(formatOffset + 12, 2));
                bits = BinaryPrimitives.ReadUInt16LittleEndian(wave.Slice(formatOffset + 14, 2));
                if (!IsSupportedPcmFormat(wave, formatOffset, chunkSize, audioFormat) ||
                    channels is < 1 or > 2 ||
                    sampleRate is < 8_000 or > 96_000 ||
                    !IsSupportedBitDepth(audioFormat, bits))
                {
                    return false;
                }

                var sampleWidth = (bits + 7L) / 8;
                var expectedBlockAlign = channels * sampleWidth;
                var expectedByteRate = sampleRate * expectedBlockAlign;
                if (blockAlign != expectedBlockAlign || byteRate != expectedByteRate)
                {
                    return false;
                }

                hasFormat = true;
            }
            else if (HasAsciiId(wave, chunkOffset, "data"))
            {
                if (hasData || chunkSize == 0)
                {
                    return false;
                }

                dataSize = chunkSize;
                hasData = true;
            }

            // WAVE pad-байт входит в размер RIFF, но не является частью PCM-данных.
            cursor = contentEnd + (chunkSize & 1);
            if (cursor > declaredRiffEnd)
            {
                return false;
            }
        }

        // A missing fmt or data chunk, or a zero BlockAlign or byte rate, fails here, before the
        // modulo and the division below.
        if (cursor != declaredRiffEnd || !hasFormat || !hasData || byteRate == 0 || blockAlign == 0)
        {
            return false;
        }

        if (dataSize % blockAlign != 0)
        {
            return false;
        }

        metadata = new WaveAudioMetadata(
            TimeSpan.FromSeconds(dataSize / (double)byteRate),
            checked((int)sampleRate),
            channels,
            bits);
        return true;
    }

    // Обычный Windows PCM использует формат 1. Формат 65534 считается WAVE_FORMAT_EXTENSIBLE:
    // поддержка разрешена только для стандартного GUID, который объявляет PCM или IEEE float.
    private static bool IsSupportedPcmFormat(ReadOnlySpan<byte> wave, int formatOffset, uint chunkSize, ushort formatTag)
    {
        // Plain PCM (1) and IEEE float (3) are accepted without checking the chunk length beyond
        // the 16 bytes already required.
        if (formatTag is 1 or 3)
        {
            return true;
        }

        if (formatTag != 0xFFFE || chunkSize < 40)
        {
            return false;
        }

        var subFormat = wave.Slice(formatOffset + 24, 16);
        ReadOnlySpan<byte> mediaSubType = [
            0x00, 0x00, 0x10, 0x00, 0x80, 0x00, 0x00, 0xAA, 0x00, 0x38, 0x9B, 0x71
        ];
        var extensibleFormat = BinaryPrimitives.ReadUInt32LittleEndian(subFormat[..4]);
        return extensibleFormat is 1 or 3 && subFormat[4..].SequenceEqual(mediaSubType);
    }

    /// <summary>
    /// Float data must be 32-bit or 64-bit. Any other tag that reaches this check is treated as
    /// integer data at 8, 16, 24 or 32 bits.
    /// </summary>
    private static bool IsSupportedBitDepth(ushort formatTag, ushort bitsPerSample) =>
        formatTag == 3
            ? bitsPerSample is 32 or 64
            : bitsPerSample is 8 or 16 or 24 or 32;

    /// <summary>
    /// Compares raw bytes with the low byte of each character. An out-of-range offset or length
    /// returns false and does not throw.
    /// </summary>
    private static bool HasAsciiId(ReadOnlySpan<byte> value, int offset, string expected)
    {
        if (offset < 0 || offset + expected.Length > value.Length)
        {
            return false;
        }

        for (var index = 0; index < expected.Length; index++)
        {
            if (value[offset + index] != (byte)expected[index])
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Keeps newlines, carriage returns and tabs, and drops every other control character before
    /// trimming. Null or whitespace-only input returns "", which the parsers treat as failure.
    /// </summary>
    private static string CleanText(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "";
        }

        var cleaned = new System.Text.StringBuilder(value.Length);
        foreach (var ch in value)
        {
            if (!char.IsControl(ch) || ch is '\n' or '\r' or '\t')
            {
                cleaned.Append(ch);
            }
        }

        return cleaned.ToString().Trim();
    }
}
