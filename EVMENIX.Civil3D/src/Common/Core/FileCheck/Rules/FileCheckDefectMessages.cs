/*
 * Builds the readable text of file-check defects. Distances are printed with three decimals in the
 * invariant culture, so 2.5 becomes "2.500" on any machine locale. Every layer name goes through
 * Describe, which turns underscores into spaces and prints "element" for a null or empty name.
 */
using System;
using System.Globalization;

namespace EVMENIX.Civil3D.Common.Core.FileCheck.Rules
{
  public static class FileCheckDefectMessages
  {
    /// <summary>
    /// Fixed-point format with three decimal places.
    /// </summary>
    private const string DistanceFormat = "F3";

    public static string NakedNodeHang(
      string layerName,
      double distance,
      string partnerLayerName,
      string partnerHandle)
    {
      // E.g. layer "Road_Edge", distance 0.1234, partner "Kerb_Line" and handle "ABC" give "Open
      // end on Road Edge: hangs 0.123 from Kerb Line ABC — …"; with no partner layer the text says
      // "another element", and the handle is added only when present.
      string partner = string.IsNullOrEmpty(partnerLayerName)
        ? "another element"
        : Describe(partnerLayerName);
      string handlePart = string.IsNullOrEmpty(partnerHandle) ? string.Empty : " " + partnerHandle;
      return $"Open end on {Describe(layerName)}: hangs {distance.ToString(DistanceFormat, CultureInfo.InvariantCulture)} from {partner}{handlePart} — this can leave the road open.";
    }

    public static string NakedNodeNoPartner(string layerName, double searchDistance)
    {
      return $"Open end on {Describe(layerName)}: nothing to connect to within {searchDistance.ToString(DistanceFormat, CultureInfo.InvariantCulture)} — this can leave the road open.";
    }

    /// <summary>
    /// componentCount is the total number of sections, and edgeCount is the number of segments in
    /// the one section being reported.
    /// </summary>
    public static string DisconnectedSpine(int componentCount, int edgeCount)
    {
      return $"Road centre line is split into {componentCount.ToString(CultureInfo.InvariantCulture)} disconnected sections; this section ({edgeCount.ToString(CultureInfo.InvariantCulture)} segments) is not connected to the main spine.";
    }

    public static string MissingRoadCenterLine()
    {
      return "No road centre line collected — the road spine cannot be verified.";
    }

    public static string OpenBoundary(string layerName, double gapDistance)
    {
      return $"{Describe(layerName)} is not a closed boundary: ends are {gapDistance.ToString(DistanceFormat, CultureInfo.InvariantCulture)} apart.";
    }

    public static string MissingBoundary(string layerName)
    {
      return $"No {Describe(layerName)} collected — a closed boundary is required.";
    }

    public static string NotFeatureLineBoundary(string layerName)
    {
      return $"{Describe(layerName)} must be a closed Civil Feature Line — polylines are not accepted.";
    }

    public static string ZeroElevationBoundary(string layerName)
    {
      return $"{Describe(layerName)} Feature Line has zero elevation at one or more points.";
    }

    public static string Overlap(
      double overlapLength,
      string layerA,
      string handleA,
      string layerB,
      string handleB)
    {
      // A null handle prints as "?", so the sentence keeps its shape.
      return $"Overlap of {overlapLength.ToString(DistanceFormat, CultureInfo.InvariantCulture)} between {Describe(layerA)} {handleA ?? "?"} and {Describe(layerB)} {handleB ?? "?"}.";
    }

    private static string Describe(string layerName)
    {
      // Only underscores change; casing and all other characters are kept.
      return string.IsNullOrEmpty(layerName) ? "element" : layerName.Replace('_', ' ');
    }
  }
}
