namespace WelveLia.Export.TipTapToDocx;

/// <summary>
/// Результат рендера карты процесса в PNG.
///
/// Намеренно НЕ вид <c>byte[]?</c>: <c>null</c> был бы неоднозначен — одновременно означал
/// «нечего рисовать» и «рендер не удался». Поэтому это дискриминированный результат:
/// изображение или причина пропуска.
/// </summary>
public sealed partial record MapImageResult
{
    /// <summary>Рендер получился — байты PNG, рассчитанного под <see cref="Dpi"/>.</summary>
    public static MapImageResult Image(byte[] bytes, int dpi = MapImageResult.DefaultDpi)
        => new(bytes, dpi, failure: null, cause: null);

    /// <summary>Рендер не получился — <paramref name="reason"/> сообщает вызывающему причину сбоя.</summary>
    public static MapImageResult Failed(MapImageFailureReason reason, Exception? cause = null)
        => new(bytes: null, dpi: MapImageResult.DefaultDpi, failure: reason, cause: cause);

    /// <summary>Карта есть, но рендерить в ней нечего.</summary>
    public static MapImageResult Empty { get; } = new(bytes: null, dpi: MapImageResult.DefaultDpi, failure: null, cause: null);

    /// <summary>
    /// Private, so only Image, Failed and Empty create instances. Failed and Empty never carry
    /// bytes and report DefaultDpi.
    /// </summary>
    private MapImageResult(byte[]? bytes, int dpi, MapImageFailureReason? failure, Exception? cause)
    {
        Bytes = bytes;
        Dpi = dpi;
        Failure = failure;
        Cause = cause;
    }

    public byte[]? Bytes { get; }

    /// <summary>DPI, под который рассчитан размер холста рендера.</summary>
    public int Dpi { get; }

    /// <summary>
    /// Null both for a rendered image and for Empty; tell those apart with HasImage.
    /// </summary>
    public MapImageFailureReason? Failure { get; }

    /// <summary>Исходное исключение для журнала.</summary>
    public Exception? Cause { get; }

    /// <summary>
    /// Requires at least one byte, so Image built from an empty array reports no image even though
    /// Failure is null, which makes it look like Empty.
    /// </summary>
    public bool HasImage => Bytes is { Length: > 0 };

    public const int DefaultDpi = 300;
}

/// <summary>
/// Исключение рендера карты процесса с указанием причины сбоя.
/// </summary>
public sealed class MapImageRenderException : Exception
{
    /// <summary>Причина сбоя рендера.</summary>
    public MapImageFailureReason Reason { get; }

    public MapImageRenderException(MapImageFailureReason reason, string message, Exception? innerException = null)
        : base(message, innerException) => Reason = reason;
}
