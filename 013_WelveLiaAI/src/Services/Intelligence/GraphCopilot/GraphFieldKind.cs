/*
 * Graph field kinds: enum, percent, boolean, object type, time window.
 */
using WelveLia.AI.Models.Ocel;

namespace WelveLia.AI.Services.Intelligence.GraphCopilot;

public enum GraphFieldKind { Enum, Percent, Bool, ObjectType, TimeWindow }
