using System.Collections.Generic;
using EVMENIX.Civil3D.Common.Dtos;
using Newtonsoft.Json.Linq;

namespace EVMENIX.Civil3D.Common.Commands
{
    /// <summary>
    /// Reads closed rings from the page's lot-set polygon, which arrives untyped: a JSON array of
    /// [x, y(, z)] points (one ring), an array of such rings, an array of polygons (rings of
    /// rings), or an object holding such an array under "coordinates", "points" or "polygon".
    /// A JSON string is parsed first. Rings with fewer than three points are dropped and every
    /// ring is closed.
    /// </summary>
    public sealed class JArrayRingSource : IRingSource
    {
        private readonly object? _polygon;

        public JArrayRingSource(object? polygon)
        {
            _polygon = polygon;
        }

        public IReadOnlyList<IReadOnlyList<Point2dDto>> GetRings()
        {
            var rings = new List<IReadOnlyList<Point2dDto>>();
            JToken? token = ToToken(_polygon);
            if (token != null)
            {
                CollectRings(token, rings);
            }

            return rings;
        }

        private static JToken? ToToken(object? value)
        {
            switch (value)
            {
                case null:
                    return null;
                case JToken token:
                    return token;
                case string text:
                    try
                    {
                        return string.IsNullOrWhiteSpace(text) ? null : JToken.Parse(text);
                    }
                    catch (Newtonsoft.Json.JsonReaderException)
                    {
                        return null;
                    }
                default:
                    return JToken.FromObject(value);
            }
        }

        private static void CollectRings(JToken token, List<IReadOnlyList<Point2dDto>> rings)
        {
            if (token is JObject obj)
            {
                JToken? inner = obj["coordinates"] ?? obj["points"] ?? obj["polygon"];
                if (inner != null)
                {
                    CollectRings(inner, rings);
                }

                return;
            }

            if (token is not JArray array || array.Count == 0)
            {
                return;
            }

            if (IsPoint(array[0]))
            {
                AddRing(array, rings);
                return;
            }

            foreach (JToken child in array)
            {
                CollectRings(child, rings);
            }
        }

        /// <summary>
        /// A point is an array of at least two numbers, or an object with x and y.
        /// </summary>
        private static bool IsPoint(JToken token)
        {
            if (token is JArray values)
            {
                return values.Count >= 2 && IsNumber(values[0]) && IsNumber(values[1]);
            }

            return token is JObject obj && IsNumber(Get(obj, "x")) && IsNumber(Get(obj, "y"));
        }

        private static void AddRing(JArray points, List<IReadOnlyList<Point2dDto>> rings)
        {
            var ring = new List<Point2dDto>();
            foreach (JToken point in points)
            {
                if (point is JArray values && values.Count >= 2 && IsNumber(values[0]) && IsNumber(values[1]))
                {
                    ring.Add(new Point2dDto { X = values[0].Value<double>(), Y = values[1].Value<double>() });
                }
                else if (point is JObject obj && IsNumber(Get(obj, "x")) && IsNumber(Get(obj, "y")))
                {
                    ring.Add(new Point2dDto { X = Get(obj, "x")!.Value<double>(), Y = Get(obj, "y")!.Value<double>() });
                }
            }

            if (ring.Count < 3)
            {
                return;
            }

            Point2dDto first = ring[0];
            Point2dDto last = ring[ring.Count - 1];
            if (first.X != last.X || first.Y != last.Y)
            {
                ring.Add(new Point2dDto { X = first.X, Y = first.Y });
            }

            if (ring.Count >= 4)
            {
                rings.Add(ring);
            }
        }

        private static JToken? Get(JObject obj, string name)
        {
            return obj.GetValue(name, System.StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsNumber(JToken? token)
        {
            return token != null && (token.Type == JTokenType.Float || token.Type == JTokenType.Integer);
        }
    }
}
