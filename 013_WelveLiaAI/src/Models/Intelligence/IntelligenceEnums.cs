namespace WelveLia.AI.Models.Intelligence;

public enum ProcessStage { MapOnly, Analyzed, AttentionRequired }
public enum IntelligenceStreamType { TextDelta, ToolCallStarted, ToolCallCompleted, BlocksEmitted, Completed }
