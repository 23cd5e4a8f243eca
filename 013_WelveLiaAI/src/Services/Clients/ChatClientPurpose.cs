namespace WelveLia.AI.Services.Clients;

/// <summary>
/// Interactive is the zero value, so an unset or default purpose behaves as interactive.
/// </summary>
public enum ChatClientPurpose
{
    /// <summary>A live human asked. Budget cancels cleanly.</summary>
    Interactive,

    /// <summary>Background / automated / MCP / scoring. Budget alerts but never cancels.</summary>
    Batch,
}
