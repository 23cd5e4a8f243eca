/*
 * Models a directed connection between two layout nodes, with optional bend points, and derives
 * two quality metrics from them: Manhattan length and bend count.
 */
namespace WelveLia.Infrastructure.Ai.Models.Layout;

public class LayoutEdge
{
    public string Id { get; set; } = string.Empty;
    public LayoutNode Source { get; set; }
    public LayoutNode Target { get; set; }
    public EdgeType Type { get; set; }
    public string Label { get; set; }
    public List<RoutingPoint> RoutingPoints { get; set; } = new();
    public float Weight { get; set; } = 1.0f;
    public bool IsFeedback { get; set; } // Обратная связь (для цикла)
    public bool IsLongSpan { get; set; }
    public Dictionary<string, object> Properties { get; set; } = new();

    // Метрики для оценки качества
    public double Length
    {
        get
        {
            // With no routing points, length is the Manhattan distance between the two centers;
            // centers (0,0) and (30,40) give 70.
            if (RoutingPoints.Count == 0)
                return Math.Abs(Target.CenterX - Source.CenterX) + Math.Abs(Target.CenterY - Source.CenterY);

            var total = 0.0;
            // The centers are added at both ends so that the first and last segments are summed
            // too. A single point (30,0) between (0,0) and (30,40) gives 30+40=70.
            List<RoutingPoint> points = [new(Source.CenterX, Source.CenterY), .. RoutingPoints, new(Target.CenterX, Target.CenterY)];

            for (var i = 0; i < points.Count - 1; i++)
                total += Math.Abs(points[i + 1].X - points[i].X) +
                         Math.Abs(points[i + 1].Y - points[i].Y);

            return total;
        }
    }

    /// <summary>
    /// Each routing point counts as one bend.
    /// </summary>
    public int BendCount => RoutingPoints.Count;
}
