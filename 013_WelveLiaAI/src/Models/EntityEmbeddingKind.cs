namespace WelveLia.AI.Models;

public enum EntityEmbeddingKind { ProcessStep, ObjectInstance, AdditionalView }
