namespace WelveLia.AI.Models.Interaction;

public enum AiInteractionAction { Chat, Message, GenerateMap, DescribeProcess, ApplyDescriptionChanges }
public enum ProcessDescriptionDetail { Brief, Standard, Detailed }
