/*
 * Collects the ids of feature lines in the active drawing and publishes them through
 * FeatureLineIds. It gathers lines from one given site, or from every site when none is given,
 * then adds siteless lines and those in the current space. Each distinct valid id is opened for
 * read inside one transaction, and only ids that open as a FeatureLine are kept. Named lines also
 * go into a name list that is written to the shared FeatureLineUtils.FeatureLinesByName; only
 * names taken from the lot-line edge attributes get a point snapshot. Progress is reported through
 * the base class's OnProcessingStarted, UpdateProgressWithThrottling and OnProcessingEnded.
 */
namespace EVMENIX.Civil3D.Common.Handlers
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using Autodesk.AutoCAD.DatabaseServices;
  using Autodesk.AutoCAD.EditorInput;
  using Autodesk.AutoCAD.Runtime;
  using Autodesk.AutoCAD.Geometry;
  using Autodesk.Civil.DatabaseServices;
  using Autodesk.Civil.ApplicationServices;

  using EVMENIX.Civil3D.Common.Loggers;
  using Dtos;
  using EVMENIX.Civil3D.Common.Wrappers;
  using EVMENIX.Civil3D.Common.Managers;
  using EVMENIX.Civil3D.Common.Types;
  using Autodesk.AutoCAD.ApplicationServices;
  using System.Runtime.CompilerServices;

  public class GetAllFeatureLinesHandler : BaseFeatureLineHandler, IGetFeatureLinesHandler
  {
    private readonly Site _site;

    /// <summary>
    /// Names of feature lines whose points must be snapshotted during collection; any other name is
    /// still listed but with a null snapshot.
    /// </summary>
    private readonly List<string> _featureLineNamesToReuse;

    public override FeatureLineProcessType FeatureLineProcessType => FeatureLineProcessType.GetAllFeatureLines;

    /// <summary>
    /// Empty until a run finishes its loop; the run then replaces the list instead of filling it,
    /// so a reference taken earlier keeps the old contents.
    /// </summary>
    public List<ObjectId> FeatureLineIds => _featureLineIds;

    private List<ObjectId> _featureLineIds = new List<ObjectId>();

    public GetAllFeatureLinesHandler(Site selectedSite = null, BlockLotElements blockLotElements = null) : base(null)
    {
      _site = selectedSite;
      // Any null in the blockLotElements, LotLines or Item1 chain yields an empty list. Values
      // that are not strings become null and are dropped, along with empty names and the literal
      // text of ActionResultType.None. Distinct is ordinal, so "Lot1" and "lot1" are both kept.
      _featureLineNamesToReuse = blockLotElements?.LotLines?.Item1?
                                    .OfType<EdgeWrapperBase>()
                                    .Select(edge => edge.Attributes?.FeatureLineResult?.Value as string)
                                    .Where(name => !string.IsNullOrEmpty(name) && !string.Equals(name, ActionResultType.None.ToString(), StringComparison.Ordinal))
                                    .Distinct(StringComparer.Ordinal)
                                    .ToList()
                                 ?? new List<string>();
    }

    public override void Execute()
    {
      GetAllFeatureLinesAction();
    }

    /// <summary>
    /// Every call opens a transaction to count current-space lines, because the count is taken
    /// before the three results are combined. Lines held by sites count here only when a site was
    /// passed in, although the action collects from all sites when none was.
    /// </summary>
    public override bool CanRun()
    {

      CivilDocument civilDoc = CivilApplication.ActiveDocument;

      bool sitesWithFeatureLines = _site is not null && _site.GetFeatureLineIds().Count > 0;

      ObjectIdCollection sitelessFeatureLines = civilDoc.GetSitelessFeatureLineIds();

      bool currentSpaceFeatureLines = CurrentSpaceFeatureLinesCount > 0;

      bool hasSitelessFeatureLines = sitelessFeatureLines.Count > 0;

      return sitesWithFeatureLines || currentSpaceFeatureLines || hasSitelessFeatureLines;
    }

    /// <summary>
    /// Recomputed on every read, so each read opens its own transaction.
    /// </summary>
    private int CurrentSpaceFeatureLinesCount => CountFeatureLinesInCurrentSpace();

    private int CountFeatureLinesInCurrentSpace()
    {
      using (TransactionContext transactionContext = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "CountFeatureLinesInCurrentSpace"))
      {
        // Takes the transaction started by the TransactionContext. If the document chain yields
        // null, the GetObject call below throws, the catch handles it and the method returns 0.
        Transaction transaction = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;

        try
        {
          BlockTableRecord currentSpace = (BlockTableRecord)transaction.GetObject(DocumentManager.DocumentDatabase.CurrentSpaceId, OpenMode.ForRead);

          // Matches on the runtime class name, so nothing has to be opened to count the lines.
          List<ObjectId> featureLineIds = currentSpace.Cast<ObjectId>()
            .Where(id => id.ObjectClass.Name == "AeccDbFeatureLine")
            .ToList();

          // Both the success path and the error path call Complete, so a failed count reads as
          // zero feature lines and never throws to CanRun.
          transactionContext.Complete();
          return featureLineIds.Count;
        }
        catch (System.Exception ex)
        {
          _logger.LogError(
              operation: nameof(CountFeatureLinesInCurrentSpace),
              message: "Failed to count feature lines in current space",
              ex: ex);
          GradingFeatureLinesLogger.Debug($"\nError counting feature lines: {ex.Message}\n");
          transactionContext.Complete();
          return 0;
        }
      }
    }

    private void GetAllFeatureLinesAction()
    {
      if (!_canRun || _cancel)
      {
        OnProcessingEnded();
        return;
      }

      _logger.LogOperation("GetAllFeatureLines", "Starting feature line collection");

      using (TransactionContext transactionContext = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "GetAllFeatureLinesAction"))
      {
        Transaction transaction = DocumentManager.ActiveDocument.Database.TransactionManager.TopTransaction;
        CivilDocument civilDoc = CivilApplication.ActiveDocument;

        List<ObjectId> allFeatureLineIds = new List<ObjectId>();
        ObjectIdCollection objectIds = new ObjectIdCollection();

        // Collect from specified site
        _logger.LogOperation("GetAllFeatureLines_Sites", "Collecting feature lines from sites");
        // With no site given, every site id in the document is opened for read; an id that does
        // not open as a Site is passed over.
        if (_site is not null)
        {
          objectIds = _site.GetFeatureLineIds();
          allFeatureLineIds.AddRange(objectIds.Cast<ObjectId>().ToList());
        }
        else
        {
          // iterate sites and collect feature lines from all sites
          foreach (ObjectId siteId in civilDoc.GetSiteIds())
          {
            if (transaction.GetObject(siteId, OpenMode.ForRead) is Site site)
            {
              objectIds = site.GetFeatureLineIds();
              allFeatureLineIds.AddRange(objectIds.Cast<ObjectId>().ToList());
            }
          }
        }

        // Collect siteless feature lines
        objectIds = civilDoc.GetSitelessFeatureLineIds();
        _logger.LogOperation("GetAllFeatureLines_Siteless", "Collecting siteless feature lines",
            new Dictionary<string, object> { { "SitelessCount", objectIds.Count } });
        allFeatureLineIds.AddRange(objectIds.Cast<ObjectId>().ToList());

        // Collect from current space
        _logger.LogOperation("GetAllFeatureLines_CurrentSpace", "Collecting feature lines from current space");
        BlockTableRecord currentSpace = (BlockTableRecord)transaction.GetObject(DocumentManager.DocumentDatabase.CurrentSpaceId, OpenMode.ForRead);

        // Lines are matched by runtime class name without being opened. A line found here may also
        // have come from a site, which the Distinct below removes. For example, site A,B plus
        // current space A,B,C gives 5 ids, of which 3 are distinct.
        allFeatureLineIds.AddRange(currentSpace.Cast<ObjectId>()
          .Where(id => id.ObjectClass.Name == "AeccDbFeatureLine"));

        var validFeatureLineIds = allFeatureLineIds
          .Where(id => id.IsValid)
          .Distinct()
          .ToList();

        GradingFeatureLinesLogger.Debug($"\nValid feature line IDs: {validFeatureLineIds.Count} of {allFeatureLineIds.Count}\n");

        List<ObjectId> validIds = new List<ObjectId>();
        var featureLinesByName = new List<(string Name, ObjectId ObjectId, Point3d[] PointSnapshot)>();

        string processName = "Getting all existing feature lines";
        // The progress total is the distinct valid count, so it stays correct when lines are
        // skipped or fail.
        OnProcessingStarted(processName, validFeatureLineIds.Count, true);

        try
        {
          _logger.LogOperation("GetAllFeatureLines_Processing", "Processing collected feature lines",
              new Dictionary<string, object> { { "TotalFeatureLines", validFeatureLineIds.Count } });

          int processedCount = 0;
          int skippedCount = 0;
          int errorCount = 0;
          var errorLog = new System.Text.StringBuilder();

          for (int i = 0; i < validFeatureLineIds.Count; i++)
          {
            var objectId = validFeatureLineIds[i];

            try
            {
              // Returns without assigning _featureLineIds or FeatureLinesByName, so results from
              // any earlier run stay in place. The outer finally still runs on this return.
              if (_cancel) { OnProcessingEnded(); transactionContext.Complete(); return; }

              FeatureLine featureLine = transaction.GetObject(objectId, OpenMode.ForRead) as FeatureLine;

              // The as-cast gives null for an object that is not a FeatureLine. Such ids are left
              // out of validIds, and their messages are buffered and flushed every 50 skips.
              if (featureLine is null)
              {
                skippedCount++;
                errorLog.AppendLine($"Skipping invalid feature line: {objectId.Handle.Value}");

                // Batch error logging to avoid spam
                if (skippedCount % 50 == 0)
                {
                  GradingFeatureLinesLogger.Debug(errorLog.ToString());
                  errorLog.Clear();
                }
                continue;
              }

              // An unnamed line is still kept in validIds but is left out of the name list. Names
              // are added per line, so two lines with the same name give two entries.
              if (!string.IsNullOrEmpty(featureLine.Name))
              {
                var pointSnapshot = _featureLineNamesToReuse.Contains(featureLine.Name)
                  ? FeatureLineUtils.SnapshotFeatureLinePoints(featureLine, "feature-line-collection")
                  : null;
                featureLinesByName.Add((featureLine.Name, objectId, pointSnapshot));
              }

              validIds.Add(objectId);
              processedCount++;

              // Reports on every 20th kept line and on the last index. With 45 lines and none
              // skipped, that is at 20, 40 and index 44; at i=19 it shows 45-19-1=25 remaining. If
              // the last id is skipped, the continue bypasses the final report.
              if (processedCount % 20 == 0 || i == validFeatureLineIds.Count - 1)
              {
                string progressMsg = $"Processing {processedCount} of {validFeatureLineIds.Count} feature lines. {validFeatureLineIds.Count - i - 1} remaining...";
                UpdateProgressWithThrottling(progressMsg);
                _logger.LogOperation($"GetAllFeatureLines_Process_{i}", "Processing feature lines batch",
                    new Dictionary<string, object> {
                      { "Processed", processedCount },
                      { "Skipped", skippedCount },
                      { "Errors", errorCount },
                      { "CurrentFeatureLineId", objectId.Handle.Value },
                      { "CurrentFeatureLineName", featureLine.Name }
                  });
              }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
              errorCount++;
            }
            catch (System.Exception ex)
            {
              errorCount++;
              string message = $"Unexpected error processing feature line. ObjectId: {objectId.Handle.Value}";
              _logger.LogError($"GetAllFeatureLines_Process_{i}", message, ex);

              errorLog.AppendLine($"Unexpected error processing feature line {objectId.Handle.Value}: {ex.Message}");
              if (errorCount % 50 == 0)
              {
                GradingFeatureLinesLogger.Debug(errorLog.ToString());
                errorLog.Clear();
              }
            }
          }

          // Flushes any messages left below the batch threshold of 50.
          if (errorLog.Length > 0)
          {
            GradingFeatureLinesLogger.Debug(errorLog.ToString());
          }

          _logger.LogOperation("GetAllFeatureLines_Complete", "Feature line collection completed", new Dictionary<string, object>
          {
            { "ProcessedFeatureLines", validIds.Count },
            { "UniqueNames", featureLinesByName.Count },
            { "Skipped", skippedCount },
            { "Errors", errorCount },
            { "TotalAttempted", validFeatureLineIds.Count }
          });

          GradingFeatureLinesLogger.Debug($"\nProcessing complete: {processedCount} feature lines processed, {skippedCount} skipped, {errorCount} errors\n");

          // Both results are published only after the whole loop finishes. FeatureLinesByName is
          // set on the type, not on this handler, so the last run of any handler overwrites it.
          _featureLineIds = validIds;
          FeatureLineUtils.FeatureLinesByName = featureLinesByName;
        }
        catch (System.Exception ex)
        {
          string message = "Critical failure in feature line collection process";
          _logger.LogError("GetAllFeatureLines_Critical", message, ex);
          GradingFeatureLinesLogger.Debug($"\nCritical error in feature line collection: {ex.Message}\n");
          OnProcessingEnded();
          throw;
        }
        finally
        {
          OnProcessingEnded();
        }

        // Reached only when the loop was neither cancelled nor aborted by the rethrow.
        transactionContext.Complete();
      }
    }
  }
}
