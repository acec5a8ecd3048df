/*
 * Builds the English text for each pre-check defect message from layer names, handles, counts and
 * distances. All methods are static and keep no state. Two private helpers shape the shared parts:
 * FormatDistance turns numbers into invariant-culture text, and Describe turns layer names into
 * readable text. The boundary, overlap and road-spine rules each call the builder for their defect
 * kind and store the string as the defect's Message.
 */
using System.Globalization;

namespace EVMENIX.Civil3D.Common.Core.PreFileCheck.Rules;

/// <summary>
/// Single source for pre-check defect wording.
/// </summary>
public static class PreFileCheckDefectMessages
{
    /// <summary>
    /// Fixed three decimals: 1.23456 becomes "1.235" and 12 becomes "12.000".
    /// </summary>
    private const string DistanceFormat = "F3";

    /// <summary>Distances that round to zero at three decimals are shown in scientific notation so they stay measurable.</summary>
    private static string FormatDistance(double distance)
    {
        // Exact zero needs this early return. Without it, the rounding check below would also
        // catch zero and print "0.000E+00".
        if (distance == 0.0)
        {
            return "0";
        }

        // Values that round to 0.000 switch to scientific notation: 0.0004 gives "4.000E-04" and
        // -0.0002 gives "-2.000E-04", where F3 would show "0.000" or "-0.000".
        if (System.Math.Round(distance, 3) == 0.0)
        {
            return distance.ToString("0.000E+00", CultureInfo.InvariantCulture);
        }

        // Invariant culture keeps the decimal separator a period whatever the machine's locale is.
        return distance.ToString(DistanceFormat, CultureInfo.InvariantCulture);
    }

    public static string NakedNodeHang(
        string layerName,
        double distance,
        string partnerLayerName,
        string partnerHandle)
    {
        // A null or empty partner layer reads as "another element". Otherwise the name goes
        // through Describe, which is never empty.
        var partnerLayer = string.IsNullOrEmpty(partnerLayerName) ? "another element" : Describe(partnerLayerName);
        // The handle gets its leading space only when it exists, so a missing handle leaves no
        // double space before the period.
        var partnerHandleText = string.IsNullOrEmpty(partnerHandle) ? string.Empty : " " + partnerHandle;
        // Example: layer "Road_Edge", distance 0.25, partner "Curb", handle "1A2" gives "Open
        // endpoint on Road Edge is 0.250 from Curb 1A2. It is not topologically connected; ...".
        return "Open endpoint on " + Describe(layerName) + " is " + FormatDistance(distance) + " from " + partnerLayer
            + partnerHandleText + ". It is not topologically connected; verify the intended termination before grading.";
    }

    public static string NakedNodeNoPartner(string layerName, double searchDistance)
    {
        return "Open endpoint on " + Describe(layerName) + " has no nearby geometry within "
            + FormatDistance(searchDistance) + ". Verify the intended termination before grading.";
    }

    public static string DisconnectedSpine(int componentCount, int edgeCount)
    {
        // componentCount is the total number of sections, main spine included. edgeCount is the
        // size of the one section being reported, so the two numbers differ.
        return "Road centre line is split into " + componentCount.ToString(CultureInfo.InvariantCulture)
            + " disconnected sections; this section (" + edgeCount.ToString(CultureInfo.InvariantCulture)
            + " segments) is not connected to the main spine.";
    }

    public static string MissingRoadCenterLine()
    {
        return "No road centre line collected — the road spine cannot be verified.";
    }

    // --- Closed-boundary rings ------------------------------------------------

    public static string OpenBoundary(string layerName, double gapDistance)
    {
        // Example: layer "Limit_Of_Grade" with a 0.5 gap reads "Limit Of Grade is not a closed
        // boundary: ends are 0.500 apart."
        return Describe(layerName) + " is not a closed boundary: ends are " + FormatDistance(gapDistance) + " apart.";
    }

    public static string MissingBoundary(string layerName)
    {
        return "No " + Describe(layerName) + " collected — a closed boundary is required.";
    }

    public static string NotFeatureLineBoundary(string layerName)
    {
        return Describe(layerName) + " must be a closed Civil Feature Line — polylines are not accepted.";
    }

    public static string ZeroElevationBoundary(string layerName)
    {
        return Describe(layerName) + " Feature Line has zero elevation at one or more points.";
    }

    // --- Overlap / degenerate -------------------------------------------------

    public static string Overlap(double overlapLength, string layerA, string handleA, string layerB, string handleB)
    {
        // A null handle prints "?" and an empty handle prints nothing. An empty layer prints
        // "element" through Describe.
        return Describe(layerA) + " " + (handleA ?? "?") + " and " + Describe(layerB) + " " + (handleB ?? "?")
            + " share " + FormatDistance(overlapLength) + " of coincident geometry; remove or trim the duplicate span.";
    }

    public static string DegenerateEdge(string layerName, string handle, int? subIndex, int subCount, double segmentLength)
    {
        // The sub label appears only when subIndex is set and there is more than one sub-part. The
        // zero-based index is shown one-based: subIndex 0 with subCount 3 gives " · sub 1 of 3".
        var subText = subIndex != null && subCount > 1
            ? " · sub " + (subIndex.Value + 1).ToString(CultureInfo.InvariantCulture) + " of "
                + subCount.ToString(CultureInfo.InvariantCulture)
            : string.Empty;
        // The unit "ft" is fixed in the text and is not taken from the drawing.
        return Describe(layerName) + " " + (handle ?? "?") + subText + " contains a near-zero "
            + FormatDistance(segmentLength)
            + " ft segment. Review or remove this geometry sliver before grading.";
    }

    /// <summary>
    /// Turns a layer name into display text by replacing every underscore with a space. Null or
    /// empty names become "element", so messages never contain a blank subject.
    /// </summary>
    private static string Describe(string layerName)
    {
        if (string.IsNullOrEmpty(layerName))
        {
            return "element";
        }

        return layerName.Replace('_', ' ');
    }
}
