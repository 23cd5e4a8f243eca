namespace WelveLia.AI.Services.Ocel;

/// <summary>
/// Сегмент времени, атрибутированный одному объекту процесса.
/// Длительность сегмента — элементарная единица для корректного агрегата
/// per-object-type: без атрибуции суммарное время ожидания
/// разных object_type в одном кейсе дважды считает одни и те же часы.
/// </summary>
public sealed record AttributedSegment(
    DateTime Start,
    DateTime End,
    string   ObjectId,
    /// <summary>Какое правило выиграло тай-брейк приоритетов.</summary>
    AttributionRulePriority Rule,
    /// <summary>Уверенность [0..1]: 1.0 — привязка прямая, <1.0 — зависимая.</summary>
    float    Confidence = 1f,
    /// <summary>
    /// Доля длительности всего интервала ожидания, приходящаяся на этот
    /// сегмент. <c>1.0</c> — вся длительность принадлежит этому <c>object_id</c>;
    /// &lt;1.0 — длительность сегмента делится между несколькими совладельцами
    /// поровну, например родитель и его прямыми дочерними подзадачами. Доли
    /// сегментов одного и того же <c>ObjectId</c> в одном кейсе суммируются
    /// без потери: сумма <c>DurationHours × SplitPct</c> по сегментам <c>O</c> равна
    /// сумме их неделимых длительностей — агрегат per-object-type остаётся корректным.
    /// </summary>
    float    SplitPct = 1f)
{
    /// <summary>Длительность сегмента в часах.</summary>
    public double DurationHours => (End - Start).TotalHours;
}
