/*
 * Role update whose AccessRole goes to JSON as the enum name, not a number.
 */
using System.Text.Json.Serialization;
using WelveLia.Shared.Enums;

namespace WelveLia.ViewModels.Share;

public record ShareUpdateDto([property: JsonConverter(typeof(JsonStringEnumConverter))] AccessRole Role);
