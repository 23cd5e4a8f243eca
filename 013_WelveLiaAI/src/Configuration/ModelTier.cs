namespace WelveLia.AI.Configuration;

public enum ModelTier { None, Small, Medium, Large }
