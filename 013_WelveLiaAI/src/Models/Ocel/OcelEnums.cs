namespace WelveLia.AI.Models.Ocel;

public enum AttributeFilterOp { Equals, NotEquals, In, NotIn, Contains, GreaterThan, GreaterOrEqual, LessThan, LessOrEqual, Between, IsEmpty, IsNotEmpty }
public enum AttributeFilterScope { Case, Event }
public enum AttributeFilterCombinator { And, Or }
public enum AttributionTier { HardKey, Direct }
public enum EventLogSortField { Timestamp, Activity, Duration, SourceSystem, ProcessedAt }
public enum ObjectTypeCategory { ManuallyDefined, Process, Participant, Artifact, Organizational, Outcome, Other }

/// <summary>How a raw event-log resource was matched to an employee; stored as text.</summary>
public enum IdentityMatchMethod { ManualAssignment, ExternalIdExact, EmailExact, EmailExactMatch, NameFuzzy, AdObjectIdMatch, Confirmed, UserSelectedSuggestion, UserSelfService }
