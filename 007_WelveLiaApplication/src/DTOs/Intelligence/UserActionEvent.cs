/*
 * Immutable record of a user action on a message; only Type and MessageId must be set, and every
 * other member may stay null.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace WelveLia.Application.DTOs.Intelligence
{
    public sealed record UserActionEvent
    {
        public Guid? RequestId { get; init; }
        public required string Type { get; init; }
        public required string MessageId { get; init; }
        public string? ActionId { get; init; }
        public string? FormId { get; init; }
        /// <summary>
        /// Values and Payload hold unparsed JsonElement entries keyed by name, so readers check
        /// each element's kind.
        /// </summary>
        public Dictionary<string, JsonElement>? Values { get; init; }
        public Dictionary<string, JsonElement>? Payload { get; init; }
        public string? SessionId { get; init; }
        public string? PageId { get; init; }
        public Guid? DiscoveryContextId { get; init; }
    }
}
