/*
 * Command record asking to resize one node, identified by Guid, to a new width and height.
 */
using System.ComponentModel.DataAnnotations;

namespace WelveLia.Application.Commands.Map.Nodes
{
    public sealed record UpdateNodeSizeMapCommand : BaseMapCommand
    {
        public required Guid NodeId { get; init; }

        /// <summary>
        /// Inclusive lower bound when validated: 1.0 passes, 0.5 fails.
        /// </summary>
        [Range(1.0, double.MaxValue)]
        public required double NewWidth { get; init; }

        [Range(1.0, double.MaxValue)]
        public required double NewHeight { get; init; }
    }
}
