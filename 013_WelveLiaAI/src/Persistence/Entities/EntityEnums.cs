namespace WelveLia.AI.Persistence.Entities;

public enum BiExportStatus { Pending, Queued, Running, Generating, Processing, Ready, Failed }
public enum BiExportError { Failed, TooLarge, EventLogTooLarge, BiReading, PublishFailed, PublishLockTimeout, Interrupted, InterruptedByRestart }
public enum ChatAttachmentStatus { Pending, Reserving, Consumed, Failed, Expired }
