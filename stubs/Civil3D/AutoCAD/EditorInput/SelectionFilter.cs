// Stand-in for the Civil 3D / AutoCAD .NET API: a selection filter over entity type (DXF name) and layer.
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.EditorInput;

/// <summary>
/// A list of typed values: type names (code 0) and layer names (code 8), comma separated with * and ? wildcards
/// and a leading ~ for "not", grouped by the operators &lt;and, &lt;or, &lt;xor and &lt;not (code -4). All entries
/// outside a group must match.
/// </summary>
public class SelectionFilter
{
    private readonly TypedValue[] _values;

    public SelectionFilter(TypedValue[] value) => _values = value ?? Array.Empty<TypedValue>();

    internal bool Matches(Entity entity)
    {
        var position = 0;
        return EvaluateGroup(entity, ref position, "and", null);
    }

    private bool EvaluateGroup(Entity entity, ref int position, string op, string? closing)
    {
        var results = new List<bool>();
        while (position < _values.Length)
        {
            var value = _values[position++];
            if (value.TypeCode == (int)DxfCode.Operator)
            {
                var text = Convert.ToString(value.Value)!.Trim().ToLowerInvariant();
                if (text.StartsWith('<'))
                {
                    var inner = text.Substring(1);
                    results.Add(EvaluateGroup(entity, ref position, inner, inner + ">"));
                    continue;
                }

                if (text == closing)
                {
                    break;
                }

                continue;
            }

            results.Add(MatchesValue(entity, value));
        }

        return op switch
        {
            "or" => results.Any(r => r),
            "xor" => results.Count(r => r) == 1,
            "not" => !results.All(r => r),
            _ => results.All(r => r)
        };
    }

    private static bool MatchesValue(Entity entity, TypedValue value)
    {
        var text = Convert.ToString(value.Value) ?? string.Empty;
        return value.TypeCode switch
        {
            (int)DxfCode.Start => MatchesPattern(entity.GetRXClass().DxfName, text),
            (int)DxfCode.LayerName => MatchesPattern(entity.Layer, text),
            _ => true
        };
    }

    private static bool MatchesPattern(string candidate, string patterns)
    {
        foreach (var raw in patterns.Split(','))
        {
            var pattern = raw.Trim();
            var negate = pattern.StartsWith('~');
            if (negate)
            {
                pattern = pattern.Substring(1);
            }

            var regex = "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
            if (Regex.IsMatch(candidate ?? string.Empty, regex, RegexOptions.IgnoreCase) != negate)
            {
                return true;
            }
        }

        return false;
    }
}
