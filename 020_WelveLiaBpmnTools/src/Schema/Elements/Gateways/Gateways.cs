using WelveLia.BpmnTools.Schema.Abstractions;

namespace WelveLia.BpmnTools.Schema.Elements.Gateways;

public class ExclusiveGateway : AbstractGateway
{
    public override string Type => "gateway_xor";
}

public class InclusiveGateway : AbstractGateway
{
    public override string Type => "gateway_or";
}

public class ComplexGateway : AbstractGateway
{
    public override string Type => "gateway_complex";
}

public class EventBasedGateway : AbstractGateway
{
    public override string Type => "gateway_eventbased";
}

public class ParallelGateway : AbstractGateway
{
    public override string Type => "gateway_parallel";
}
