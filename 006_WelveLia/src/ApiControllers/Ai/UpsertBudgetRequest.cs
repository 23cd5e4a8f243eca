/*
 * Holds a scope, monthly token limit and alert settings; unset options default to 80 percent, not
 * hard, active.
 */
namespace WelveLia.ApiControllers.Ai;

public sealed record UpsertBudgetRequest(
	string Scope,
	string ScopeId,
	long MonthlyLimitTokens,
	int AlertThresholdPercent = 80,
	bool IsHardLimit = false,
	bool IsActive = true);
