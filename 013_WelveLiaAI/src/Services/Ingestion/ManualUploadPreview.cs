namespace WelveLia.AI.Services.Ingestion;

/// <summary>
/// Результат предзагрузочного разбора пользовательского файла журнала событий: заголовки колонок, образец строк,
/// оценка числа строк и предложенное сервером соответствие колонок. Строки превью не сохраняются: это обратная связь перед
/// сохранением.
/// </summary>
public sealed record ManualUploadPreview(
	IReadOnlyList<string> Columns,
	IReadOnlyList<IReadOnlyDictionary<string, string>> PreviewRows,
	int RowCountEstimate,
	string SniffedKind,
	ColumnMapping? SuggestedMapping,
	string? MappingError);
