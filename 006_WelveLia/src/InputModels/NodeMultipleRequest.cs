/*
 * Identifies one node version; GetResourceId reports the Id as a string and leaves Version out.
 */
using WelveLia.Domain.Common.Interfaces;
using System;

namespace WelveLia.InputModels;

public class NodeMultipleRequest : IResourceRequest
{
    public Guid Id { get; set; }
    public int Version { get; set; }

    /// <inheritdoc />
    public string GetResourceId() => Id.ToString();
}
