/*
 * Declares async chat operations on a process node identified by id and version: listing,
 * exporting, sending, editing and deleting messages.
 */
using WelveLia.InputModels;
using WelveLia.PmmCore.Schema;
using WelveLia.ViewModels;

namespace WelveLia.Services.Interfaces;

public interface IChatService : WelveLia.Common.Interfaces.IScopedService
{
    Task<List<ChatViewModel>> GetChatByProcess(Guid nodeId, int version);
    Task<ExportComment[]> GetExportChatByProcess(List<(Guid Id, int Version)> parentNodes);
    Task<ChatViewModel> SendChatByProcess(ChatMessageRequest request, Guid userId);
    Task<ChatViewModel> UpdateChatMessage(ChatMessageRequest request);
    /// <summary>
    /// Takes only the message id and returns a (nodeId, version) pair.
    /// </summary>
    Task<(Guid nodeId, int version)> DeleteChatMessage(Guid id);
}
