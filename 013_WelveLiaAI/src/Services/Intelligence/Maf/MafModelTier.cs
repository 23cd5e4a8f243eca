/*
 * Model tiers, declared in order: local, mid, frontier.
 */
namespace WelveLia.AI.Services.Intelligence.Maf;

public enum MafModelTier { Local, Mid, Frontier }
