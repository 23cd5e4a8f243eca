/*
 * A chain of responsibility over file paths: a processor handles a path it accepts, otherwise it
 * forwards the path to the processor set by SetNextProcessor, and a path nobody accepts yields an
 * empty string.
 */
using WelveLia.Infrastructure.Ai.Interfases;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace WelveLia.Infrastructure.Ai.Services.FileProcessors
{
    public abstract class FileProcessorBase : IFileProcessor
    {
        protected IFileProcessor? NextProcessor;
        public void SetNextProcessor(IFileProcessor nextProcessor)
        {
            NextProcessor = nextProcessor;
        }

        public async Task<string> ProcessFileAsync(string filePath, CancellationToken ct)
        {
            // The first accepting link wins and later links are never asked, so chain order
            // decides which processor handles a path.
            if (CanProcess(filePath))
            {
                return await ProcessAsync(filePath, ct);
            }

            if (NextProcessor != null)
            {
                return await NextProcessor.ProcessFileAsync(filePath, ct);
            }


            return string.Empty;
        }


        protected abstract bool CanProcess(string filePath);

        protected abstract Task<string> ProcessAsync(string filePath, CancellationToken ct);
    }
}
