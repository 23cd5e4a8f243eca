/*
 * Enumerates EPC element kinds; Unknown is first, so it is the default value.
 */
namespace WelveLia.Infrastructure.Ai.Services.Layout.Epc.Normalization;

public enum EpcNodeKind
{
    Unknown,
    StartEvent,
    EndEvent,
    IntermediateEvent,
    Function,
    AndGateway,
    OrGateway,
    XorGateway,
    DataObject,
    OrganizationalUnit
}
