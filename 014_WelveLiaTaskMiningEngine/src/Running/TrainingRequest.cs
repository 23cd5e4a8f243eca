using System.Collections.Generic;
using WelveLia.TaskMining.Engine.Events;

namespace WelveLia.TaskMining.Engine.Running;

/// <summary>
/// Everything one training run needs: the event source, the assistant's department answer per trace,
/// the Engine settings and the embedding model. <see cref="DebugDirectory"/>, when set, receives a
/// rendering of every stage's output.
/// </summary>
public sealed record TrainingRequest(
    IEventSource Events,
    IReadOnlyDictionary<long, string> DepartmentByTrace,
    EngineSettings Settings,
    string EmbedderModel,
    string? DebugDirectory = null);
