/*
 * Converts exported comments into MapComment entities for the map being imported and saves them in
 * one database transaction. Import passes only root comments to GetMapComments. For each comment,
 * GetMapComments maps it, sets the map and branch ids from the context, builds its replies
 * recursively, and links it to nodes and connectors.
 */
using MapsterMapper;
using Microsoft.EntityFrameworkCore;
using WelveLia.Common.Extensions;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.ProcessModeling.Entities.Map;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.PmmCore.Schema;
using WelveLia.Shared.Extensions;

namespace WelveLia.Services.ProcessModeling.Map.Import.Implementations;

internal sealed class MapCommentsImporter : IMapCommentsImporter, IScopedService
{
    private readonly IMapper _mapper; private readonly PSDatabaseContext _dataContext;

    public MapCommentsImporter(IMapper mapper, PSDatabaseContext dataContext)
    {
        _mapper = mapper; _dataContext = dataContext;
    }

    public Task Import(MapImportContext context, IEnumerable<ExportComment> comments, CancellationToken cancelToken) =>
        _dataContext.ExecuteTransactionAsync(
            action: async (_, token) =>
            {
                var topLevel = comments.Where(comment => comment.ParentId is null);
                var mapComments = GetMapComments(context, topLevel);
                // GetMapComments is a lazy iterator, so mapping and Guid parsing run while
                // AddRangeAsync enumerates it, inside the transaction.
                await _dataContext.MapComments.AddRangeAsync(mapComments, token);
                await _dataContext.SaveChangesAsync(token);
            },
            cancellationToken: cancelToken);

    private IEnumerable<MapComment> GetMapComments(
        MapImportContext context, IEnumerable<ExportComment> comments)
    {
        foreach (var comment in comments)
        {
            var commentId = $"{comment.Id}";

            #pragma warning disable IDE0305 // `.ToList()` calls are needed to avoid a delayed query error
            var mapComment = _mapper.Map<MapComment>(comment);
            // Replies come from context.Config, not from the comments argument, matched by
            // comparing their ParentId to this comment's Id as a string; with no Config the
            // comment gets no replies.
            var replies    = context.Config?.Comments.Where(c => c.ParentId == commentId) ?? [];
            mapComment.MapId           = context.MapId;
            mapComment.CreatedOnBranchId = context.BranchId;
            // ToArray runs the nested iterator now, so the whole reply tree is built, to any
            // depth.
            mapComment.Replies         = GetMapComments(context, replies).ToArray();

            // Null or empty ids are skipped; any other id must parse as a Guid or new Guid throws,
            // which fails the whole import.
            var nodeLinks = comment.ToNodeIds?
                .Where(nodeId => !string.IsNullOrEmpty(nodeId)).Select(nodeId => new CommentLinkedElement
                {
                    ElementId = new Guid(nodeId),
                    ElementType = CommentElementType.Node
                }) ?? [];

            var connectorLinks = comment.ToConnectorsIds?
                .Where(connId => !string.IsNullOrEmpty(connId)).Select(connId => new CommentLinkedElement
                {
                    ElementId = new Guid(connId),
                    ElementType = CommentElementType.Connector
                }) ?? [];

            mapComment.LinkedElements = nodeLinks.Concat(connectorLinks).ToList();

            yield return mapComment;
        }
    }
}
