using System;

namespace EVMENIX.Civil3D.Common.Commands
{
    /// <summary>
    /// Resolves the drawing styles an export needs through the surface gateway: the surface style
    /// always, the label and marker styles only for the label kinds the settings turn on.
    /// </summary>
    public static class StyleResolver
    {
        /// <summary>
        /// Stops at the first style that cannot be ensured (an exception or a null handle) and
        /// reports its kind in <see cref="StyleSet.Failure"/>.
        /// </summary>
        public static StyleSet Resolve(ISurfaceGateway gateway, StyleNames names, LabelSettings settings, ISurfaceLogger log)
        {
            bool spot = settings?.SurfaceElevationPoints == true;
            bool drainage = settings?.DrainageLabels == true;
            bool slope = settings?.SurfaceSlopeLabels == true;

            if (!TryEnsure(gateway, names?.Surface, StyleKind.Surface, true, log, out StyleHandle surface))
            {
                return new StyleSet { Failure = StyleKind.Surface };
            }

            // Spot labels need their marker; drainage labels are spot labels with the drainage
            // marker, so both need the spot label style too.
            if (!TryEnsure(gateway, names?.SpotLabel, StyleKind.SpotElevationLabel, spot || drainage, log, out StyleHandle spotLabel))
            {
                return new StyleSet { Surface = surface, Failure = StyleKind.SpotElevationLabel };
            }

            if (!TryEnsure(gateway, names?.Marker, StyleKind.SpotElevationMarker, spot, log, out StyleHandle marker))
            {
                return new StyleSet { Surface = surface, SpotLabel = spotLabel, Failure = StyleKind.SpotElevationMarker };
            }

            if (!TryEnsure(gateway, names?.DrainageMarker, StyleKind.DrainageElevationMarker, drainage, log, out StyleHandle drainageMarker))
            {
                return new StyleSet { Surface = surface, SpotLabel = spotLabel, Marker = marker, Failure = StyleKind.DrainageElevationMarker };
            }

            if (!TryEnsure(gateway, names?.SlopeLabel, StyleKind.SlopeLabel, slope, log, out StyleHandle slopeLabel))
            {
                return new StyleSet { Surface = surface, SpotLabel = spotLabel, Marker = marker, DrainageMarker = drainageMarker, Failure = StyleKind.SlopeLabel };
            }

            return new StyleSet
            {
                Surface = surface,
                SpotLabel = spotLabel,
                Marker = marker,
                DrainageMarker = drainageMarker,
                SlopeLabel = slopeLabel
            };
        }

        private static bool TryEnsure(ISurfaceGateway gateway, string? name, StyleKind kind, bool needed, ISurfaceLogger log, out StyleHandle handle)
        {
            handle = StyleHandle.Null;
            if (!needed)
            {
                return true;
            }

            try
            {
                handle = gateway.EnsureStyle(name, kind);
            }
            catch (Exception ex)
            {
                log?.Info($"\nStyle resolution failed for {kind} '{name}': {ex.Message}");
                return false;
            }

            if (handle.IsNull)
            {
                log?.Info($"\nStyle resolution returned no style for {kind} '{name}'.");
                return false;
            }

            return true;
        }
    }
}
