/*
 * Tracks four flags saying whether layers, surfaces, sites and corridors exist, and exposes them
 * to COM through IFeatureLinesValidity. Each property setter acts only when the value really
 * changes: it logs the old and new values, stores the new one, then raises
 * FeatureLinesRequirementsChange through OnFeatureLinesRequirementsValid. The constructor writes
 * the backing fields directly, so creating an instance logs but raises no event. Exceptions thrown
 * by event handlers are caught and logged there, so they never reach the code that set the
 * property. Every instance logs through the shared GradingFeatureLinesLogger.Instance.
 */
using EVMENIX.Civil3D.Common.Contracts;
using EVMENIX.Civil3D.Common.Loggers;

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace EVMENIX.Civil3D.Common.Dtos
{
    [Guid("CD0C33FD-465C-40AD-8C54-9F9BA30A36AB")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class FeatureLinesValidity : IFeatureLinesValidity
    {
        /// <summary>
        /// Backing fields, written directly only by the constructor; all later writes should go
        /// through the setters so the change is logged and the event fires.
        /// </summary>
        private bool _hasLayers;
        private bool _hasSurfaces;
        private bool _hasSites;
        private bool _hasCorridors;

        /// <summary>
        /// Indicates whether there are any layers existing
        /// </summary>
        public bool HasLayers
        {
            get => _hasLayers;
            set
            {
                // Assigning the current value does nothing: true to true is silent, while true to
                // false logs once and raises the event once.
                if (_hasLayers != value)
                {
                    // Logged before the assignment, so the message and OldValue still see the
                    // previous value.
                    _logger.LogOperation("FeatureLinesValidity_HasLayersChanged",$"HasLayers property changed from {_hasLayers} to {value}", new Dictionary<string, object>
                    {
                        ["OldValue"] = _hasLayers,
                        ["NewValue"] = value,
                        ["HasEventHandlers"] = FeatureLinesRequirementsChange != null
                    });
                    _hasLayers = value;
                    // Raised after the field is stored, so handlers that read HasLayers already
                    // see the new value.
                    OnFeatureLinesRequirementsValid(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Indicates whether there are any surfaces existing
        /// </summary>
        public bool HasSurfaces
        {
            get => _hasSurfaces;
            set
            {
                if (_hasSurfaces != value)
                {
                    // Same pattern as HasLayers: log with the old value first, then store, then
                    // raise.
                    _logger.LogOperation("FeatureLinesValidity_HasSurfacesChanged",$"HasSurfaces property changed from {_hasSurfaces} to {value}", new Dictionary<string, object>
                    {
                        ["OldValue"] = _hasSurfaces,
                        ["NewValue"] = value,
                        ["HasEventHandlers"] = FeatureLinesRequirementsChange != null
                    });
                    _hasSurfaces = value;
                    OnFeatureLinesRequirementsValid(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Indicates whether there are any sites existing
        /// </summary>
        public bool HasSites
        {
            get => _hasSites;
            set
            {
                if (_hasSites != value)
                {
                    _logger.LogOperation("FeatureLinesValidity_HasSitesChanged", $"HasSites property changed from {_hasSites} to {value}", new Dictionary<string, object>
                    {
                        ["OldValue"] = _hasSites,
                        ["NewValue"] = value,
                        ["HasEventHandlers"] = FeatureLinesRequirementsChange != null
                    });
                    _hasSites = value;
                    OnFeatureLinesRequirementsValid(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Indicates whether there are any corridors existing
        /// </summary>
        public bool HasCorridors
        {
            get => _hasCorridors;
            set
            {
                if (_hasCorridors != value)
                {
                    // HasCorridors changes raise the same event, even though corridors do not
                    // count toward the AllValid value logged in OnFeatureLinesRequirementsValid.
                    _logger.LogOperation("FeatureLinesValidity_HasCorridorsChanged",$"HasCorridors property changed from {_hasCorridors} to {value}", new Dictionary<string, object>
                    {
                        ["OldValue"] = _hasCorridors,
                        ["NewValue"] = value,
                        ["HasEventHandlers"] = FeatureLinesRequirementsChange != null
                    });
                    _hasCorridors = value;
                    OnFeatureLinesRequirementsValid(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Event that fires when feature lines requirements validity changes
        /// </summary>
        public event EventHandler? FeatureLinesRequirementsChange;

        /// <summary>
        /// Raises the feature lines requirements change event
        /// </summary>
        protected virtual void OnFeatureLinesRequirementsValid(EventArgs e)
        {
            // The try covers both the log call and the invocation, so a failure in either is
            // logged rather than thrown back to the property setter.
            try
            {
                // AllValid is computed as layers and surfaces and sites; corridors are logged on
                // their own and do not affect it.
                _logger.LogOperation("FeatureLinesValidity_RequirementsChanged", "Feature lines requirements validity changed", new Dictionary<string, object>
                {
                    ["HasLayers"] = _hasLayers,
                    ["HasSurfaces"] = _hasSurfaces,
                    ["HasSites"] = _hasSites,
                    ["HasCorridors"] = _hasCorridors,
                    ["HasEventHandlers"] = FeatureLinesRequirementsChange != null,
                    ["AllValid"] = _hasLayers && _hasSurfaces && _hasSites
                });

                // With no subscribers nothing is invoked. If one subscriber throws, the delegates
                // after it in the invocation list do not run.
                FeatureLinesRequirementsChange?.Invoke(this, e);
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, and the new flag value stays in place.
                _logger.LogError("FeatureLinesValidity_EventInvocationError", "Error invoking FeatureLinesRequirementsChange event", ex, new Dictionary<string, object>
                {
                    ["HasLayers"] = _hasLayers,
                    ["HasSurfaces"] = _hasSurfaces,
                    ["HasSites"] = _hasSites,
                    ["HasCorridors"] = _hasCorridors,
                    ["ExceptionType"] = ex.GetType().Name,
                    ["ExceptionMessage"] = ex.Message
                });
            }
        }

        /// <summary>
        /// Although declared after the members that use it, this field initializer runs before the
        /// constructor body, so _logger is set when the constructor first logs.
        /// </summary>
        private readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        /// <summary>
        /// Constructor for FeatureLinesValidity
        /// </summary>
        public FeatureLinesValidity(bool hasLayers, bool hasSurfaces, bool hasSites, bool hasCorridors)
        {
            _logger.LogOperation("FeatureLinesValidity_Constructor", "Creating new FeatureLinesValidity instance", new Dictionary<string, object>
            {
                ["InitialHasLayers"] = hasLayers,
                ["InitialHasSurfaces"] = hasSurfaces,
                ["InitialHasSites"] = hasSites,
                ["InitialHasCorridors"] = hasCorridors
            });

            // Assigned through the fields rather than the properties, so construction raises no
            // change logs and no FeatureLinesRequirementsChange event.
            _hasLayers = hasLayers;
            _hasSurfaces = hasSurfaces;
            _hasSites = hasSites;
            _hasCorridors = hasCorridors;

            _logger.LogOperation("FeatureLinesValidity_Initialized", "FeatureLinesValidity instance initialized successfully", null);
        }
    }
}
