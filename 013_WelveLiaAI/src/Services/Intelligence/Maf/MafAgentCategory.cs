/*
 * Agent categories: investigation, advisory, automation, compliance.
 */
namespace WelveLia.AI.Services.Intelligence.Maf;

public enum MafAgentCategory { Investigation, Advisory, Automation, Compliance }
