using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DradeRa.Contracts;

/// <summary>Protocol JSON serializer settings. Both ends MUST use these settings — they define the
/// on-the-wire shape (camelCase, nulls omitted).</summary>
public static class WorkerJson
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static string Write<T>(T value) => JsonSerializer.Serialize(value, Options);

    /// <summary>Returns default(T) for null/blank input and for malformed JSON in a message line.</summary>
    public static T? Read<T>(string? line)
    {
        if (line is null || string.IsNullOrWhiteSpace(line))
        {
            return default;
        }

        try
        {
            // A line holding the JSON literal null also yields default.
            return JsonSerializer.Deserialize<T>(line, Options);
        }
        catch (JsonException)
        {
            return default;
        }
    }
}
