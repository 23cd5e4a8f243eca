namespace WelveLia.AI.Models.Graph.Enums;

public enum SystemType { Other, Erp, Crm, Bpm, Database, Api }
public enum ActorType { Person, Role, Team, System }
public enum CaseStatus { Open, Completed, Cancelled }
public enum RuleType { Validation, Constraint, Decision }
