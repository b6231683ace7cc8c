using System.Globalization;
using System.Text.Json;

namespace BriroRa.Core;

/// <summary>Defensive field reads for panel JSON. Values may arrive as strings, numbers or booleans.</summary>
public static class JsonFields
{
    /// <summary>
    /// A non-object or missing key gives default, whose kind is Undefined, so every reader after it
    /// falls to its empty case.
    /// </summary>
    public static JsonElement Field(this JsonElement value, string key)
        => value.ValueKind == JsonValueKind.Object && value.TryGetProperty(key, out JsonElement result) ? result : default;

    /// <summary>
    /// An empty key reads the element itself; false and null both give "", while true gives "1".
    /// </summary>
    public static string Str(this JsonElement value, string key = "")
    {
        if (key.Length > 0) value = value.Field(key);
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? "",
            JsonValueKind.Number => value.GetRawText(),
            JsonValueKind.True => "1",
            _ => ""
        };
    }

    /// <summary>
    /// Anything unparsable or missing is 0; a fractional number such as "1.5" also ends up as 0.
    /// </summary>
    public static long Num(this JsonElement value, string key = "") => long.TryParse(value.Str(key), NumberStyles.Any, CultureInfo.InvariantCulture, out long result) ? result : 0;

    public static IEnumerable<JsonElement> Items(this JsonElement value)
        => value.ValueKind == JsonValueKind.Array ? value.EnumerateArray() : default(JsonElement.ArrayEnumerator);

    /// <summary>A field that may be one string, a list of strings, or absent; for a list the first entry is used.</summary>
    public static string FirstImage(this JsonElement value, string key)
    {
        JsonElement field = value.Field(key);
        // An empty array gives default from FirstOrDefault, which then reads as "".
        return field.ValueKind == JsonValueKind.Array ? field.Items().FirstOrDefault().Str() : value.Str(key);
    }
}
