/*
 * Carries the outcome of one processing step, tagged by ProcessType, with a result type, a value,
 * an error and two handle ids. The setters turn null into a default, so Value, Error and HandleId
 * never read back as null. The default for Value depends on ProcessType and comes from
 * GetDefaultValue.
 */
using EVMENIX.Civil3D.Common.Types;
using System;
using System.Collections.Generic;

namespace EVMENIX.Civil3D.Common.Dtos
{
    public class OperationResult
    {
        private ActionResultType _actionResultType;
        private object _value;
        private string _handleId;
        private string _error;
        private string _flagHandleId;
        public ProcessType ProcessType { get; set; }
        /// <summary>
        /// Gives null if ProcessType holds a number that is not defined in the enum.
        /// </summary>
        public string OperationType => Enum.GetName(typeof(ProcessType), ProcessType);
        public ActionResultType ActionResultType
        {
            get { return _actionResultType; }
            set { _actionResultType = value; }
        }
        /// <summary>
        /// Assigning null stores the default for the current ProcessType. Changing ProcessType
        /// afterwards does not replace a value already stored.
        /// </summary>
        public object Value
        {
            get { return _value ?? GetDefaultValue(); }
            set { _value = value ?? GetDefaultValue(); }
        }
        public string Error
        {
            get { return _error ?? string.Empty; }
            set { _error = value ?? string.Empty; }
        }
        public bool HasError => !string.IsNullOrEmpty(Error);
        public string HandleId
        {
            get { return _handleId ?? string.Empty; }
            set { _handleId = value ?? string.Empty; }
        }
        /// <summary>
        /// This getter does not coalesce as HandleId's does, but the constructor and the setter
        /// both store an empty string for null, so it still reads empty rather than null.
        /// </summary>
        public string FlagHandleId
        {
            get { return _flagHandleId; }
            set { _flagHandleId = value ?? string.Empty; }
        }

        public OperationResult(ProcessType type)
        {
            ProcessType = type;
            _actionResultType = ActionResultType.None;
            _value = GetDefaultValue();
            _handleId = string.Empty;
            _error = string.Empty;
            _flagHandleId = string.Empty;
        }

        /// <summary>
        /// Extensions default to two blank EdgeExtension entries and Elevations to two zeros.
        /// Splits and PiPoints give a boxed int 0, FeatureLines the string None, and any other type
        /// a bare object.
        /// </summary>
        private object GetDefaultValue()
        {
            switch (ProcessType)
            {
                case ProcessType.Splits:
                    return 0;
                case ProcessType.Extensions:
                    return new List<EdgeExtension>()
                    {
                        new EdgeExtension(),
                        new EdgeExtension()
                    };
                case ProcessType.Elevations:
                    return new List<double>()
                    {
                        0,
                        0
                    };
                case ProcessType.FeatureLines:
                    return "None";
                case ProcessType.PiPoints:
                    return 0;
                default:
                    return new object();
            }

        }
    }
}
