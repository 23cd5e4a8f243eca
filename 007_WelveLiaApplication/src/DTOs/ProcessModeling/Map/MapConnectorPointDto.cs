/*
 * Immutable record holding one connector point's X and Y coordinates plus its Index.
 */
namespace WelveLia.Application.DTOs.ProcessModeling.Map;

public record MapConnectorPointDto(
    float X,
    float Y,
    int Index
);
