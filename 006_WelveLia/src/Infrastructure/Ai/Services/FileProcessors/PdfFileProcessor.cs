/*
 * Chain handler for .pdf paths that collects each page's text with PdfPig on a thread-pool thread,
 * appending a line break after every page in page order.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UglyToad.PdfPig;

namespace WelveLia.Infrastructure.Ai.Services.FileProcessors
{
    public class PdfFileProcessor : FileProcessorBase
    {
        protected override bool CanProcess(string filePath)
        {
            return Path.GetExtension(filePath).Equals(".pdf", StringComparison.OrdinalIgnoreCase);
        }

        protected override async Task<string> ProcessAsync(string filePath, CancellationToken ct)
        {
            var text = await Task.Run(() =>
            {
                using var document = PdfDocument.Open(filePath);
                var sb = new StringBuilder();
                foreach (var page in document.GetPages())
                {
                    // Checked before each page, so cancellation stops work between pages and the
                    // partial text is discarded.
                    ct.ThrowIfCancellationRequested();
                    sb.AppendLine(page.Text);
                }
                return sb.ToString();
            }, ct);

            return text;
        }
    }
}
