using WelveLia.Application.Commands.Map;

namespace WelveLia.ViewModels.ActionHub;

public sealed record CommandAuthor(Guid UserId, string ConnectionId, DateTimeOffset CreatedAt);

public sealed record MapCommandResponse(
    string RequestId,
    Guid MapId,
    Guid BranchId,
    Guid AcceptedBy,
    long Position,
    IReadOnlyCollection<BaseMapCommand> Commands,
    CommandAuthor Author);
