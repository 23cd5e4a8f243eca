namespace WelveLia.ViewModels.Estimate;

/// <summary>
/// Estimate inputs for one process in a project. The nullable properties below keep "not given"
/// distinct from false or zero.
/// </summary>
public class FTEProcessEstimateViewModel
{
    public Guid ProjectId { get; set; }

    public bool Input { get; set; }

    public bool InputAgreed { get; set; }

    public int InputGrade { get; set; }

    /// <summary>
    /// Has no initializer, so this is null unless the caller or the serializer assigns it.
    /// </summary>
    public List<FTEProcessSystemViewModel> Systems { get; set; }

    /// <summary>
    /// Step and decision counts are held as strings, unlike the integer TransactionsCount.
    /// </summary>
    public string StepsCount { get; set; }

    public string DecisionsCount { get; set; }

    public double EstimateComplexity { get; set; }

    public string Benefit { get; set; }

    public int TransactionsCount { get; set; }

    public string Forecast { get; set; }

    /// <summary>
    /// true - Растущая динамика по количество транзакций у данного процесса
    /// false - Cтабильный по количеству транзакций у данного процесса или с тенденцией на снижение
    /// </summary>
    public bool TransactionsIncrease { get; set; }

    /// <summary>
    /// План по времени выполнения процесса (дней)
    /// </summary>
    public double DurationWithoutSystemTimeout { get; set; }

    /// <summary>
    /// План по простоям систем (дней)
    /// </summary>
    public double DurationSystemTimeout { get; set; }

    /// <summary>
    /// Количество ФТЕ которые обеспечиваю исполнение процесса
    /// </summary>
    public int EmployeesCount { get; set; }

    /// <summary>
    /// Отношение целевого уровня автоматизации к фактическому
    /// </summary>
    public double AutomationLevel { get; set; }

    /// <summary>
    /// Целевой уровень автоматизации отдельных экземпляров
    /// </summary>
    public double CasesAutomationLevel { get; set; }

    /// <summary>
    /// Использование SLA в процессе
    /// </summary>
    public bool? IsSla { get; set; }

    /// <summary>
    /// Срок в днях, до которого необходимо достичь целевого уровня автоматизации процесса (для не-SLA процессов).
    /// </summary>
    public int? SlaTerm { get; set; }

    /// <summary>
    /// Является ли процесс новым?
    /// </summary>
    public bool? IsNotNewProcess { get; set; }

    /// <summary>
    /// Сложность автоматизации
    /// </summary>
    public int AutomationComplexity { get; set; }

    /// <summary>
    /// ФТЕ
    /// </summary>
    public double Fte { get; set; }

    /// <summary>
    /// Коэффициент степени возможности автоматизации
    /// </summary>
    public int CoefficientAutomation { get; set; }

    /// <summary>
    /// Экспертная оценка возможности автоматизации
    /// </summary>
    public int ExpertAssessmentAutomation { get; set; }
}

/// <summary>
/// One system the process interacts with. SystemGrade is fractional, while the process-level grades
/// are integers.
/// </summary>
public class FTEProcessSystemViewModel
{
    public string Name { get; set; }

    /// <summary>
    /// true - Готовы скрипты для автоматизации взаимодействия
    /// false - Необходимо описывать взаимодействие и разработать Drivers
    /// </summary>
    public bool ReadyScripts { get; set; }

    /// <summary>
    /// API или Руки оператора 
    /// </summary>
    public string TypeInteraction { get; set; }

    /// <summary>
    /// true - Готов
    /// false - Нет
    /// </summary>
    public bool TestData { get; set; }

    /// <summary>
    /// Сложность
    /// </summary>
    public double SystemGrade { get; set; }
}

/// <summary>
/// Adds measured figures to the estimate inputs. Every base property is inherited, so both shapes
/// carry the same inputs.
/// </summary>
public class ExtendedFteEstimateViewModel : FTEProcessEstimateViewModel
{
    public double PsuEstimate { get; set; }

    public double PsuFact { get; set; }

    public double AverageTime { get; set; }

    public int ActionsCount { get; set; }

    /// <summary>
    /// Holds names only, as plain strings, unlike the base Systems list of
    /// FTEProcessSystemViewModel objects.
    /// </summary>
    public List<string> FactSystems { get; set; }

    public List<string> FactExecutors { get; set; }
}
