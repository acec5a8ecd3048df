/*
 * Keeps one OperationResult per processing step (splits, extensions, feature lines, site, PI
 * points, elevations, nodes, overlaps) for a lot-line edge and stores them on the edge's drawing
 * object. Each result lives in its own backing field and, through the property setters, in the
 * ProcessAttributes list, which holds at most one entry per ProcessType. Valid, SetDxData and
 * GetDxData all walk that list. SetDxData writes each listed result into a buffer named after its
 * ProcessType, and GetDxData reads those buffers back and sends each one through the matching
 * setter. Database access goes through WithDBObject, which reuses the caller's top transaction
 * when one is open.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Runtime;
using EVMENIX.Civil3D.Common;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Managers;

namespace EVMENIX.Civil3D.Common
{
	public class EdgeAttributes
	{
		/// <summary>
		/// Holds one entry per ProcessType, kept in step with the backing fields below by
		/// UpdateProcessResult. A result that a getter creates on demand joins this list only
		/// through a setter or SyncProcessResult.
		/// </summary>
		private List<OperationResult> _processAttributes;
		private EdgeWrapperBase _lotLine;
		/// <summary>
		/// The id that WithDBObject opens; it starts as the lot line's id but can be changed on its
		/// own through ObjectId.
		/// </summary>
		private ObjectId _objectId;
		private OperationResult _splitResult;
		private OperationResult _extendResult;
		private OperationResult _featureLineResult;
		private OperationResult _siteResult;
		private OperationResult _piPointsResult;
		private OperationResult _elevationResult;
		private OperationResult _nodesResult;
		private OperationResult _overlapResult;

                /// <summary>
                /// Opens the edge's object in the active document's current top transaction.
                /// Returns null when there is no document or no open transaction, leaving the
                /// caller to start one.
                /// </summary>
                private DBObject? TryGetDbObjectFromTopTransaction(OpenMode mode)
                {
                        var db = DocumentManager.ActiveDocument?.Database;
                        var topTransaction = db?.TransactionManager?.TopTransaction;
                        if (topTransaction == null)
                        {
                                return null;
                        }

                        return topTransaction.GetObject(_objectId, mode, false);
                }

                /// <summary>
                /// Runs the action on the edge's object. Inside an open transaction it borrows that
                /// transaction and never commits, so the caller's commit or abort decides the
                /// outcome. Otherwise it starts its own transaction. With no active document, a
                /// null action or no object, the action silently does not run.
                /// </summary>
                private void WithDBObject(OpenMode mode, Action<DBObject> action)
                {
                        if (action == null)
                        {
                                return;
                        }

                        var dbObject = TryGetDbObjectFromTopTransaction(mode);
                        if (dbObject != null)
                        {
                                action(dbObject);
                                return;
                        }

                        var db = DocumentManager.ActiveDocument?.Database;
                        if (db == null)
                        {
                                return;
                        }

                        using var trans = db.TransactionManager.StartTransaction();
                        var looseObject = trans.GetObject(_objectId, mode, false);
                        if (looseObject == null)
                        {
                                return;
                        }

                        action(looseObject);
                        // Without this commit, disposing the transaction at the end of the method
                        // would discard whatever the action changed in write mode; read-only
                        // access needs no commit.
                        if (mode == OpenMode.ForWrite)
                        {
                                trans.Commit();
                        }
                }

                /// <summary>
                /// Creates the result for the given process on first read and stores it in the
                /// referenced field, so later reads return the same instance. The new result is not
                /// added to ProcessAttributes here.
                /// </summary>
                private OperationResult EnsureOperationResult(ref OperationResult? field, ProcessType processType)
                {
                        if (field == null)
                        {
                                field = new OperationResult(processType);
                        }

                        return field!;
                }

		/// <summary>
		/// Every result property except ElevationResult follows this pattern. The getter creates a
		/// default when needed. The setter turns null into a fresh default and replaces that
		/// process's entry in ProcessAttributes, so after a set the field and the list point to the
		/// same instance.
		/// </summary>
		public OperationResult SplitResult
		{
                        get => EnsureOperationResult(ref _splitResult, ProcessType.Splits);
                        set
                        {
                                _splitResult = value ?? new OperationResult(ProcessType.Splits);
                                UpdateProcessResult(ProcessType.Splits, _splitResult);
                        }
                }

		/// <summary>
		/// Changing this only redirects which object WithDBObject opens; _lotLine keeps its old
		/// value.
		/// </summary>
		public ObjectId ObjectId
		{
			get => _objectId;
			set => _objectId = value;
		}

		public OperationResult ExtendResult
		{
                        get => EnsureOperationResult(ref _extendResult, ProcessType.Extensions);
                        set
                        {
                                _extendResult = value ?? new OperationResult(ProcessType.Extensions);
                                UpdateProcessResult(ProcessType.Extensions, _extendResult);
                        }
                }

		public OperationResult FeatureLineResult
		{
                        get => EnsureOperationResult(ref _featureLineResult, ProcessType.FeatureLines);
                        set
                        {
                                _featureLineResult = value ?? new OperationResult(ProcessType.FeatureLines);
                                UpdateProcessResult(ProcessType.FeatureLines, _featureLineResult);
                        }
                }

		public OperationResult SiteResult
		{
                        get => EnsureOperationResult(ref _siteResult, ProcessType.Site);
                        set
                        {
                                _siteResult = value ?? new OperationResult(ProcessType.Site);
                                UpdateProcessResult(ProcessType.Site, _siteResult);
                        }
                }

		public OperationResult PiPointsResult
		{
                        get => EnsureOperationResult(ref _piPointsResult, ProcessType.PiPoints);
                        set
                        {
                                _piPointsResult = value ?? new OperationResult(ProcessType.PiPoints);
                                UpdateProcessResult(ProcessType.PiPoints, _piPointsResult);
                        }
                }

		/// <summary>
		/// Elevations must carry a List&lt;EdgeElevation&gt; in Value. Any other or missing value
		/// is replaced with two default EdgeElevation entries, both when reading and when writing.
		/// </summary>
		public OperationResult ElevationResult
		{
			get
			{
                                if (_elevationResult == null)
                                {
                                        _elevationResult = new OperationResult(ProcessType.Elevations);
                                }

                                // The cast gives null both for a null Value and for a value of
                                // another type, so both are reset; for example, a Value holding a
                                // string is dropped for the two-entry list.
                                if (_elevationResult.Value as List<EdgeElevation> == null)
				{
					_elevationResult.Value = new List<EdgeElevation>()
					{
						new EdgeElevation(),
						new EdgeElevation()
					};
				}

				return _elevationResult;
			}
			set
			{
                                if (value == null)
                                {
                                        _elevationResult = new OperationResult(ProcessType.Elevations);
                                }
                                else
                                {
                                        // Changes the caller's object in place, so the same
                                        // instance that was passed in is stored and listed.
                                        if (value.Value as List<EdgeElevation> == null)
                                        {
                                                value.Value = new List<EdgeElevation>()
                                                {
                                                        new EdgeElevation(),
                                                        new EdgeElevation()
                                                };
                                        }

                                        _elevationResult = value;
                                }

                                // Runs on both branches so the Elevations entry always points at
                                // the stored instance.
                                UpdateProcessResult(ProcessType.Elevations, _elevationResult);
                        }
                }

                public OperationResult NodesResult
                {
                        get => EnsureOperationResult(ref _nodesResult, ProcessType.Nodes);
                        set
                        {
                                _nodesResult = value ?? new OperationResult(ProcessType.Nodes);
                                UpdateProcessResult(ProcessType.Nodes, _nodesResult);
                        }
                }

		public OperationResult OverlapResult
		{
                        get => EnsureOperationResult(ref _overlapResult, ProcessType.Overlaps);
                        set
                        {
                                _overlapResult = value ?? new OperationResult(ProcessType.Overlaps);
                                UpdateProcessResult(ProcessType.Overlaps, _overlapResult);
                        }
                }

		/// <summary>
		/// Returns the live list, not a copy; entries added or replaced through it do not reach the
		/// backing fields.
		/// </summary>
		public List<OperationResult> ProcessAttributes
		{
			get { return _processAttributes; }
		}

		/// <summary>
		/// True when no listed result is Invalid, so an empty list counts as valid. For example,
		/// results marked None, None and Invalid give false.
		/// </summary>
		public bool Valid
		{
			get { return _processAttributes.Count(p => p.ActionResultType == ActionResultType.Invalid) == 0; }
		}

		/// <summary>
		/// Builds a default result for every process and registers each one through its setter,
		/// giving eight list entries in setter order. With a null lot line nothing is assigned, so
		/// the list stays null.
		/// </summary>
		public EdgeAttributes(EdgeWrapperBase lotLine)
		{
			if (lotLine != null)
			{
				_lotLine = lotLine;
				_objectId = lotLine.ObjectId;
				_processAttributes = new List<OperationResult>();
				SplitResult = new OperationResult(ProcessType.Splits);
				ExtendResult = new OperationResult(ProcessType.Extensions);
				FeatureLineResult = new OperationResult(ProcessType.FeatureLines);
				SiteResult = new OperationResult(ProcessType.Site);
				PiPointsResult = new OperationResult(ProcessType.PiPoints);
				ElevationResult = new OperationResult(ProcessType.Elevations);
				NodesResult = new OperationResult(ProcessType.Nodes);
				OverlapResult = new OperationResult(ProcessType.Overlaps);
			}
		}

		public EdgeAttributes(EdgeAttributes attributes, EdgeWrapperBase lotLine)
		{
			// The source instance keeps its lot line. Its results are shared by reference, not
			// cloned.
			_lotLine = lotLine;
			_objectId = lotLine.ObjectId;
			_processAttributes = new List<OperationResult>();
			// These getters may first create missing defaults inside the source instance. The
			// setters then register the same objects in this instance's own list.
			SplitResult = attributes.SplitResult;
			ExtendResult = attributes.ExtendResult;
			FeatureLineResult = attributes.FeatureLineResult;
			SiteResult = attributes.SiteResult;
			PiPointsResult = attributes.PiPointsResult;
			ElevationResult = attributes.ElevationResult;
			NodesResult = attributes.NodesResult;
			OverlapResult = attributes.OverlapResult;
		}

		/// <summary>
		/// Takes the snapshot's results by reference. Any that are null there become fresh defaults
		/// through the setters, while ElevationResult arrives already holding its two-entry list.
		/// </summary>
		public EdgeAttributes(SimplifiedEdgeAttributes attributes, EdgeWrapperBase lotLine)
		{
			_lotLine = lotLine;
			_objectId = lotLine.ObjectId;
			_processAttributes = new List<OperationResult>();
			SplitResult = attributes.SplitResult;
			ExtendResult = attributes.ExtendResult;
			FeatureLineResult = attributes.FeatureLineResult;
			SiteResult = attributes.SiteResult;
			PiPointsResult = attributes.PiPointsResult;
			ElevationResult = attributes.ElevationResult;
			NodesResult = attributes.NodesResult;
			OverlapResult = attributes.OverlapResult;
		}

		/// <summary>
		/// Replaces the entry whose ProcessType matches the argument, not the result's own
		/// ProcessType, or appends a new one. This keeps one entry per type as long as every write
		/// goes through here. For example, setting SiteResult twice leaves a single Site entry that
		/// holds the second result.
		/// </summary>
		private void UpdateProcessResult(ProcessType processType, OperationResult result)
		{
			var existingIndex = _processAttributes.FindIndex(pr => pr.ProcessType == processType);
			if (existingIndex >= 0)
			{
				_processAttributes[existingIndex] = result;
				return;
			}

			_processAttributes.Add(result);
		}

		/// <summary>
		/// Re-registers one process's backing field in ProcessAttributes. It reads the field rather
		/// than the getter, so a process that was never created stays out of the list. This is how
		/// a default created by a getter gets into the list.
		/// </summary>
		public void SyncProcessResult(ProcessType processType)
		{
			OperationResult candidate = null;
			switch (processType)
			{
				case ProcessType.Elevations:
					candidate = _elevationResult;
					break;
				case ProcessType.Extensions:
					candidate = _extendResult;
					break;
				case ProcessType.Splits:
					candidate = _splitResult;
					break;
				case ProcessType.FeatureLines:
					candidate = _featureLineResult;
					break;
				case ProcessType.Site:
					candidate = _siteResult;
					break;
				case ProcessType.PiPoints:
					candidate = _piPointsResult;
					break;
				case ProcessType.Nodes:
					candidate = _nodesResult;
					break;
				case ProcessType.Overlaps:
					candidate = _overlapResult;
					break;
			}

			if (candidate != null)
			{
				UpdateProcessResult(processType, candidate);
			}
		}

		/// <summary>
		/// Writes each listed result to the edge object, one buffer per ProcessType named after the
		/// enum member; for example, ProcessType.Nodes goes to "Nodes". Results missing from the
		/// list are not written, and a null or empty list skips the database entirely.
		/// </summary>
		public void SetDxData()
		{
                        if (_processAttributes == null || _processAttributes.Count == 0)
                        {
                                return;
                        }

                        WithDBObject(OpenMode.ForWrite, dbObj =>
                        {
                                for (int i = 0; i < _processAttributes.Count; i++)
                                {
                                        var processAtt = _processAttributes[i];
                                        var bufferName = processAtt.ProcessType.ToString();
                                        ResultBufferHelpers.SetResultBufferByName(dbObj, processAtt, bufferName);
                                }
                        });
                }

		/// <summary>
		/// Reloads results from the edge object, looking up only the buffers named after process
		/// types already in the list. A missing buffer leaves the current result as it was.
		/// </summary>
		public void GetDxData()
		{
                        if (_processAttributes == null || _processAttributes.Count == 0)
                        {
                                return;
                        }

                        WithDBObject(OpenMode.ForRead, dbObj =>
                        {
                                // An index loop is needed because the setters called below replace
                                // items in this same list, and a foreach would fail once the list
                                // changes.
                                for (int i = 0; i < _processAttributes.Count; i++)
                                {
                                        ProcessType processType = _processAttributes[i].ProcessType;
                                        string bufferName = processType.ToString();
                                        var processAttribute = ResultBufferHelpers.GetResultBufferByName(dbObj, bufferName);
                                        if (processAttribute == null)
                                        {
                                                continue;
                                        }

                                        // The process type stored in the buffer, not the list
                                        // slot's type, picks the setter. A buffer whose stored
                                        // type differs from its name therefore updates that other
                                        // type's entry.
                                        processType = processAttribute.ProcessType;
                                        switch (processType)
                                        {
                                                case ProcessType.Splits:
                                                        SplitResult = processAttribute;
                                                        break;
                                                case ProcessType.Extensions:
                                                        ExtendResult = processAttribute;
                                                        break;
                                                case ProcessType.FeatureLines:
                                                        FeatureLineResult = processAttribute;
                                                        break;
                                                case ProcessType.PiPoints:
                                                        PiPointsResult = processAttribute;
                                                        break;
                                                case ProcessType.Site:
                                                        SiteResult = processAttribute;
                                                        break;
                                                case ProcessType.Elevations:
                                                        ElevationResult = processAttribute;
                                                        break;
                                                case ProcessType.Nodes:
                                                        NodesResult = processAttribute;
                                                        break;
                                                case ProcessType.Overlaps:
                                                        OverlapResult = processAttribute;
                                                        break;
                                        }
                                }
                        });
                }

                /// <summary>
                /// Clears the buffers on the given curve's id, which need not be this instance's
                /// ObjectId.
                /// </summary>
                public void ResetDxData(Curve curve)
		{
			ResultBufferHelpers.ResetResultBufferByObjectId(curve.ObjectId);
		}

		/// <summary>
		/// Returns the one non-null input as it is, or null when both are null. When both exist,
		/// the result is a new instance for A's lot line with default results; no results from
		/// either input are carried over.
		/// </summary>
		public static EdgeAttributes CombineAttributes(EdgeAttributes attributesA, EdgeAttributes attributesB)
		{
			if (attributesA == null && attributesB == null)
			{
				return null;
			}

			if (attributesA == null)
			{
				return attributesB;
			}

			if (attributesB == null)
			{
				return attributesA;
			}

			return new EdgeAttributes(attributesA._lotLine);
		}

		/// <summary>
		/// Passes an existing List&lt;EdgeExtension&gt; through unchanged as the same instance.
		/// Anything else, including null, becomes a two-entry list of placeholders holding NaN and
		/// ActionResultType.None.
		/// </summary>
		public static List<EdgeExtension> CastExtensionList(object extensionValues)
		{
			if (extensionValues is List<EdgeExtension>)
			{
				return (List<EdgeExtension>)extensionValues;
			}

			return new List<EdgeExtension>
			{
				new EdgeExtension(null, double.NaN, null, ActionResultType.None),
				new EdgeExtension(null, double.NaN, null, ActionResultType.None)
			};
		}
	}
}
