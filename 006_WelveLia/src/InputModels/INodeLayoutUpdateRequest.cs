/*
 * Carries layout type, paper type and a paper flag for one id and version; GetResourceId returns
 * Id as a string, so Version does not affect the resource id.
 */
using WelveLia.Domain.Common.Interfaces;
using System;

namespace WelveLia.InputModels;

public class INodeLayoutUpdateRequest : IResourceRequest
{
    public Guid Id { get; set; }
    public int Version { get; set; }
    public int LayoutType { get; set; }
    public int PaperType { get; set; }
    public bool PaperEnabled { get; set; }

    /// <inheritdoc />
    public string GetResourceId() => Id.ToString();
}
