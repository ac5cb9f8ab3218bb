/*
 * The small JSON reader behind the cue map: System.Text.Json parses the document, and the result
 * is copied into a JsonValue tree that keeps object members in file order.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace SelroTra.EquipmentTimers.Audio;

public static class MiniJson
{
    /// <summary>
    /// False with a reason for an empty or unreadable document; otherwise the parsed root.
    /// </summary>
    public static bool TryParse(string? json, out JsonValue root, out string error)
    {
        root = null;
        if (string.IsNullOrWhiteSpace(json))
        {
            error = "the document is empty.";
            return false;
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            root = JsonValue.From(document.RootElement);
            error = null;
            return true;
        }
        catch (JsonException ex)
        {
            error = "invalid JSON: " + ex.Message;
            return false;
        }
    }
}

/// <summary>One parsed JSON value.</summary>
public sealed class JsonValue
{
    private readonly string _string;
    private readonly double _number;
    private readonly List<KeyValuePair<string, JsonValue>> _members = new();

    private JsonValue(JsonKind kind, string text = null, double number = 0)
    {
        Kind = kind;
        _string = text;
        _number = number;
    }

    public JsonKind Kind { get; }

    /// <summary>An object's members in file order; empty for every other kind.</summary>
    public IReadOnlyList<KeyValuePair<string, JsonValue>> Members => _members;

    /// <summary>The member named key; when a key repeats, the last one wins.</summary>
    public bool TryGet(string key, out JsonValue value)
    {
        value = null;
        for (int i = _members.Count - 1; i >= 0; i--)
        {
            if (_members[i].Key == key)
            {
                value = _members[i].Value;
                return true;
            }
        }

        return false;
    }

    /// <summary>The text of a string value; null for every other kind.</summary>
    public string AsString() => Kind == JsonKind.String ? _string : null;

    public bool TryAsDouble(out double value)
    {
        value = Kind == JsonKind.Number ? _number : 0;
        return Kind == JsonKind.Number;
    }

    internal static JsonValue From(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                var node = new JsonValue(JsonKind.Object);
                foreach (JsonProperty property in element.EnumerateObject())
                {
                    node._members.Add(new KeyValuePair<string, JsonValue>(property.Name, From(property.Value)));
                }
                return node;
            case JsonValueKind.Array:
                return new JsonValue(JsonKind.Array);
            case JsonValueKind.String:
                return new JsonValue(JsonKind.String, element.GetString());
            case JsonValueKind.Number:
                return new JsonValue(JsonKind.Number, number: element.GetDouble());
            case JsonValueKind.True:
            case JsonValueKind.False:
                return new JsonValue(JsonKind.Bool);
            default:
                return new JsonValue(JsonKind.Null);
        }
    }
}
