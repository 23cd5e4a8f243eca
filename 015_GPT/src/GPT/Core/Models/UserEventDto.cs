namespace GPT.Core.Models
{
    /// <summary>
    /// Modelo de un evento de usuario a ser procesado y clasificado
    /// </summary>
    /// <param name="EventId">Identificador numérico del evento</param>
    /// <param name="EventType">Tipo de evento. Click, Input</param>
    /// <param name="ControlType">Identifica el tipo de elemento donde se realiza el evento</param>
    /// <param name="ControlContent">El valor del objeto de control, si existe</param>
    public record UserEventDto(int EventId, string EventType, string ProcessName, string ControlType, string ControlContent);
}
