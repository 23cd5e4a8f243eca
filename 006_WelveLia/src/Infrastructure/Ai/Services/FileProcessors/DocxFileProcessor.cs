/*
 * Converts a DOCX file to Markdown as one handler in the file-processor chain: the converter both
 * decides which paths are accepted and performs the conversion, which is wrapped in start, success
 * and failure log entries.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using WelveLia.Helpers.DocPreprocessor.Converters;
using WelveLia.Infrastructure.Ai.Interfases;

namespace WelveLia.Infrastructure.Ai.Services.FileProcessors
{
    public class DocxFileProcessor : FileProcessorBase
    {
        /// <summary>
        /// A static console-only logger factory, created once on first use, is shared by all
        /// instances and ignores any host logging setup.
        /// </summary>
        private static readonly ILoggerFactory LoggerFactory = Microsoft.Extensions.Logging.LoggerFactory.Create(builder => builder.AddConsole());
        private static readonly ILogger<DocxFileProcessor> Logger = LoggerFactory.CreateLogger<DocxFileProcessor>();

        private readonly DocxToMarkdownConverter _converter;

        public DocxFileProcessor()
        {
            _converter = new DocxToMarkdownConverter();
        }

        protected override bool CanProcess(string filePath)
        {
            return _converter.CanConvert(filePath);
        }

        protected override async Task<string> ProcessAsync(string filePath, CancellationToken ct)
        {
            try
            {
                Logger.LogInformation("Processing DOCX file: {FilePath}", filePath);
                var markdown = await _converter.ConvertToMarkdownAsync(filePath, ct);
                Logger.LogInformation("Successfully processed DOCX file: {FilePath}, result length: {Length}", filePath, markdown.Length);
                return markdown;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to process DOCX file: {FilePath}", filePath);
                // Every exception from the converter, OperationCanceledException included, is
                // logged and rethrown as InvalidOperationException with the path and message,
                // keeping the original as InnerException.
                throw new InvalidOperationException(
                    $"Failed to process DOCX file: {filePath}. Error: {ex.Message}", ex);
            }
        }
    }
}
