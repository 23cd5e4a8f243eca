namespace WelveLia.Domain.ProcessModeling.Enums;

/// <summary>
/// Purpose-based group of ReferenceModelProperty — drives UI grouping and
/// analytical section rendering. Controls (the input widget) are separate
/// on each property and configured independently.
/// </summary>
public enum PropertyGroup
{
    /// <summary>
    /// Default group for properties that do not belong to any analytical section.
    /// Rendered last in the properties panel.
    /// </summary>
    Main = 0,

	/// <summary>
	/// Task Mining analytics section
	/// </summary>
	TaskMining = 1,

    /// <summary>
    /// Process Mining analytics section
    /// </summary>
    ProcessMining = 2,

    /// <summary>
    /// Cost analytics section
    /// </summary>
    Cost = 3,

    /// <summary>
    /// Allocation analytics section
    /// </summary>
    Allocation = 4
}
