/*
 * Builds a Script from recorded user events. The container step is created with the builder, the
 * With methods fill it in place, and Build returns that same instance. WithUserEvents sorts events
 * by time and turns each one into a click or text-entry step, optionally preceded by a wait step,
 * with titles taken from an optional translation map. XPath and typed text are stored as C# string
 * literals, after characters that XML rejects are dropped.
 */
using System.Text;
using System.Xml;
using WelveLia.RpaTools.Defenition;
using WelveLia.Shared.Enums;
using WelveLia.Shared.TaskMining;

namespace WelveLia.RpaTools;

public class ScriptBuilder
{
    /// <summary>
    /// Maps action keys and "Delay" to display text. The map is kept across calls until
    /// WithUserEvents receives a non-null one.
    /// </summary>
    private Dictionary<string, string> _translations = new();
    
    /// <summary>
    /// Logic is the root container. Every generated step's Parent refers to its string Id, so that
    /// Id is fixed once per builder.
    /// </summary>
    private readonly Script _script = new()
    {
        CompilationType = "CSharp",
        Logic = new ExecutedStep
        {
            Id = Guid.NewGuid().ToString(),
            Type = "ExecutedStep",
            Guid = Guid.NewGuid(),
            EnableStatus = true,
            ExceptionHandlingMode = "Default",
            ActivityFullName = "BR.Core.Base.Container",
        },
        Id = Guid.NewGuid()
    };

    public ScriptBuilder WithName(string name)
    {
        _script.Name = name;
        return this;
    }

    public ScriptBuilder WithDescription(string description)
    {
        _script.Description = description;
        return this;
    }

    /// <summary>
    /// Replaces the container's children instead of appending to them, so calling this twice keeps
    /// only the second event list.
    /// </summary>
    public ScriptBuilder WithUserEvents(List<BaseUserEvent> userEvents, GenerationActionsArgs? generationActionsArgs = null,
        Dictionary<string, string>? translations = null)
    {
        if (translations != null)
        {
            _translations = translations;
        }
        
        var steps = new List<ExecutedStep>();
        
        // OrderBy is stable, so events with equal EventTime keep their input order.
        var orderedEvents = userEvents.OrderBy(e => e.EventTime).ToList();
        int totalEvents = orderedEvents.Count;
        
        for (int i = 0; i < totalEvents; i++)
        {
            var e = orderedEvents[i];
            
            if (generationActionsArgs?.AddDelay == true)
            {
                // The translation, like the built-in fallback, is a format string whose {0}
                // receives the control type.
                var title = string.Format(_translations.TryGetValue("Delay", out var translationValue)
                    ? translationValue
                    : "Ожидание элемента \"{0}\"", e.ControlType);
                
                var step = new ExecutedStep
                {
                    Id = Guid.NewGuid().ToString(),
                    Type = "ExecutedStep",
                    Guid = Guid.NewGuid(),
                    Parent = new RefId
                    {
                        Ref = _script.Logic.Id
                    },
                    Text = title,
                    EnableStatus = true,
                    ExceptionHandlingMode = "Default",
                    ActivityFullName = "Activities.Desktop.WaitWhileUIElement",
                    PropertyValues =
                    [
                        new PropertyValue
                        {
                            Id = Guid.NewGuid().ToString(),
                            PropertyName = "XPath",
                            DataType = "Expression",
                            Expression = ToVerbatimStringLiteral(e.XPath),
                        }
                    ]
                };
                
                steps.Add(step);
            }

            // The event step always follows its optional wait step, so each event adds one or two
            // children.
            var eventStep = MakeUserEventStep(e);
            steps.Add(eventStep);
        }
        
        _script.Logic.Childs = steps;
        return this;
    }

    /// <summary>
    /// Returns the live instance rather than a copy, so later With calls still change it.
    /// </summary>
    public Script Build()
    {
        return _script;
    }

