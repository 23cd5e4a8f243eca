namespace WelveLia.Application.DTOs.Gpt.Map;

/// <summary>A space of maps proposed by the AI: items linked by ParentId, each with its map.</summary>
public class AiTreeDto
{
    public string SpaceName { get; set; }
    public Item[] Items { get; set; } = [];

    public class Item
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public Guid? ParentId { get; set; }
        public int Level { get; set; }
        public AiMapStatus Status { get; set; }
        public AiMapDto Map { get; set; }
    }
}
