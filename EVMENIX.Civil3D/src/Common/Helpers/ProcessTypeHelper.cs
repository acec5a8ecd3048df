using System.Collections.Generic;
using System.Linq;
using EVMENIX.Civil3D.Common.Types;

namespace EVMENIX.Civil3D.Common.Helpers
{
    /// <summary>
    /// Names, order and dimension (2D or 3D) of the grading steps. The checks run in the order
    /// nodes, overlaps, feature lines, extensions and elevations, then grading; each process type
    /// of a check command belongs to one of these checks.
    /// </summary>
    public class ProcessTypeHelper
    {
        private const string LineWork3DCommandName = "3DLINEWORK ";
        private const string GradingCommandName = "LOTZONEGRADING ";
        private const string CheckOverlapsCommandName = "CHECK_OVERLAPS ";
        private const string CheckFeatureLinesCommandName = "CHECK_FEATURE_LINES ";
        private const string CheckExtensionsElevationsCommandName = "CHECK_EXTENSIONS_ELEVATIONS ";

        private static readonly ProcessType[] CheckExecutionOrder =
        {
            ProcessType.Nodes,
            ProcessType.Overlaps,
            ProcessType.FeatureLines,
            ProcessType.Extensions,
            ProcessType.Grading
        };

        /// <summary>
        /// The checks in the order they run, grading last.
        /// </summary>
        public static ProcessType[] GetCheckProcessTypesInExecutionOrder()
        {
            return CheckExecutionOrder.ToArray();
        }

        /// <summary>
        /// The checks the given process types belong to, once each, in execution order; all
        /// checks when no types are given.
        /// </summary>
        public static ProcessType[] GetCheckProcessTypesInOrder(IEnumerable<ProcessType>? processTypes = null)
        {
            if (processTypes == null)
            {
                return GetCheckProcessTypesInExecutionOrder();
            }

            var checks = new HashSet<ProcessType>(processTypes
                .Select(ToCheck)
                .Where(check => check.HasValue)
                .Select(check => check!.Value));
            return CheckExecutionOrder.Where(checks.Contains).ToArray();
        }

        /// <summary>
        /// Position of the process type's check in the execution order, from 1; 0 for a type
        /// that belongs to no check (for example the 2D and 3D line work).
        /// </summary>
        public static int GetCheckExecutionOrder(ProcessType processType)
        {
            var check = ToCheck(processType);
            return check.HasValue ? System.Array.IndexOf(CheckExecutionOrder, check.Value) + 1 : 0;
        }

        /// <summary>
        /// The typed command (with the trailing space that submits it) of the process type's
        /// check; null for a type that belongs to no check.
        /// </summary>
        public static string? GetCheckCommandName(ProcessType processType)
        {
            switch (ToCheck(processType))
            {
                case ProcessType.Nodes:
                    return CheckNodesCommand.Parameter;
                case ProcessType.Overlaps:
                    return CheckOverlapsCommandName;
                case ProcessType.FeatureLines:
                    return CheckFeatureLinesCommandName;
                case ProcessType.Extensions:
                    return CheckExtensionsElevationsCommandName;
                case ProcessType.Grading:
                    return GradingCommandName;
                default:
                    return null;
            }
        }

        public static string GetCheckDisplayName(ProcessType processType)
        {
            switch (ToCheck(processType))
            {
                case ProcessType.Nodes:
                    return CheckNodesCommand.Title;
                case ProcessType.Overlaps:
                    return "Check Overlaps";
                case ProcessType.FeatureLines:
                    return "Check Feature Lines";
                case ProcessType.Extensions:
                    return "Check Extensions & Elevations";
                case ProcessType.Grading:
                    return "Lot & Zone Grading";
                default:
                    return processType.ToString();
            }
        }

        /// <summary>
        /// The typed command of a line-work step (2D, 3D or grading), with its trailing space.
        /// </summary>
        public static string? GetLineWorkCommandName(ProcessType processType)
        {
            switch (processType)
            {
                case ProcessType.LineWork2D:
                    return GradingFeatureLines2DWorkCommand.Parameter;
                case ProcessType.LineWork3D:
                    return LineWork3DCommandName;
                case ProcessType.Grading:
                    return GradingCommandName;
                default:
                    return null;
            }
        }

        public static string GetLineWorkDisplayName(ProcessType processType)
        {
            switch (processType)
            {
                case ProcessType.LineWork2D:
                    return GradingFeatureLines2DWorkCommand.Title;
                case ProcessType.LineWork3D:
                    return "3D Checks";
                case ProcessType.Grading:
                    return "Lot & Zone Grading";
                default:
                    return processType.ToString();
            }
        }

        /// <summary>
        /// True for steps that need elevations or surfaces: the 3D line work, extensions,
        /// elevations and grading.
        /// </summary>
        public static bool Is3D(ProcessType processType)
        {
            return processType == ProcessType.LineWork3D
                || processType == ProcessType.Extensions
                || processType == ProcessType.Elevations
                || processType == ProcessType.Grading;
        }

        /// <summary>
        /// True for steps that work on plan geometry only.
        /// </summary>
        public static bool Is2D(ProcessType processType)
        {
            return processType != ProcessType.All && !Is3D(processType);
        }

        private static ProcessType? ToCheck(ProcessType processType)
        {
            switch (processType)
            {
                case ProcessType.Nodes:
                    return ProcessType.Nodes;
                case ProcessType.Overlaps:
                case ProcessType.RightOfWaysOverlaps:
                    return ProcessType.Overlaps;
                case ProcessType.FeatureLines:
                case ProcessType.Site:
                case ProcessType.PiPoints:
                    return ProcessType.FeatureLines;
                case ProcessType.Extensions:
                case ProcessType.Elevations:
                    return ProcessType.Extensions;
                case ProcessType.Grading:
                    return ProcessType.Grading;
                default:
                    return null;
            }
        }
    }
}
