/*
 * Holds a plain copy of an EdgeAttributes' eight results plus the string form of its object
 * handle, with accessors that store values as given. Only ElevationResult adds a rule: it always
 * ends up holding a List<EdgeElevation>, with two empty entries by default. The results are the
 * same instances as in the source, not clones.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Types;

namespace EVMENIX.Civil3D.Common
{
	public class SimplifiedEdgeAttributes
	{
		private List<OperationResult> _processAttributes;
		private string _objectIdHandle;
		private ObjectId _objectId;
		private OperationResult _splitResult;
		private OperationResult _extendResult;
		private OperationResult _featureLineResult;
		private OperationResult _siteResult;
		private OperationResult _piPointsResult;
		private OperationResult _elevationResult;
		private OperationResult _nodesResult;
		private OperationResult _overlapResult;
		public OperationResult SplitResult
		{
			get => _splitResult;
			set => _splitResult = value;
		}

		public ObjectId ObjectId
		{
			get => _objectId;
			set => _objectId = value;
		}

		public OperationResult ExtendResult
		{
			get => _extendResult;
			set => _extendResult = value;
		}

		public OperationResult FeatureLineResult
		{
			get => _featureLineResult;
			set => _featureLineResult = value;
		}

		public OperationResult SiteResult
		{
			get => _siteResult;
			set => _siteResult = value;
		}

		public OperationResult PiPointsResult
		{
			get => _piPointsResult;
			set => _piPointsResult = value;
		}

		public OperationResult ElevationResult
		{
			get
			{
				// Relies on the setter never storing null. The check only repairs a Value that was
				// replaced with something other than a list after the result was set.
				if (_elevationResult?.Value as List<EdgeElevation> == null)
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
				// An unusable value, or null, is replaced with a new default Elevations result
				// instead of being changed in place, so the caller's object stays as it was.
				if (value == null || value.Value as List<EdgeElevation> == null)
				{
					value = new OperationResult(ProcessType.Elevations)
					{
						Value = new List<EdgeElevation>()
						{
							new EdgeElevation(),
							new EdgeElevation()
						}
					};
				}

				_elevationResult = value;
			}
		}

		public OperationResult NodesResult
		{
			get => _nodesResult;
			set => _nodesResult = value;
		}

		public OperationResult OverlapResult
		{
			get => _overlapResult;
			set => _overlapResult = value;
		}

		public List<OperationResult> ProcessAttributes
		{
			get { return _processAttributes; }
		}

		public string ObjectIdHandle
		{
			get => _objectIdHandle;
			set => _objectIdHandle = value;
		}

		/// <summary>
		/// With null attributes every result stays null except ElevationResult, which its setter
		/// fills with a default. Reading the source's getters may create defaults inside the
		/// source.
		/// </summary>
		public SimplifiedEdgeAttributes(EdgeAttributes attributes)
		{
			ObjectIdHandle = attributes != null ? attributes.ObjectId.Handle.ToString() : null;
			_processAttributes = new List<OperationResult>();
			SplitResult = attributes?.SplitResult;
			ExtendResult = attributes?.ExtendResult;
			FeatureLineResult = attributes?.FeatureLineResult;
			SiteResult = attributes?.SiteResult;
			PiPointsResult = attributes?.PiPointsResult;
			ElevationResult = attributes?.ElevationResult;
			NodesResult = attributes?.NodesResult;
			OverlapResult = attributes?.OverlapResult;
		}
	}
}
