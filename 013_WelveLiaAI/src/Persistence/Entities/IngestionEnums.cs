global using IngestionJobStatus = WelveLia.AI.Persistence.Entities.IngestionStatus;
namespace WelveLia.AI.Persistence.Entities;

/// <summary>Stored as integer; 1 and 2 are the file sources that go through parsing stages.</summary>
public enum IngestionSource { OperatorPush, ManualUpload, ChatUpload, PostgresPull }

/// <summary>Stored as integer; 2 to 5 end a job, 0 and 6 wait for a worker.</summary>
public enum IngestionStatus { Pending, Receiving, Completed, Failed, Cancelled, Materializing, Queued, Processing, Running }

/// <summary>Stored as integer; a job at stage 0 has not started, 5 is finished.</summary>
public enum IngestionStage { Queued, Parsing, Validating, Converting, Writing, Done, Materializing, StartingDiscovery, RunningDiscovery, RunningConformance, Launching }
