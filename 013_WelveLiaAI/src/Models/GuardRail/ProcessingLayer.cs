namespace WelveLia.AI.Models.GuardRail;

public enum ProcessingLayer { Deterministic, Intent, RagLightLlm, FullLlm }
