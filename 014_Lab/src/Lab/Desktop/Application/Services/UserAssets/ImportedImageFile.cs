using System.Buffers.Binary;

using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Services.UserAssets;

/// <summary>
/// Растр, сведённый к одному правилу: предел размера, список расширений и проверка структуры содержимого.
/// </summary>
public static class ImportedImageFile
{
    /// <summary>Потолок размера файла, байты. Одно число у открытия и у вставки.</summary>
    public const long MaxBytes = 16L << 20;

    /// <summary>Сигнатура <c>PNG</c>.</summary>
    private static ReadOnlySpan<byte> PngSignature => [137, 80, 78, 71, 13, 10, 26, 10];

    /// <summary>Маркер конца изображения <c>JPEG</c>.</summary>
    private static ReadOnlySpan<byte> EndOfImage => [0xff, 0xd9];

    /// <summary>Расширения, с которыми растр принимается, без учёта регистра.</summary>
    public static readonly IReadOnlySet<string> AcceptedExtensions =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".png", ".jpg", ".jpeg" };

    /// <summary>Принимается ли растр по расширению.</summary>
    public static bool Accepts(string? extension)
        => extension is not null && AcceptedExtensions.Contains(extension);

    /// <summary>
    /// Похоже ли переданное на растр <b>в одном из поддерживаемых видов</b>: <c>PNG</c> или <c>JPEG</c>.
    /// </summary>
    public static bool AcceptsContent(ReadOnlySpan<byte> content)
        => IsPng(content) || IsJpeg(content);

    /// <summary>Текст отказа для неподдерживаемого расширения.</summary>
    public static string Refusal(string? extension, IStringLocalizer text)
        => text["Assets_ImageTypeRefusal", extension ?? string.Empty];

    /// <summary>
    /// Текст отказа для слишком большого файла.
    /// </summary>
    /// <returns>Готовый текст; вызывающий отвечает им своим видом отказа.</returns>
    public static string SizeRefusal(long maxBytes, IStringLocalizer text)
        => text["Assets_ImageTooLarge", maxBytes / (1L << 20)];

    /// <summary>
    /// Имя, под которым содержимое встаёт в черновик: непрозрачное и с расширением из списка.
    /// </summary>
    /// <exception cref="ArgumentException">Расширение не из списка; отказ и его текст — дело вызывающего.</exception>
    public static string StagedName(string receivedName, IStringLocalizer text)
    {
        // GetExtension returns the extension with its leading dot, matching the entries in
        // AcceptedExtensions. A name without an extension yields an empty string and is refused.
        var extension = Path.GetExtension(receivedName);

        if (!Accepts(extension))
        {
            throw new ArgumentException(Refusal(extension, text));
        }

        // A fresh GUID makes the name opaque and unique, so the received name never reaches the
        // draft. The extension is lowercased so ".PNG" and ".png" are stored the same way.
        return $"{Guid.NewGuid():N}{extension.ToLowerInvariant()}";
    }

    /// <summary>
    /// Имя образа, прочитанное из имени файла: расширение и пробелы по краям снимаются. <c>null</c>, когда в
    /// имени не осталось ничего.
    /// </summary>
    public static string? SuggestedName(string receivedName)
    {
        // A name that is only an extension, such as ".png", or only spaces, leaves an empty stem
        // and gives null.
        var stem = Path.GetFileNameWithoutExtension(receivedName)?.Trim();

        return stem is { Length: > 0 } ? stem : null;
    }

    /// <summary>
    /// Проверяет цепочку фрагментов <c>PNG</c>: первым идёт <c>IHDR</c> с ненулевыми шириной и высотой,
    /// ни один фрагмент не выходит за край файла, и цепочка доходит до <c>IEND</c>.
    /// </summary>
    private static bool IsPng(ReadOnlySpan<byte> content)
    {
        if (!content.StartsWith(PngSignature))
        {
            return false;
        }

        var offset = PngSignature.Length;
        var first = true;

        // Each chunk needs at least 8 bytes of length and type before its data. Fewer trailing
        // bytes end the loop without reaching IEND, which counts as a failure.
        while (offset + 8 <= content.Length)
        {
            var size = BinaryPrimitives.ReadUInt32BigEndian(content[offset..]);

            // Lengths above int.MaxValue are refused, so the int cast of next below cannot
            // overflow.
            if (size > int.MaxValue)
            {
                return false;
            }

            var type = content.Slice(offset + 4, 4);
            // The 12 covers length, type and CRC. The long arithmetic keeps offset plus a large
            // size from wrapping. For example, offset 8 plus size 13 gives next 33.
            var next = offset + 12L + size;

            if (next > content.Length)
            {
                return false;
            }

            if (first)
            {
                // IHDR data is exactly 13 bytes, and width and height are its first two big-endian
                // 32-bit values at offset+8 and offset+12.
                if (!type.SequenceEqual("IHDR"u8)
                    || size != 13
                    || BinaryPrimitives.ReadUInt32BigEndian(content[(offset + 8)..]) == 0
                    || BinaryPrimitives.ReadUInt32BigEndian(content[(offset + 12)..]) == 0)
                {
                    return false;
                }

                first = false;
            }

            if (type.SequenceEqual("IEND"u8))
            {
                return true;
            }

            offset = (int)next;
        }

        return false;
    }

    /// <summary>
    /// Проверяет сегменты <c>JPEG</c> до начала скана: длины сегментов не выходят за край файла, заголовок
    /// кадра объявлен с ненулевыми высотой и шириной, а после скана есть маркер конца изображения.
    /// </summary>
    private static bool IsJpeg(ReadOnlySpan<byte> content)
    {
        if (content.Length < 4 || content[0] != 0xff || content[1] != StartOfImageMarker)
        {
            return false;
        }

        var offset = 2;
        var imageData = false;

        while (true)
        {
            // Every segment must begin with 0xff. Running out of bytes before a marker means the
            // file is truncated.
            if (offset + 1 >= content.Length || content[offset] != 0xff)
            {
                return false;
            }

            // Заполняющие байты 0xff перед маркером пропускаются.
            var marker = offset + 1;

            while (marker < content.Length && content[marker] == 0xff)
            {
                marker++;
            }

            if (marker >= content.Length)
            {
                return false;
            }

            var type = content[marker];

            offset = marker + 1;

            // Маркеры без сегмента: TEM и RST0–RST7.
            if (type == 0x01 || (type >= 0xd0 && type <= 0xd7))
            {
                continue;
            }

            // EOI before any scan means there is no image data.
            if (type == 0xd9)
            {
                return false;
            }

            if (type == 0xda)
            {
                // Скан: кадр должен быть уже объявлен, а после скана должен найтись конец изображения.
                return imageData && content[offset..].IndexOf(EndOfImage) >= 0;
            }

            // Two bytes are needed to read the segment length.
            if (offset + 1 >= content.Length)
            {
                return false;
            }

            var length = BinaryPrimitives.ReadUInt16BigEndian(content[offset..]);

            // The length includes its own two bytes, so anything below 2 is malformed.
            if (length < 2)
            {
                return false;
            }

            // SOF0–SOF15, кроме DHT (0xc4), JPG (0xc8) и DAC (0xcc).
            if (type >= 0xc0 && type <= 0xcf && type != 0xc4 && type != 0xc8 && type != 0xcc)
            {
                // The SOF layout is length (2 bytes), precision (1), height (2), width (2). Height
                // is read at offset+3 and width at offset+5, and both must be non-zero.
                if (offset + 6 >= content.Length
                    || BinaryPrimitives.ReadUInt16BigEndian(content[(offset + 3)..]) == 0
                    || BinaryPrimitives.ReadUInt16BigEndian(content[(offset + 5)..]) == 0)
                {
                    return false;
                }

                imageData = true;
            }

            // The length counts from the length field itself, so adding it lands on the next
            // marker.
            offset += length;

            if (offset >= content.Length)
            {
                return false;
            }
        }
    }

    /// <summary>Маркер начала <c>JPEG</c>.</summary>
    private const byte StartOfImageMarker = 0xd8;
}
