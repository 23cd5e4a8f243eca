namespace WelveLia.AI.Models.CorporateMemoryLearning;

public enum ActionStatus { Recommended, Pending, Executed, Completed, Measured, Failed }
public enum ConfidenceLevel { Low, Medium, High }
public enum ThresholdDirection { HigherIsBad, LowerIsBad }
public enum FeedbackType { Useful, NotRelevant, Incorrect, AlreadyKnown }
public enum DismissReason { FalsePositive, NotActionable, AlreadyFixed, NotInteresting, OutOfScope }
