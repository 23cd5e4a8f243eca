/*
 * Chain handler that accepts paths whose last extension is .md in any letter case and returns the
 * file's full text unchanged, so notes.md.bak is not accepted.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace WelveLia.Infrastructure.Ai.Services.FileProcessors
{
    public class MarkdownFileProcessor : FileProcessorBase
    {
        protected override bool CanProcess(string filePath)
        {
            return Path.GetExtension(filePath).Equals(".md", StringComparison.OrdinalIgnoreCase);
        }

        protected override async Task<string> ProcessAsync(string filePath, CancellationToken ct)
        {
            var text = await File.ReadAllTextAsync(filePath, ct);
            return text;
        }
    }
}
