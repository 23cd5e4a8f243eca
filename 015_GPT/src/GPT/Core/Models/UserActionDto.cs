namespace GPT.Core.Models;

public class UserActionDto
{
    public string Name { get; set; }

    /// <summary>
    /// These lists start null and must be assigned before adding ids.
    /// </summary>
    public List<int> EventsIds { get; set; }

    /// <summary>
    /// Indica eventos que aparecen con frecuencia, sin embargo, se puede pasar por alto y continuar con el proceso
    /// </summary>
    public List<int> OptionalEventsIds { get; set; }

    public List<string> OptionalParams { get; set; }
}
