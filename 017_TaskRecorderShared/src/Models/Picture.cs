using System.Buffers;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.Serialization;
using System.Runtime.Versioning;
using Point = System.Drawing.Point;

namespace TaskRecorder.Shared.Models;

/// <summary>
/// Holds either a Bitmap or raw encoded bytes. DataContract serialization writes only the non-null
/// field, and OnDeserialized rejects data that carries neither.
/// </summary>
[DataContract]
public sealed class Picture : IPicture, IDisposable
{
    #region Поля и свойства

    /// <summary>
    /// Объект <see cref="Bitmap"/>, загруженный с помощью <see cref="Picture(Bitmap)"/>.
    /// </summary>
    [DataMember(Name = "_bitmap", IsRequired = false, EmitDefaultValue = false)]
    private Bitmap? _bitmap;

    /// <summary>
    /// Флаг, указывающий на то, что этот объект был удалён.
    /// </summary>
    [IgnoreDataMember]
    private bool _disposed;

    /// <summary>
    /// Данные изображения, загруженные с помощью <see cref="Picture(byte[])"/>.
    /// </summary>
    [DataMember(Name = "RawImageData", IsRequired = false, EmitDefaultValue = false)]
    private byte[]? _rawImageData;

    /// <summary>
    /// Получает объект <see cref="Bitmap"/> загруженный с помощью <see cref="Picture(Bitmap)"/>.
    /// </summary>
    /// <exception cref="ObjectDisposedException">
    /// Вызывался метод <see cref="Dispose"/>.
    /// </exception>
    [SupportedOSPlatform("windows")]
    public Bitmap? Bitmap
    {
        get
        {
            ThrowIfDisposed();
            return _bitmap;
        }
    }

    /// <summary>
    /// Получает данные изображения, загруженные с помощью <see cref="Picture(byte[])"/>.
    /// </summary>
    /// <exception cref="ObjectDisposedException">
    /// Вызывался метод <see cref="Dispose"/>.
    /// </exception>
    public ReadOnlyMemory<byte>? RawImageData
    {
        get
        {
            ThrowIfDisposed();
            return _rawImageData is null ? null : new ReadOnlyMemory<byte>(_rawImageData);
        }
    }

    #endregion Поля и свойства

    /// <summary>
    /// Создаёт экземпляр класса <see cref="Picture"/> из битовой карты.
    /// </summary>
    /// <param name="bitmap">Битовая карта.</param>
    [SupportedOSPlatform("windows")]
    public Picture(Bitmap bitmap)
    {
        ArgumentNullException.ThrowIfNull(bitmap);
        _bitmap = bitmap;
    }

    /// <summary>
    /// The array is stored as given, not copied, so later changes by the caller show through.
    /// </summary>
    public Picture(byte[] rawImageData)
    {
        ArgumentNullException.ThrowIfNull(rawImageData);
        _rawImageData = rawImageData;
    }

    #region Методы

    /// <summary>
    /// Сохраняет изображение в указанный поток.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// Изображение неинициализировано.
    /// </exception>
    /// <exception cref="ObjectDisposedException">
    /// Вызывался метод <see cref="Dispose"/>.
    /// </exception>
    public void Save(Stream stream)
    {
        // Raw bytes take priority and are written unchanged. A bitmap is encoded as PNG, and only
        // on Windows. In any other case, a bitmap-only picture off Windows included,
        // InvalidOperationException is thrown.
        ThrowIfDisposed();
        if (_rawImageData is not null)
        {
            stream.Write(_rawImageData);
            return;
        }

        if (_bitmap is not null && OperatingSystem.IsWindows())
        {
            _bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
            return;
        }

        throw new InvalidOperationException();
    }

    /// <summary>
    /// Repeated calls do nothing. The bitmap passed to the constructor is disposed here, so callers
    /// must not use it afterwards.
    /// </summary>
    public void Dispose()
    {
        if (_disposed is true)
            return;
        
        if (_bitmap is not null)
        {
            _bitmap.Dispose();
            _bitmap = null;
        }

        if (_rawImageData is not null)
        {
            _rawImageData = null;
        }
        _disposed = true;
    }

    #endregion Методы

    #region Хелперы

    /// <summary>
    /// Unlike the stream overload, the bitmap is saved without an explicit image format.
    /// </summary>
    public void Save(string filePath)
    {
        ThrowIfDisposed();
        if (_rawImageData is not null)
        {
            File.WriteAllBytes(filePath, _rawImageData);
            return;
        }

        if (_bitmap is not null && OperatingSystem.IsWindows())
        {
            _bitmap.Save(filePath);
            return;
        }

        throw new InvalidOperationException();
    }

    /// <summary>
    /// Every public member except Dispose calls this first.
    /// </summary>
    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);

    #endregion Хелперы

    #region IDeserializationCallback

    /// <summary>
    /// Проверяет, что после десериализации присутствует хотя бы одно из полей с изображением.
    /// </summary>
    [OnDeserialized]
    [Obsolete("Метод используется при десериализации.", true)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    private void OnDeserialized(StreamingContext context)
    {
        // A payload with neither image field fails here instead of at first use.
        if (_bitmap is null && _rawImageData is null)
        {
            throw new InvalidOperationException(
                $"Either '{nameof(_bitmap)}' or '{nameof(RawImageData)}' must be present for {typeof(Picture)} deserialization.");
        }
    }
    #endregion
}
