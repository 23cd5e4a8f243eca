using WelveLia.Application.Interfaces.ProcessModeling.Tree;
using WelveLia.Domain.ProcessModeling.Events.Map;
using WelveLia.Infrastructure.BackgroundJobs;

namespace WelveLia.Projections.Handlers.Nodes;

public partial class NestedMapLinkedHandler : IDomainEventHandler<NestedMapLinked>
{
    /// <summary>
    /// This part holds the dependencies for handling NestedMapLinked.
    /// </summary>
    private readonly ILogger<NestedMapLinkedHandler> _logger;
    private readonly IPropertyRebuildQueue _propertyQueue;
    private readonly ITreeMaterializerService _tree;
    private readonly ITreeChangeNotificationService _treeNotification;
    private readonly IPostCommitActionCollector _postCommit;

    /// <summary>
    /// All five dependencies are kept as passed. None is checked for null here.
    /// </summary>
    public NestedMapLinkedHandler(ILogger<NestedMapLinkedHandler> logger,
                                  IPropertyRebuildQueue propertyQueue,
                                  ITreeMaterializerService tree,
                                  ITreeChangeNotificationService treeNotification,
                                  IPostCommitActionCollector postCommit)
    {
        _logger = logger;
        _propertyQueue = propertyQueue;
        _tree = tree;
        _treeNotification = treeNotification;
        _postCommit = postCommit;
    }
}
