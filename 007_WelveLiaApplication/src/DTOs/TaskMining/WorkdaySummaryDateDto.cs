namespace WelveLia.Application.DTOs.TaskMining
{
    /// <summary>
    /// מסכם יום עבודה יחיד לפי תאריך – כמות עובדים וסך שעות מצטברות.
    /// </summary>
    public sealed record WorkdaySummaryDateDto(
        DateOnly Date,
        double ProductiveHours,
        double UnproductiveHours,
        double IdleHours,
        int EmployeeCount);
}
