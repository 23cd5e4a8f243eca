namespace WelveLia.Application.DTOs.Gpt.Map;

/// <summary>A process map proposed by the AI: its nodes and the connectors between them.</summary>
public class AiMapDto
{
    public string Name { get; set; }
    public string Description { get; set; }
    public string Notation { get; set; }
    public AiNodeDto[] Nodes { get; set; } = [];
    public AiConnectorDto[] Connectors { get; set; } = [];

    public class AiNodeDto
    {
        public Guid Id { get; set; }
        public string Text { get; set; }
        public string Type { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    public class AiConnectorDto
    {
        public Guid FromNodeId { get; set; }
        public Guid ToNodeId { get; set; }
        public string Text { get; set; }
    }
}
