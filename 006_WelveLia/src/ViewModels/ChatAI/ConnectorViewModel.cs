/*
 * Edge of a preview map, with each end given by a Guid plus an integer index.
 */
using System;

namespace WelveLia.ViewModels.ChatAI;

public class ConnectorViewModel
{
    public Guid Id { get; set; }
    public Guid SourceId { get; set; }
    public int SourceIndex { get; set; }
    public Guid TargetId { get; set; }
    public int TargetIndex { get; set; }
}
