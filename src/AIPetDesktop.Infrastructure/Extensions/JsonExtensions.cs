/*
 * Converts between objects and JSON with System.Text.Json. ToJson serializes with the default
 * options, and JsonNodeToDictionary turns a JSON object into plain .NET values. For that it calls
 * ToPlainValue on each property, which recurses into nested objects and arrays.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AIPetDesktop.Infrastructure.Extensions
{
    public static class JsonExtensions
    {
        public static string ToJson(this object obj)
        {
            return JsonSerializer.Serialize(obj);
        }

        /// <summary>
        /// The properties of a JSON object as plain values: strings, bools, long or double
        /// numbers, null, nested dictionaries, and lists (List&lt;string&gt; when every item is a
        /// string).
        /// </summary>
        public static Dictionary<string, object?> JsonNodeToDictionary(this JsonNode node)
        {
            // AsObject throws when the node is not a JSON object, for example an array or a
            // number.
            return node.AsObject().ToDictionary(p => p.Key, p => ToPlainValue(p.Value));
        }

        private static object? ToPlainValue(JsonNode? node)
        {
            switch (node)
            {
                case null:
                    // A JSON null arrives here as a C# null node.
                    return null;
                case JsonObject obj:
                    return obj.JsonNodeToDictionary();
                case JsonArray array:
                    var items = array.Select(ToPlainValue).ToList();
                    // ["a","b"] gives a List<string>, while ["a",1] gives a List<object?> holding
                    // "a" and 1L. An empty array gives an empty List<string>, because All is true
                    // when there are no items.
                    return items.All(i => i is string) ? items.Cast<string>().ToList() : items;
                default:
                    var value = node.AsValue();
                    return node.GetValueKind() switch
                    {
                        JsonValueKind.String => value.GetValue<string>(),
                        JsonValueKind.True => true,
                        JsonValueKind.False => false,
                        JsonValueKind.Number => value.TryGetValue<long>(out var l) ? l : value.GetValue<double>(),
                        _ => null
                    };
            }
        }
    }
}
