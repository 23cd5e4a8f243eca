namespace WelveLia.AI.Models.Comparison;

public enum BpmnNodeKind { Unknown, StartEvent, EndEvent, Activity, Subprocess, SubProcessCollapsed, ExclusiveGateway, ParallelGateway, InclusiveGateway }
public enum ComparisonElementStatus { Common, Added, Removed }
public enum ConformanceStage { VariantLoading, PetriNetConversion }
public enum ConformanceStatus { Complete, Degraded, Failed }
public enum ProposedEditKind { AddActivity, RemoveActivity, AddTransition, RemoveTransition }
