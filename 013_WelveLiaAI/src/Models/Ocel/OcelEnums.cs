namespace WelveLia.AI.Models.Ocel;

public enum AttributeFilterOp { Equals, NotEquals, In, NotIn, Contains, GreaterThan, GreaterOrEqual, LessThan, LessOrEqual, Between, IsEmpty, IsNotEmpty }
public enum AttributeFilterScope { Case, Event }
public enum AttributeFilterCombinator { And, Or }
public enum AttributionTier { HardKey, Direct }
public enum EventLogSortField { Timestamp, Activity, Duration, SourceSystem, ProcessedAt }
public enum ObjectTypeCategory { ManuallyDefined, Process, Participant, Artifact, Organizational, Outcome, Other }
