/*
 * Lets System.Text.Json read and write ILookup values, which it cannot handle on its own. The
 * factory accepts only the exact ILookup<,> interface type, not classes that implement it. It
 * builds a typed inner converter through reflection. That converter writes each group as a key
 * with its list of values and rebuilds the lookup from that list on read.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evrerel;

public class LookupConverter : JsonConverterFactory
{
    public override bool CanConvert(Type typeToConvert)
    {
        if (!typeToConvert.IsGenericType)
            return false;

        var genericType = typeToConvert.GetGenericTypeDefinition();
        return genericType == typeof(ILookup<,>);
    }

    public override JsonConverter? CreateConverter(Type typeToConvert, JsonSerializerOptions options)
    {
        var keyType = typeToConvert.GetGenericArguments()[0];
        var valueType = typeToConvert.GetGenericArguments()[1];

        var converterType = typeof(LookupConverterInner<,>).MakeGenericType(keyType, valueType);
        return (JsonConverter?)Activator.CreateInstance(converterType);
    }

    private class LookupConverterInner<TKey, TValue> : JsonConverter<ILookup<TKey, TValue>> where TKey : notnull
    {
        public override ILookup<TKey, TValue>? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Null)
                return null;

            var dtos = JsonSerializer.Deserialize<List<GroupDto>>(ref reader, options);
            if (dtos == null)
                return Enumerable.Empty<(TKey Key, TValue Value)>()
                    .ToLookup(x => x.Key, x => x.Value);

            // Groups are flattened into key/value pairs and regrouped, so a group written with an
            // empty values list brings back no key.
            return dtos
                .SelectMany(g => g.Values, (g, value) => new { g.Key, Value = value })
                .ToLookup(x => x.Key, x => x.Value);
        }

        public override void Write(Utf8JsonWriter writer, ILookup<TKey, TValue> value, JsonSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            // Under the service's camelCase options, a lookup {a:[1,2], b:[3]} is written as
            // [{"key":"a","values":[1,2]},{"key":"b","values":[3]}].
            var dtos = value.Select(g => new GroupDto(g.Key, g.ToList())).ToList();
            JsonSerializer.Serialize(writer, dtos, options);
        }

        private record GroupDto(TKey Key, List<TValue> Values);
    }
}
