namespace WelveLia.Application.Common.Interfaces;

/// <summary>Marks a service that is registered with a transient lifetime.</summary>
public interface ITransientService
{
}
