using System;
using System.Collections.Generic;

namespace WelveLia.Application.DTOs.AiWizard;

/// <summary>
/// Фрагмент документа в базе знаний
/// </summary>
public class DocumentFragmentDto
{
    /// <summary>
    /// Уникальный идентификатор фрагмента
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// Ссылка на исходный документ
    /// </summary>
    public Guid DocumentId { get; set; }

    /// <summary>
    /// Исходное содержимое фрагмента
    /// </summary>
    public string Content { get; set; }

    /// <summary>
    /// Оценка релевантности (результат поиска)
    /// </summary>
    public float Relevance { get; set; }

    /// <summary>
    /// Язык контента
    /// </summary>
    public string Language { get; set; } = "ru";

    /// <summary>
    /// Вид фрагмента
    /// </summary>
    public string Kind { get; set; } = "paragraph";

    /// <summary>
    /// Отрендеренное содержимое с сохранением структуры
    /// </summary>
    public string ContentMarkdown { get; set; } = string.Empty;

    /// <summary>
    /// Чистый текст без разметки
    /// </summary>
    public string ContentPlain { get; set; } = string.Empty;

    /// <summary>
    /// Иерархический путь к фрагменту в документе
    /// </summary>
    public string[] SectionPath { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Метаданные фрагмента
    /// </summary>
    public DocumentFragmentMetadataDto Metadata { get; set; } = new();

    /// <summary>
    /// Дата создания
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Метаданные фрагмента документа
/// </summary>
public class DocumentFragmentMetadataDto
{
    /// <summary>
    /// Имя файла документа
    /// </summary>
    public string FileName { get; set; } = string.Empty;

    /// <summary>
    /// Номер страницы (если применимо)
    /// </summary>
    public int? PageNumber { get; set; }

    /// <summary>
    /// Раздел документа
    /// </summary>
    public string? SectionTitle { get; set; }

    /// <summary>
    /// Уверенность в качестве распознавания (OCR и т.д.)
    /// </summary>
    public float Confidence { get; set; }

    /// <summary>
    /// Позиция фрагмента в документе
    /// </summary>
    public DocumentPositionDto? Position { get; set; }

    /// <summary>
    /// Дополнительные атрибуты
    /// </summary>
    public Dictionary<string, object>? CustomAttributes { get; set; }
}

/// <summary>
/// Позиция фрагмента в документе
/// </summary>
public class DocumentPositionDto
{
    /// <summary>
    /// Начальная позиция
    /// </summary>
    public int StartPosition { get; set; }

    /// <summary>
    /// Конечная позиция
    /// </summary>
    public int EndPosition { get; set; }

    /// <summary>
    /// Строка
    /// </summary>
    public int? LineNumber { get; set; }

    /// <summary>
    /// Колонка
    /// </summary>
    public int? ColumnNumber { get; set; }
}
