using System;

namespace EVMENIX.Civil3D.Common.Handlers
{
	/// <summary>
	/// Pure, AutoCAD-free conventions for resolving node elevations when the elevation
	/// field or the point's Z is incomplete.
	/// </summary>
	internal static class ElevationResolutionPolicy
	{
		/// <summary>
		/// Elevation magnitudes at or below this value are treated as "unset".
		/// </summary>
		internal const double ElevationTolerance = 0.001;

		internal static bool HasResolvedElevation(double elevation)
		{
			// NaN and infinities are never usable, whatever their magnitude.
			if (double.IsNaN(elevation) || double.IsInfinity(elevation))
			{
				return false;
			}

			// An elevation of exactly zero counts as unset, so nodes genuinely at datum 0 (within
			// ±0.001) are treated as missing.
			return Math.Abs(elevation) > ElevationTolerance;
		}

		/// <summary>
		/// Prefers an explicit elevation field, falling back to the point's Z. Returns
		/// <c>true</c> only when a usable elevation was found.
		/// </summary>
		internal static bool TryResolveElevation(double elevation, double z, out double resolved)
		{
			// The explicit field wins over Z when both are usable, e.g. elevation 12.5 and Z 10.0
			// resolve to 12.5.
			if (HasResolvedElevation(elevation))
			{
				resolved = elevation;
				return true;
			}

			if (HasResolvedElevation(z))
			{
				resolved = z;
				return true;
			}

			resolved = 0;
			return false;
		}
	}

	/// <summary>
	/// Applies <see cref="ElevationResolutionPolicy"/> to <see cref="NodeWrapper"/> instances.
	/// </summary>
	internal static class NodeElevationResolver
	{
		internal static bool TryGetResolvedElevation(NodeWrapper? node, out double elevation)
		{
			elevation = 0;
			if (node == null)
			{
				return false;
			}

			// A missing position gives Z of 0, which the policy rejects, so only the explicit
			// elevation can resolve.
			var z = node.OriginalPosition?.Z ?? 0;
			return ElevationResolutionPolicy.TryResolveElevation(node.Elevation, z, out elevation);
		}

		/// <summary>
		/// Mirrors a resolved elevation onto both the public <see cref="NodeWrapper.Elevation"/>
		/// property and the underlying original position, so both read the same value.
		/// </summary>
		internal static bool TryNormalizeNode(NodeWrapper? node)
		{
			if (!TryGetResolvedElevation(node, out var resolved))
			{
				return false;
			}

			// Non-null is guaranteed because TryGetResolvedElevation returns false for a null
			// node.
			node!.Elevation = resolved;
			if (node.OriginalPosition != null)
			{
				node.OriginalPosition.Z = resolved;
			}

			return true;
		}

		/// <summary>
		/// Fills in a missing <see cref="NodeWrapper.Elevation"/> from the node's original Z
		/// position. Returns <c>true</c> when a fallback was applied.
		/// </summary>
		internal static bool FillMissingElevationFromZ(NodeWrapper? node)
		{
			// Unlike TryNormalizeNode, this never writes Z and leaves an already usable elevation
			// untouched.
			if (node?.OriginalPosition == null)
			{
				return false;
			}

			if (ElevationResolutionPolicy.HasResolvedElevation(node.Elevation))
			{
				return false;
			}

			if (!ElevationResolutionPolicy.HasResolvedElevation(node.OriginalPosition.Z))
			{
				return false;
			}

			node.Elevation = node.OriginalPosition.Z;
			return true;
		}
	}
}
