using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Wrappers;
using Autodesk.AutoCAD.EditorInput;
using EVMENIX.Civil3D.Common.Types;

namespace EVMENIX.Civil3D.Common.Handlers
{
	/// <summary>
	/// Handles errors related to attributes.
	/// </summary>
	public class AttributeErrorHandler : BaseErrorHandler
	{
		public override ProcessType ProcessType => ProcessType.AddAttributes;

		/// <summary>
		/// Initializes a new instance of the <see cref="AttributeErrorHandler"/> class.
		/// </summary>
		/// <param name="editor">The editor.</param>
		/// <param name="layerManager">The layer manager.</param>
		/// <param name="labelManager">The label manager.</param>
		/// <param name="geometryBase">The geometry base.</param>
		/// <param name="displayFlags">if set to <c>true</c> [display flags].</param>
		public AttributeErrorHandler(Editor editor, LayerManager layerManager, LabelManager labelManager, List<GeometryWrapperBase> geometryBase, bool displayFlags)
			: base(editor, layerManager, labelManager, geometryBase, displayFlags)
		{
		}

		/// <summary>
		/// Executes this instance.
		/// </summary>
		public override void Execute()
		{
			AddAttributesAction();
		}

		/// <summary>
		/// Determines whether this instance can run.
		/// </summary>
		/// <returns>
		///   <c>true</c> if this instance can run; otherwise, <c>false</c>.
		/// </returns>
		public override bool CanRun() => _geometryBase.Any();


		/// <summary>
		/// Adds the attributes action.
		/// </summary>
		private void AddAttributesAction()
		{
			// Nothing is started or logged when the handler cannot run or was cancelled
			// beforehand; listeners still receive the end notification.
			if (!_canRun || _cancel)
			{
				OnProcessingEnded();
				return;
			}

			int processedLines = 0;
			int successfulAttributes = 0;
			int errors = 0;
			var logBuilder = new StringBuilder();

			string processName = "Adding Attributes";
			OnProcessingStarted(processName, _geometryBase.Count, showCancel: true);

			logBuilder.AppendLine($"\nStarting attribute assignment for {_geometryBase.Count} lines");
			GradingFeatureLinesLogger.Debug(logBuilder.ToString());
			logBuilder.Clear();

			EdgeWrapperBase currentPolyline = null;

			try
			{
				using var tr = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "AddAttributesAction");

				// One transaction covers every line, so completing it commits all attribute
				// changes together; a failure outside the per-line catch skips Complete.
				for (int j = 0; j < _geometryBase.Count; j++)
				{
					processedLines++;
					var data = _geometryBase[j];
					// Items that are not edges are skipped but still counted in processedLines, so
					// the summary can show fewer successes than lines without any errors.
					if (data is EdgeWrapperBase pline)
					{
						currentPolyline = pline; // Track current for error reporting

						// Report progress less frequently
						if (j % 15 == 0 || j == _geometryBase.Count - 1)
						{
							string status = $"Assigning attributes: {j + 1} of {_geometryBase.Count} complete ({Math.Round((double)(j + 1) / _geometryBase.Count * 100)}%)";
							OnProcessingProgressed(status);
						}

						// Cancelling commits the work done so far rather than discarding it.
						if (_cancel)
						{
							OnProcessingEnded();
							tr.Complete();
							return;
						}

						// A failure on one line is caught here so the remaining lines are still
						// processed.
						try
						{
							// Set attributes from Dx data
							pline.Attributes.SetDxData();
							successfulAttributes++;

							// Batch logging
							if (successfulAttributes % 100 == 0)
							{
								logBuilder.AppendLine($"Assigned attributes to {successfulAttributes} lines");
								GradingFeatureLinesLogger.Debug(logBuilder.ToString());
								logBuilder.Clear();
							}
						}
						catch (Exception ex)
						{
							errors++;
							logBuilder.AppendLine($"Error assigning attributes to line {pline.ObjectId.Handle.Value}: {ex.Message}");

							// Errors are flushed every fiftieth failure; anything left over is
							// written by the final batch log.
							if (errors % 50 == 0)
							{
								GradingFeatureLinesLogger.Debug(logBuilder.ToString());
								logBuilder.Clear();
							}
						}
					}
				}

				// Final batch log
				if (logBuilder.Length > 0)
				{
					GradingFeatureLinesLogger.Debug(logBuilder.ToString());
					logBuilder.Clear();
				}

				// Summary log
				logBuilder.AppendLine($"\nAttribute assignment complete: {successfulAttributes} of {processedLines} successful");
				logBuilder.AppendLine($"Encountered {errors} errors during processing\n");
				GradingFeatureLinesLogger.Debug(logBuilder.ToString());

				tr.Complete();
			}
			catch (Exception ex)
			{
				// Uses the last edge seen, which may not be the one that failed if the error came
				// after the loop.
				logBuilder.AppendLine($"\nFailed assigning attributes: {ex.Message} - {currentPolyline?.ObjectId.Handle}\n");
				GradingFeatureLinesLogger.Debug(logBuilder.ToString());
				OnProcessingEnded();
			}
			finally
			{
				// Runs on every exit path, so OnProcessingEnded can fire twice after cancellation
				// or an outer failure.
				OnProcessingEnded();
			}
		}
	}
}
