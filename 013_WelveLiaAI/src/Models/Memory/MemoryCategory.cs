namespace WelveLia.AI.Models.Memory;

public enum MemoryCategory { Fact, Preference, Instruction }
