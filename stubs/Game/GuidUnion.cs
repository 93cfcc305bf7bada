// Stand-in for the game's asset id: 128 bits kept as four ints, written as 32 lower-case hex
// digits (in JSON too), with the members the plug-in calls.
using System;
using System.Globalization;
using Newtonsoft.Json;

[JsonConverter(typeof(GUIDUnionConverter))]
public struct GUIDUnion : IEquatable<GUIDUnion>
{
    public int m_Value0;
    public int m_Value1;
    public int m_Value2;
    public int m_Value3;

    public GUIDUnion(int value0, int value1, int value2, int value3)
    {
        m_Value0 = value0;
        m_Value1 = value1;
        m_Value2 = value2;
        m_Value3 = value3;
    }

    public GUIDUnion(int[] values) : this(values[0], values[1], values[2], values[3]) { }

    /// <summary>From 32 hex digits; null or empty text gives the empty id, anything else throws.</summary>
    public GUIDUnion(string hex)
    {
        m_Value0 = m_Value1 = m_Value2 = m_Value3 = 0;
        if (string.IsNullOrEmpty(hex)) return;
        if (!IsValidString(hex)) throw new FormatException("not a GUID: " + hex);
        m_Value0 = Part(hex, 0);
        m_Value1 = Part(hex, 1);
        m_Value2 = Part(hex, 2);
        m_Value3 = Part(hex, 3);
    }

    private static int Part(string hex, int index) =>
        unchecked((int)uint.Parse(hex.Substring(index * 8, 8), NumberStyles.HexNumber, CultureInfo.InvariantCulture));

    public static GUIDUnion Empty() => new GUIDUnion(0, 0, 0, 0);

    public bool IsNull => m_Value0 == 0 && m_Value1 == 0 && m_Value2 == 0 && m_Value3 == 0;

    public static bool IsValidString(string text)
    {
        if (text == null || text.Length != 32) return false;
        foreach (char c in text)
            if (!Uri.IsHexDigit(c)) return false;
        return true;
    }

    public string AsHex() =>
        ((uint)m_Value0).ToString("x8") + ((uint)m_Value1).ToString("x8") + ((uint)m_Value2).ToString("x8") + ((uint)m_Value3).ToString("x8");

    public int[] AsIntArray() => new[] { m_Value0, m_Value1, m_Value2, m_Value3 };

    public static bool operator ==(GUIDUnion a, GUIDUnion b) => a.Equals(b);
    public static bool operator !=(GUIDUnion a, GUIDUnion b) => !a.Equals(b);
    public bool Equals(GUIDUnion other) =>
        m_Value0 == other.m_Value0 && m_Value1 == other.m_Value1 && m_Value2 == other.m_Value2 && m_Value3 == other.m_Value3;
    public override bool Equals(object obj) => obj is GUIDUnion other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(m_Value0, m_Value1, m_Value2, m_Value3);
    public override string ToString() => AsHex();
}

internal sealed class GUIDUnionConverter : JsonConverter<GUIDUnion>
{
    public override void WriteJson(JsonWriter writer, GUIDUnion value, JsonSerializer serializer) => writer.WriteValue(value.AsHex());

    public override GUIDUnion ReadJson(JsonReader reader, Type objectType, GUIDUnion existingValue, bool hasExistingValue, JsonSerializer serializer) =>
        new GUIDUnion(reader.Value as string);
}
