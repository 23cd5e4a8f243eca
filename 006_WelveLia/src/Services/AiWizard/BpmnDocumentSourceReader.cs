using System.Text;
using Microsoft.Extensions.AI;
using WelveLia.Infrastructure.Ai.Services.ImageExtraction;

namespace WelveLia.Services.AiWizard;

/// <summary>
/// Source text of a document for BPMN generation: the processor's text followed by a transcript of
/// each diagram image stored in the file (images as stored, read by the chat model).
/// </summary>
internal sealed class BpmnDocumentSourceReader(IDocumentImageExtractor imageExtractor, IChatClient chatClient)
{
    private const string TranscribePrompt =
        "Перечисли по порядку все элементы процесса на диаграмме (события, задачи, шлюзы с условиями, " +
        "исполнители) и переходы между ними. Только текст, без пояснений.";

    public async Task<string> ReadAsync(string filePath, string fileName, string documentText, CancellationToken ct)
    {
        var images = await imageExtractor.ExtractSourceAsync(await File.ReadAllBytesAsync(filePath, ct), fileName, ct);
        var source = new StringBuilder(documentText);
        var number = 0;
        foreach (var image in images)
        {
            var response = await chatClient.GetResponseAsync(
                [new ChatMessage(ChatRole.User, [new TextContent(TranscribePrompt), new DataContent(image.Content, image.MimeType)])],
                cancellationToken: ct);
            if (!string.IsNullOrWhiteSpace(response.Text))
                source.Append($"\n\n## Диаграмма {++number}\n\n").Append(response.Text.Trim());
        }

        return source.ToString();
    }
}
