/*
 * Numbers resource kinds, some with a path-like Description; values skip 4 and 10 to 12.
 */
using System.ComponentModel;

namespace WelveLia.Domain.Common.Enums;

[Obsolete("Переходим на AccessRuleResourceType")]
public enum ResourceType
{
  [Description("directories")]
  Directory = 1,
  [Description("process-map")]
  ProcessMap = 2,
  PropertyTemplate = 3,
  [Description("allocation")]
  Allocation = 5,
  [Description("business-structure")]
  Registry = 6,
  Oss = 7,
  [Description("task-mining")]
  TaskMining = 8,
  [Description("process-mining")]
  ProcessMining = 9,
  [Description("templates")]
  Configuration = 13,
  /// <summary>
  /// Members without explicit values continue from 13, so User is 14 and MinerProjectActivity is
  /// 22.
  /// </summary>
  User,
  Role,
  Group,
  Solution,
  Repository,
  Protocol,
  MinerMember,
  MinerProject,
  MinerProjectActivity,
}
