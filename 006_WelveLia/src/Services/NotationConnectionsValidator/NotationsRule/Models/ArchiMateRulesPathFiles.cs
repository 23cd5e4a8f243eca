/*
 * Holds the relative locations of the eleven ArchiMate rule CSV files, one per relationship type.
 * Because they are relative, they resolve against the process's current working directory when
 * opened.
 */
namespace WelveLia.Services.NotationConnectionsValidator.NotationsRule.Models;

public sealed class ArchiMateRulesPathFiles
{
    /// <summary>
    /// NotationsRuleService opens its own literal copies of these paths, so editing a constant here
    /// does not change which file is loaded.
    /// </summary>
    public const string Composition = "wwwroot/NotationRules/ArchiMate/ArchiMateComposition.csv";
    public const string Aggregation = "wwwroot/NotationRules/ArchiMate/ArchiMateAggregation.csv";
    public const string Assignment = "wwwroot/NotationRules/ArchiMate/ArchiMateAssignment.csv";
    public const string Realization = "wwwroot/NotationRules/ArchiMate/ArchiMateRealization.csv";
    public const string Serving = "wwwroot/NotationRules/ArchiMate/ArchiMateServing.csv";
    public const string Access = "wwwroot/NotationRules/ArchiMate/ArchiMateAccess.csv";
    public const string Influence = "wwwroot/NotationRules/ArchiMate/ArchiMateInfluence.csv";
    public const string Association = "wwwroot/NotationRules/ArchiMate/ArchiMateAssociation.csv";
    public const string Trigger = "wwwroot/NotationRules/ArchiMate/ArchiMateTrigger.csv";
    public const string Flow = "wwwroot/NotationRules/ArchiMate/ArchiMateFlow.csv";
    public const string Specialization = "wwwroot/NotationRules/ArchiMate/ArchiMateSpecialization.csv";
}
