/*
 * Turns span text such as "3×30+25" into span lengths 30, 30, 30, 25. Every multiplication sign
 * becomes 'x', tokens are split on plus signs, commas, the enumeration comma and spaces, and a
 * count-x-length token expands into repeated lengths.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace AutoBeam.Cad;

public static class SpanParser
{
    public static IReadOnlyList<double> Parse(string text)
    {
        var result = new List<double>();
        // Both uppercase X and the full-width asterisk are folded to 'x' before splitting, so
        // "2X20" and "2＊20" read the same as "2x20".
        var tokens = text.Replace('×', 'x').Replace('X', 'x').Replace('*', 'x').Replace('＊', 'x')
            .Split(new[] { '+', '，', ',', '、', ' ' }, StringSplitOptions.RemoveEmptyEntries);

        foreach (var raw in tokens)
        {
            var token = raw.Trim().ToLowerInvariant();
            var multi = token.Split('x');
            // A token with more than one 'x', or a count that is not an integer, falls through to
            // the plain number check and is dropped if that fails too.
            if (multi.Length == 2 &&
                int.TryParse(multi[0], out var count) &&
                double.TryParse(multi[1], NumberStyles.Any, CultureInfo.InvariantCulture, out var multiSpan))
            {
                // A zero or negative count adds nothing, yet the token is still consumed by the
                // continue.
                for (var i = 0; i < count; i++)
                    result.Add(multiSpan);
                continue;
            }

            if (double.TryParse(token, NumberStyles.Any, CultureInfo.InvariantCulture, out var span))
                result.Add(span);
        }

        return result;
    }
}
