namespace WelveLia.DTOs.Core.Identity.UserConnector;

/// <summary>
/// Explicitly specified DTO for providing information about the user connector.
/// </summary>
/// <param name="Id"> Identificator</param>
/// <param name="Connector"> Connector</param>
public abstract record AbstractUserConnectorDTO(int Id, UserConnectorDTO Connector);
