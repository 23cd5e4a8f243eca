/*
 * An immutable record that pairs process and operation counts with an Fte value.
 */
namespace WelveLia.TaskMining.Read;

public record MonitorMetrics(int ProcessesCount, int OperationsCount, double Fte);
