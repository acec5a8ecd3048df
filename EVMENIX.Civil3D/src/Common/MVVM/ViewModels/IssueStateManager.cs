using System;
using System.Collections.Generic;
using System.Linq;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Dtos;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels
{
    /// <summary>
    /// In-memory store for grading feature line issues of the review.
    /// Issues are tracked by a unique key combining LineId, FlagId, and IssueType.
    /// </summary>
    public class IssueStateManager
    {
        #region Fields

        private readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;
        private readonly Dictionary<IssueKey, IssueState> _issues = new();
        /// <summary>
        /// Issue numbers start at 1 and advance only when a new key is created. An updated issue
        /// keeps its number, and numbering restarts only after ClearAllIssues.
        /// </summary>
        private int _nextIssueNumber = 1;

        #endregion

        #region Events

        /// <summary>
        /// Fired when an issue's state changes (status, selection, or property changes)
        /// Subscribers can update other services (markers, viewmodels) without polling
        /// </summary>
        public event EventHandler<IssueStateChangedEventArgs>? IssueStateChanged;

        #endregion

        #region Issue Management Methods

        /// <summary>
        /// Add or update an issue in the store.
        /// If an issue with the same key already exists, it will be updated.
        /// Otherwise, a new issue is created.
        /// Fires IssueStateChanged event for real-time UI updates.
        /// </summary>
        public string AddOrUpdateIssue(string lineId, string flagId, string issueType, string description, string content)
        {
            return AddOrUpdateIssue(lineId, flagId, issueType, description, content, null);
        }

        /// <summary>
        /// Adds or updates an issue with extra data: "Distance" (double) and "GradingErrorType"
        /// are taken over into the issue; other keys are ignored. Returns the issue number.
        /// </summary>
        public string AddOrUpdateIssue(string lineId, string flagId, string issueType, string description, string content, IDictionary<string, object>? additionalData)
        {
            // The key normalises null parts to empty strings, so a null and an empty id address
            // the same issue.
            var key = new IssueKey(lineId, flagId, issueType);

            // An existing issue goes back to Active whatever its earlier status, so re-adding a
            // resolved or deleted issue reopens it.
            if (_issues.TryGetValue(key, out var existing))
            {
                // Update existing issue
                var oldStatus = existing.Status;
                existing.Status = IssueStatus.Active;
                existing.Description = description;
                existing.Content = content;
                existing.ApplyAdditionalData(additionalData);
                // Keep same issue number for consistency  

                // Fire event for real-time updates
                FireStateChanged(key, oldStatus, IssueStatus.Active, "Updated");

                return existing.IssueNumber;
            }
            else
            {
                // Create new issue
                var issueNumber = _nextIssueNumber.ToString();
                // The number is read before the increment, so with the counter at 3 this issue
                // gets "3" and the next new one gets "4".
                _issues[key] = new IssueState
                {
                    Key = key,
                    IssueNumber = issueNumber,
                    Status = IssueStatus.Active,
                    Description = description,
                    Content = content,
                    CreatedAt = DateTime.Now
                };
                _issues[key].ApplyAdditionalData(additionalData);
                _nextIssueNumber++;

                // Fire event for real-time updates
                FireStateChanged(key, IssueStatus.Active, IssueStatus.Active, "Created");

                // The Created event reports Active as both the old and the new status, because
                // there was no prior state.
                return issueNumber;
            }
        }

        /// <summary>
        /// Resolve an issue by marking it as resolved.
        /// Also tries to find by FlagId if exact LineId match fails (handles line splits).
        /// </summary>
        public bool ResolveIssue(string lineId, string flagId, string issueType, string? resolutionMethod = null)
        {
            // Lookup order is an exact key match, then the same LineId and IssueType with any
            // FlagId, then the same FlagId and IssueType with any LineId. When several records
            // match a fallback, FirstOrDefault takes the first one in dictionary enumeration
            // order.
            var key = new IssueKey(lineId, flagId, issueType);

            // First try exact match with the provided lineId
            if (!_issues.TryGetValue(key, out var record))
            {
                // If exact match fails, try to find by LineId first (for edge updates)
                var recordByLineId = _issues.Values.FirstOrDefault(r => 
                    r.Key.LineId == lineId && r.Key.IssueType == issueType);

                if (recordByLineId != null)
                {
                    record = recordByLineId;
                    // Save the old key for event firing
                    key = record.Key;

                    // Update the key for future lookups
                    record.Key = new IssueKey(lineId, flagId, issueType);
                }
                else
                {
                    // Fallback: try to find by FlagId if exact lineId match fails
                    // This handles cases where the line was split and got a new LineId
                    var recordByFlagId = _issues.Values.FirstOrDefault(r => 
                        r.Key.FlagId == flagId && r.Key.IssueType == issueType);

                    if (recordByFlagId == null)
                        return false;  // Issue doesn't exist

                    // Found by flag ID - use the existing record but update the key
                    record = recordByFlagId;
                    key = record.Key;
                    
                    // Update the key to the new LineId for future lookups
                    record.Key = new IssueKey(lineId, flagId, issueType);
                }

                // The store is re-keyed with the record, as RestoreIssue does, so the issue is
                // not kept under its old key as well.
                _issues.Remove(key);
                _issues[record.Key] = record;
            }

            // No status check is done, so an issue that is already Resolved or Deleted is marked
            // Resolved again and still raises an event.
            var oldStatus = record.Status;
            record.Status = IssueStatus.Resolved;

            // Fire event for real-time updates
            FireStateChanged(key, oldStatus, IssueStatus.Resolved, resolutionMethod ?? "Resolved");

            return true;
        }

        /// <summary>
        /// Resolves the active issue that carries this flag, whatever its line or type. Returns
        /// false when no active issue has the flag.
        /// </summary>
        public bool ResolveActiveIssueByFlagId(string flagId, string? resolutionMethod = null)
        {
            if (string.IsNullOrEmpty(flagId))
                return false;

            var record = _issues.Values.FirstOrDefault(r =>
                r.Status == IssueStatus.Active && r.Key.FlagId == flagId);
            if (record == null)
                return false;

            var oldStatus = record.Status;
            record.Status = IssueStatus.Resolved;
            FireStateChanged(record.Key, oldStatus, IssueStatus.Resolved, resolutionMethod ?? "Resolved");
            return true;
        }

        /// <summary>
        /// Records the state of the fix command run for an issue ("Processing", "Success",
        /// "Error"...). Without an explicit success flag, success means the status "Success". The
        /// issue is looked up by its key, then by flag and type. No state
        /// change event is raised; callers refresh the view themselves. Returns false when no issue
        /// matches.
        /// </summary>
        public bool UpdateCommandStatus(string lineId, string flagId, string issueType, string commandStatus, bool? commandSuccess = null, string? errorMessage = null)
        {
            var key = new IssueKey(lineId, flagId, issueType);
            if (!_issues.TryGetValue(key, out var record))
            {
                // The flag is unique per issue, so a line id changed by a split still finds it.
                record = _issues.Values.FirstOrDefault(r =>
                    !string.IsNullOrEmpty(key.FlagId) && r.Key.FlagId == key.FlagId && r.Key.IssueType == key.IssueType);
            }

            if (record == null)
                return false;

            record.CommandStatus = commandStatus ?? "None";
            record.CommandSuccess = commandSuccess ?? string.Equals(commandStatus, "Success", StringComparison.OrdinalIgnoreCase);
            record.CommandErrorMessage = errorMessage;
            return true;
        }

        /// <summary>
        /// Delete an issue (mark for deletion, flags will be removed from model).
        /// Also tries to find by FlagId if exact LineId match fails (handles line splits).
        /// </summary>
        public bool DeleteIssue(string lineId, string flagId, string issueType)
        {
            // Unlike ResolveIssue, there is no LineId-only fallback here. A miss on the exact key
            // falls straight back to FlagId and IssueType.
            var key = new IssueKey(lineId, flagId, issueType);

            // First try exact match with the provided lineId
            if (!_issues.TryGetValue(key, out var record))
            {
                // Fallback: try to find by FlagId if exact lineId match fails
                // This handles cases where the line was split and got a new LineId
                var existingRecord = _issues.Values.FirstOrDefault(r => 
                    r.Key.FlagId == flagId && r.Key.IssueType == issueType);

                if (existingRecord == null)
                    return false;  // Issue doesn't exist

                // Found by flag ID - use the existing record but update the key
                record = existingRecord;
                key = record.Key;
                
                // Update the key to the new LineId for future lookups
                record.Key = new IssueKey(lineId, flagId, issueType);
                _issues.Remove(key);
                _issues[record.Key] = record;
            }

            // Active and Resolved issues alike become Deleted; the earlier status is only passed
            // on in the event.
            var oldStatus = record.Status;
            record.Status = IssueStatus.Deleted;

            // Fire event for real-time updates
            FireStateChanged(key, oldStatus, IssueStatus.Deleted, "Flag deleted");

            return true;
        }

        /// <summary>
        /// Restore an issue to Active status
        /// </summary>
        public bool RestoreIssue(string lineId, string flagId, string issueType)
        {
            var key = new IssueKey(lineId, flagId, issueType);

            // First try exact match with the provided lineId
            if (!_issues.TryGetValue(key, out var record))
            {
                // Fallback: try to find by FlagId if exact lineId match fails
                // This handles cases where the line was split and got a new LineId
                var existingRecord = _issues.Values.FirstOrDefault(r =>
                    r.Key.FlagId == flagId && r.Key.IssueType == issueType);

                if (existingRecord != null)
                {
                    _logger.LogOperation("IssueStateManager.RestoreIssue", "Found issue by FlagId fallback - updating LineId", new Dictionary<string, object>
                    {
                        ["OriginalLineId"] = existingRecord.Key.LineId,
                        ["NewLineId"] = lineId,
                        ["FlagId"] = flagId,
                        ["IssueType"] = issueType
                    });

                    // Found by flag ID - use the existing record but update the key
                    record = existingRecord;
                    // The old key is kept so that the record can be removed from the dictionary
                    // under the key it was stored with.
                    key = record.Key; // Save the old key for event firing

                    // Update the key to the new LineId for future lookups
                    record.Key = new IssueKey(lineId, flagId, issueType);

                    // Update the dictionary with the new key
                    _issues.Remove(key);
                    // The record is re-inserted under its new key. If another record already had
                    // that key, the indexer replaces it with this one.
                    _issues[record.Key] = record;
                }
                else
                {
                    _logger.LogOperation("IssueStateManager.RestoreIssue", "No matching issue found for restoration", new Dictionary<string, object>
                    {
                        ["LineId"] = lineId,
                        ["FlagId"] = flagId,
                        ["IssueType"] = issueType
                    });
                    return false; // Issue doesn't exist
                }
            }

            // Allow restoration for both resolved and deleted issues
            if (record.Status != IssueStatus.Resolved && record.Status != IssueStatus.Deleted)
            {
                // Only Resolved and Deleted issues can be restored. An Active issue is reported
                // and left unchanged.
                _logger.LogOperation("IssueStateManager.RestoreIssue", "Issue is not in a restorable state", new Dictionary<string, object>
                {
                    ["IssueNumber"] = record.IssueNumber,
                    ["CurrentStatus"] = record.Status.ToString(),
                    ["FlagId"] = flagId,
                    ["IssueType"] = issueType
                });
                return false;
            }

            // Restoring sets Active rather than the Restored enum value. This event reports the
            // new key, whereas Resolve and Delete report the old one.
            var oldStatus = record.Status;
            record.Status = IssueStatus.Active;

            _logger.LogOperation("IssueStateManager.RestoreIssue", "Successfully restored specific issue", new Dictionary<string, object>
            {
                ["IssueNumber"] = record.IssueNumber,
                ["OldStatus"] = oldStatus.ToString(),
                ["NewStatus"] = record.Status.ToString(),
                ["FlagId"] = flagId,
                ["IssueType"] = issueType
            });

            // Fire domain-specific restoration event
            FireStateChanged(record.Key, oldStatus, IssueStatus.Active, "Specific issue restored via undo");

            return true;
        }

        /// <summary>
        /// Get all Active issues as GradingElementPreparationStatus objects for table display.
        /// </summary>
        public List<GradingElementPreparationStatus> GetActiveIssues()
        {
            // Issue numbers are sorted as integers, so "2" comes before "10". A number that does
            // not parse is sorted last.
            return _issues.Values
                .Where(r => r.Status == IssueStatus.Active)
                .OrderBy(r => int.TryParse(r.IssueNumber, out var num) ? num : int.MaxValue)
                .Select(ToGradingElementPreparationStatus)
                .ToList();
        }

        /// <summary>
        /// Get all Resolved issues as LotLineSuccessfulOperation objects for table display.
        /// </summary>
        public List<LotLineSuccessfulOperation> GetResolvedIssues()
        {
            return _issues.Values
                .Where(r => r.Status == IssueStatus.Resolved)
                .OrderBy(r => int.TryParse(r.IssueNumber, out var num) ? num : int.MaxValue)
                .Select(ToLotLineSuccessfulOperation)
                .ToList();
        }

        /// <summary>
        /// Get a specific issue by key.
        /// </summary>
        public IssueState? GetIssue(string lineId, string flagId, string issueType)
        {
            var key = new IssueKey(lineId, flagId, issueType);
            // This is an exact key match only, with none of the FlagId fallbacks used by the
            // status-changing methods.
            _issues.TryGetValue(key, out var record);
            return record;
        }

        /// <summary>
        /// Get an issue by FlagId only (for cross-lineId scenarios)
        /// </summary>
        public IssueState? GetIssueByFlagId(string flagId)
        {
            // Returns the first record with this FlagId, whatever its status or IssueType.
            return _issues.Values.FirstOrDefault(r => r.Key.FlagId == flagId);
        }

        /// <summary>
        /// Get all issues for a specific edge (line)
        /// </summary>
        public List<IssueState> GetAllIssuesForEdge(string edgeId)
        {
            return _issues.Values.Where(r => r.Key.LineId == edgeId).ToList();
        }

        /// <summary>
        /// Clear all issues from the store (for testing/reset).
        /// </summary>
        public void ClearAllIssues()
        {
            _issues.Clear();
            // The counter is reset along with the entries, so numbers issued after a clear start
            // again at 1.
            _nextIssueNumber = 1;
        }

        /// <summary>
        /// Clean up old resolved issues to prevent memory bloat
        /// </summary>
        public void CleanupOldResolvedIssues(TimeSpan maxAge)
        {
            // Age is measured from CreatedAt, not from when the issue was resolved. With a
            // one-hour maxAge, a resolved issue created more than an hour ago is removed even if
            // it was resolved a minute ago.
            var cutoffTime = DateTime.Now.Subtract(maxAge);
            var keysToRemove = new List<IssueKey>();

            // Keys are collected first and removed in a second loop, because changing a Dictionary
            // while enumerating it throws.
            foreach (var kvp in _issues)
            {
                var issue = kvp.Value;
                // Only Resolved issues are removed; Active and Deleted issues of any age stay.
                if (issue.Status == IssueStatus.Resolved && issue.CreatedAt < cutoffTime)
                {
                    keysToRemove.Add(kvp.Key);
                }
            }

            foreach (var key in keysToRemove)
            {
                _issues.Remove(key);
            }

            if (keysToRemove.Count > 0)
            {
                _logger.LogOperation("IssueStateManager.CleanupOldResolvedIssues",
                    (string)$"Cleaned up {keysToRemove.Count} old resolved issues",
                    new Dictionary<string, object>
                    {
                        ["CutoffTime"] = cutoffTime,
                        ["RemainingIssues"] = _issues.Count
                    });
            }
        }

        /// <summary>
        /// Get comprehensive diagnostic information about the store
        /// </summary>
        public Dictionary<string, object> GetDiagnostics()
        {
            var statusCounts = _issues.Values
                .GroupBy(r => r.Status)
                .ToDictionary(g => g.Key.ToString(), g => g.Count());

            var issueTypeCounts = _issues.Values
                .GroupBy(r => r.Key.IssueType)
                .ToDictionary(g => g.Key, g => g.Count());

            // This counts issues created within the last hour of local time.
            var recentIssues = _issues.Values.Count(r => r.CreatedAt > DateTime.Now.AddHours(-1));

            // Estimate memory usage
            var estimatedMemoryUsage = _issues.Count * 200; // Rough estimate in bytes

            // The memory figure assumes 200 bytes per issue, so 50 issues report 10000.
            return new Dictionary<string, object>
            {
                ["TotalIssues"] = _issues.Count,
                ["NextIssueNumber"] = _nextIssueNumber,
                ["StatusCounts"] = statusCounts,
                ["IssueTypeDistribution"] = issueTypeCounts,
                ["RecentIssues"] = recentIssues,
                ["EstimatedMemoryUsageBytes"] = estimatedMemoryUsage,
                ["OldestIssue"] = _issues.Values.Any() ? _issues.Values.Min(r => r.CreatedAt).ToString() : "None",
                ["NewestIssue"] = _issues.Values.Any() ? _issues.Values.Max(r => r.CreatedAt).ToString() : "None"
            };
        }

        /// <summary>
        /// Get performance metrics for monitoring
        /// </summary>
        public Dictionary<string, object> GetPerformanceMetrics()
        {
            var now = DateTime.Now;
            var last5Minutes = now.AddMinutes(-5);
            var lastHour = now.AddHours(-1);

            var issuesLast5Minutes = _issues.Values.Count(r => r.CreatedAt > last5Minutes);
            var issuesLastHour = _issues.Values.Count(r => r.CreatedAt > lastHour);

            // The averages divide the windowed counts by their length in minutes. For example, 30
            // issues in the last hour give 0.5, and 12 in the last five minutes give 2.4.
            return new Dictionary<string, object>
            {
                ["IssuesLast5Minutes"] = issuesLast5Minutes,
                ["IssuesLastHour"] = issuesLastHour,
                ["AverageIssuesPerMinute"] = Math.Round(issuesLastHour / 60.0, 2),
                ["CurrentIssueVelocity"] = Math.Round(issuesLast5Minutes / 5.0, 2),
                ["MemoryPressure"] = _issues.Count > 1000 ? "High" : _issues.Count > 500 ? "Medium" : "Low"
            };
        }

        /// <summary>
        /// Get all issues regardless of status for diagnostic purposes.
        /// </summary>
        public List<IssueState> GetAllIssues()
        {
            return _issues.Values.ToList();
        }

        #endregion

        #region Conversion Methods

        private GradingElementPreparationStatus ToGradingElementPreparationStatus(IssueState r)
        {
            // Only Active records reach this conversion from GetActiveIssues, so Resolved comes
            // out false on that path.
            return r.ToGradingElementPreparationStatus();
        }

        private LotLineSuccessfulOperation ToLotLineSuccessfulOperation(IssueState r)
        {
            // Resolved is always true here, because the only caller passes resolved records.
            return new LotLineSuccessfulOperation
            {
                LineId = r.Key.LineId,
                FlagId = r.Key.FlagId,
                IssueId = r.IssueNumber,
                Description = r.Description,
                Resolved = true
            };
        }

        #endregion

        #region Private Event Firing Methods

        /// <summary>
        /// Fire IssueStateChanged event to notify subscribers of status/property changes
        /// </summary>
        private void FireStateChanged(IssueKey key, IssueStatus oldStatus, IssueStatus newStatus, string reason)
        {
            IssueStateChanged?.Invoke(this, new IssueStateChangedEventArgs
            {
                Key = key,
                OldStatus = oldStatus,
                NewStatus = newStatus,
                ChangeReason = reason
            });
        }

        #endregion

        #region Nested Types

        /// <summary>
        /// Unique key for an issue: LineId, FlagId and IssueType.
        /// </summary>
        public struct IssueKey
        {
            public string LineId { get; }
            public string FlagId { get; }
            public string IssueType { get; }

            public IssueKey(string lineId, string flagId, string issueType)
            {
                // Null parts become empty strings, so Equals and GetHashCode never meet null and
                // stay consistent with each other.
                LineId = lineId ?? string.Empty;
                FlagId = flagId ?? string.Empty;
                IssueType = issueType ?? string.Empty;
            }

            public override bool Equals(object? obj)
            {
                return obj is IssueKey other
                    && LineId == other.LineId
                    && FlagId == other.FlagId
                    && IssueType == other.IssueType;
            }

            public override int GetHashCode()
            {
                // unchecked lets the multiply-and-add wrap on overflow instead of throwing in a
                // checked build.
                unchecked
                {
                    int hash = 17;
                    // The null checks are defensive, since the constructor already replaced null
                    // with an empty string.
                    hash = hash * 23 + (LineId?.GetHashCode() ?? 0);
                    hash = hash * 23 + (FlagId?.GetHashCode() ?? 0);
                    hash = hash * 23 + (IssueType?.GetHashCode() ?? 0);
                    return hash;
                }
            }

            /// <summary>
            /// Produces the three parts joined by '|', for example "L1|F2|Type" for a LineId of L1,
            /// a FlagId of F2 and an IssueType of Type.
            /// </summary>
            public override string ToString() => $"{LineId}|{FlagId}|{IssueType}";
        }

        /// <summary>
        /// Event data for issue state changes
        /// </summary>
        public class IssueStateChangedEventArgs : EventArgs
        {
            public IssueKey Key { get; set; }
            public IssueStatus OldStatus { get; set; }
            public IssueStatus NewStatus { get; set; }
            public string ChangeReason { get; set; } = string.Empty;
        }

        /// <summary>
        /// A single tracked issue
        /// </summary>
        public class IssueState
        {
            /// <summary>
            /// This key is settable, so a record's key can be changed while the dictionary still
            /// holds it under its earlier key.
            /// </summary>
            public IssueKey Key { get; set; }
            public string IssueNumber { get; set; } = string.Empty;
            public IssueStatus Status { get; set; }
            public string Description { get; set; } = string.Empty;
            public string Content { get; set; } = string.Empty;
            /// <summary>
            /// This default is overwritten when AddOrUpdateIssue creates a record. It also sets
            /// DateTime.Now, in local time.
            /// </summary>
            public DateTime CreatedAt { get; set; } = DateTime.Now;

            /// <summary>Distance of the issue (hang length or overlap length), 0 when unknown.</summary>
            public double Distance { get; set; }

            /// <summary>Null when no grading error type was given.</summary>
            public GradingErrorType? GradingErrorType { get; set; }

            public string CommandStatus { get; set; } = "None";
            public bool CommandSuccess { get; set; }
            public string? CommandErrorMessage { get; set; }

            /// <summary>
            /// The issue as a row of the review table.
            /// </summary>
            public GradingElementPreparationStatus ToGradingElementPreparationStatus()
            {
                return new GradingElementPreparationStatus
                {
                    LineId = Key.LineId,
                    FlagId = Key.FlagId,
                    LotLineIssueType = Key.IssueType,
                    IssueId = IssueNumber,
                    Resolved = Status != IssueStatus.Active,
                    Description = Description,
                    Content = Content,
                    Distance = Distance,
                    GradingErrorType = GradingErrorType,
                    CommandStatus = CommandStatus,
                    CommandSuccess = CommandSuccess,
                    CommandErrorMessage = CommandErrorMessage
                };
            }

            internal void ApplyAdditionalData(IDictionary<string, object>? additionalData)
            {
                if (additionalData == null)
                    return;

                if (additionalData.TryGetValue("Distance", out var distance) && distance != null)
                {
                    try
                    {
                        Distance = Convert.ToDouble(distance, System.Globalization.CultureInfo.InvariantCulture);
                    }
                    catch (FormatException)
                    {
                    }
                    catch (InvalidCastException)
                    {
                    }
                }

                if (additionalData.TryGetValue("GradingErrorType", out var errorType))
                {
                    if (errorType is GradingErrorType typed)
                        GradingErrorType = typed;
                    else if (errorType is string text && Enum.TryParse<GradingErrorType>(text, out var parsed))
                        GradingErrorType = parsed;
                }
            }
        }

        public enum IssueStatus
        {
            /// <summary>
            /// The numeric values are explicit, so reordering the members does not change their
            /// stored or logged values.
            /// </summary>
            Active = 0,
            Resolved = 1,
            Deleted = 2,
            Restored = 3
        }

        #endregion
    }
}
