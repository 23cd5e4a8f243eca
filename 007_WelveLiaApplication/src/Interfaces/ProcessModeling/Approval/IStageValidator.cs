namespace WelveLia.Application.Interfaces.ProcessModeling.Approval;

/// <summary>Marks the stage validator that the approval template validator takes.</summary>
public interface IStageValidator
{
}
