/*
 * Wraps Newtonsoft.Json behind the serializer interface. Deserialize uses the library defaults.
 * The one-argument Serialize writes camelCase property names, leaves out null values and writes
 * enums as camelCase strings. Settings are built anew on each call.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using WelveLia.Application.Common.Interfaces;

namespace WelveLia.Application.Common.Services;

public class NewtonSoftService : ISerializerService, ITransientService
{
    public T Deserialize<T>(string text)
    {
        return JsonConvert.DeserializeObject<T>(text);
    }

    public string Serialize<T>(T obj)
    {
        var serializerSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            NullValueHandling = NullValueHandling.Ignore,
            Converters = new List<JsonConverter>
            {
                new StringEnumConverter { CamelCaseText = true }
            },
        };

        return JsonConvert.SerializeObject(obj, serializerSettings);
    }

    public string Serialize<T>(T obj, System.Type type)
    {
        // Unlike the overload above, this uses default settings: property names keep their
        // declared casing, nulls are written and enums stay numeric.
        var serializerSettings = new JsonSerializerSettings();
        return JsonConvert.SerializeObject(obj, type, serializerSettings);
    }
}
