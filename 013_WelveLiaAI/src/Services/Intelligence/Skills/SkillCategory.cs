/*
 * Categories a skill can fall into: setup, analysis or monitoring.
 */
namespace WelveLia.AI.Services.Intelligence.Skills;

public enum SkillCategory
{
    Setup,
    Analysis,
    Monitoring
}