    private ExecutedStep MakeUserEventStep(BaseUserEvent e)
    {
        return new ExecutedStep
        {
            Id = Guid.NewGuid().ToString(),
            Type = "ExecutedStep",
            Guid = Guid.NewGuid(),
            Parent = new RefId
            {
                Ref = _script.Logic.Id
            },
            Text = ActionName(e),
            SelectedOptionId = e.EventType == EventType.TypeInto ? 0 : 1,
            EnableStatus = true,
            ExceptionHandlingMode = "Default",
            ActivityFullName = e.EventType == EventType.TypeInto
                ? "Activities.Desktop.EnterTextElement"
                : "Activities.Desktop.ClickElement",
            PropertyValues = new List<PropertyValue>
            {
                new()
                {
                    Id = Guid.NewGuid().ToString(),
                    PropertyName = "XPath",
                    DataType = "Expression",
                    Expression = ToVerbatimStringLiteral(e.XPath)
                },
                GetTypeActionProperty(e)
            }
        };
    }

    /// <summary>
    /// Builds a title such as LeftClick "OK" from the event type key, its translation if one
    /// exists, and the sanitized control content. An unmapped event type gives an empty key, and
    /// null content appears as "".
    /// </summary>
    private string ActionName(BaseUserEvent userEvent)
    {
        var actionTitle = userEvent.EventType switch
        {
            EventType.LeftClick => "LeftClick",
            EventType.TypeInto => "TypeInto",
            EventType.RightClick => "RightClick",
            EventType.LeftDblClick => "LeftDblClick",
            _ => ""
        };
        var translatedActionTitle = _translations.TryGetValue(actionTitle, out var translationValue)
            ? translationValue
            : actionTitle;
        var sanitizedContent = SanitizeRawString(userEvent.ControlContent);
        return translatedActionTitle + " \"" + sanitizedContent + "\"";
    }

    /// <summary>
    /// Returns a Text expression for TypeInto and a ClickType value otherwise; this becomes the
    /// second property of every event step.
    /// </summary>
    private static PropertyValue GetTypeActionProperty(BaseUserEvent e)
    {
        if (e.EventType == EventType.TypeInto)
        {
            return new PropertyValue
            {
                Id = Guid.NewGuid().ToString(),
                PropertyName = "Text",
                DataType = "Expression",
                Expression = ToStringLiteral(SanitizeRawString(e.ControlContent))
            };
        }

        var value = new Value { Type = "d7p1:MouseClickType" };
        // Event types without a mouse mapping keep Content null, so the value element has no text.
        value.Content = e.EventType switch
        {
            EventType.LeftClick => "Left",
            EventType.RightClick => "Right",
            EventType.LeftDblClick => "Double",
            _ => value.Content,
        };

        return new PropertyValue
        {
            Id = Guid.NewGuid().ToString(),
            PropertyName = "ClickType",
            DataType = "Value",
            Value = value
        };
    }

    /// <summary>
    /// Quotes the value as a C# verbatim literal by doubling its quotes: a"b becomes @"a""b", and
    /// null gives @"".
    /// </summary>
    private static string ToVerbatimStringLiteral(string? value)
    {
        return "@\"" + (value ?? string.Empty).Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Builds a regular C# literal, escaping backslash, quote, CR, LF and tab. For example, a\b
    /// followed by a newline becomes "a\\b\n".
    /// </summary>
    private static string ToStringLiteral(string? value)
    {
        var sb = new StringBuilder("\"");
        foreach (var c in value ?? string.Empty)
        {
            switch (c)
            {
                case '\\': sb.Append("\\\\"); break;
                case '"': sb.Append("\\\""); break;
                case '\r': sb.Append("\\r"); break;
                case '\n': sb.Append("\\n"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (char.IsControl(c) || c == '\u2028' || c == '\u2029')
                        sb.Append("\\u").Append(((int)c).ToString("x4"));
                    else
                        sb.Append(c);
                    break;
            }
        }
        return sb.Append('"').ToString();
    }

    /// <summary>
    /// Null or empty input comes back unchanged. Otherwise every character that
    /// XmlConvert.IsXmlChar rejects is removed, such as control characters other than tab, LF and
    /// CR.
    /// </summary>
    private static string SanitizeRawString(string rawString)
    {
        if(string.IsNullOrEmpty(rawString)) return rawString;
        
        return new string(rawString.Where(XmlConvert.IsXmlChar).ToArray());
    }
}
