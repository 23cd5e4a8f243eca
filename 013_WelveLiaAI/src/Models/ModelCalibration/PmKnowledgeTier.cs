namespace WelveLia.AI.Models.ModelCalibration;

public enum PmKnowledgeTier { Tier1, Tier2, Tier3 }
