/*
 * String constants for action statuses and autonomy tiers, which the dispatcher compares by value
 * against stored request fields, for example Tier against Approve.
 */
using System.Text.Json.Serialization;

namespace WelveLia.AI.Services.Discovery.Actions;

/// <summary>
/// Статусы PIG-действий.
/// </summary>
public static class ActionStatus
{
    public const string Pending = "Pending";
    public const string Executed = "Executed";
    public const string Failed = "Failed";
    public const string Rejected = "Rejected";

    /// <summary>
    /// The set uses the default ordinal string comparer, so a lowercase "pending" is not a member.
    /// </summary>
    public static readonly HashSet<string> All = new() { Pending, Executed, Failed, Rejected };
}

/// <summary>
/// Категории тиров автономии.
/// </summary>
public static class ActionTier
{
    public const string Auto = "Auto";
    public const string Notify = "Notify";
    public const string Approve = "Approve";

    public static readonly HashSet<string> All = new() { Auto, Notify, Approve };
}
