/*
 * Collects the valid ids of feature lines owned by one given site and publishes them through
 * FeatureLineIds. It does not look at siteless lines, current-space lines or other sites, and it
 * builds no name list or point snapshots. Execute works inside one transaction. It opens each id
 * the site reports for read and keeps those that open as a FeatureLine, reporting progress through
 * the base class's OnProcessingStarted, UpdateProgressWithThrottling and OnProcessingEnded. Named
 * lines are only counted, for the final log entry.
 */
namespace EVMENIX.Civil3D.Common.Handlers
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Text;
  using Autodesk.AutoCAD.DatabaseServices;
  using Autodesk.AutoCAD.Runtime;
  using Autodesk.Civil.ApplicationServices;
  using Autodesk.Civil.DatabaseServices;
  using EVMENIX.Civil3D.Common.Loggers;
  using EVMENIX.Civil3D.Common.Managers;
  using EVMENIX.Civil3D.Common.Types;

  /// <summary>
  /// Handles retrieval of feature lines EXCLUSIVELY from a specified Civil 3D Site.
  /// Unlike GetAllFeatureLinesHandler, this handler does not collect siteless or current-space
  /// feature lines. Use this handler when you need only the feature lines owned by a single site.
  /// </summary>
  public class GetFeatureLinesFromSiteHandler : BaseFeatureLineHandler, IGetFeatureLinesHandler
  {
    private readonly Site _site;

    public override FeatureLineProcessType FeatureLineProcessType => FeatureLineProcessType.GetFeatureLinesFromSite;

    /// <summary>
    /// Empty until a run finishes its loop, then replaced by a new list rather than filled.
    /// </summary>
    public List<ObjectId> FeatureLineIds => _featureLineIds;

    private List<ObjectId> _featureLineIds = new List<ObjectId>();

    public GetFeatureLinesFromSiteHandler(Site selectedSite) : base(null)
    {
      _site = selectedSite;
    }

    public override void Execute()
    {
      GetFeatureLinesFromSiteAction();
    }

    /// <summary>
    /// True for any non-null site, even one with no feature lines; the action then runs an empty
    /// loop and publishes an empty list.
    /// </summary>
    public override bool CanRun()
    {
      // CanRun requires a valid site to be provided
      return _site is not null;
    }

    private void GetFeatureLinesFromSiteAction()
    {
      if (!_canRun || _cancel)
      {
        OnProcessingEnded();
        return;
      }

      _logger.LogOperation("GetFeatureLinesFromSite", "Starting site-only feature line collection");

      using (TransactionContext transactionContext = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "GetFeatureLinesFromSiteAction"))
      {
        Transaction transaction = DocumentManager.ActiveDocument.Database.TransactionManager.TopTransaction;

        // Checked again inside the transaction, so a null site or a cancellation ends processing
        // and completes the transaction before anything is read. Only the null case is logged.
        if (_site is null || _cancel)
        {
          if (_site is null)
          {
            _logger.LogOperation("GetFeatureLinesFromSite_NoSite", "No site is specified; cannot retrieve feature lines.");
          }

          OnProcessingEnded();
          transactionContext.Complete();
          return;
        }

        // Collect feature lines exclusively from the specified site
        _logger.LogOperation("GetFeatureLinesFromSite_Site", "Collecting feature lines from site: " + _site.Name);
        ObjectIdCollection objectIds = _site.GetFeatureLineIds();

        // Only invalid ids are dropped; unlike the all-lines collection, there is no Distinct step
        // here.
        var validFeatureLineIds = objectIds
          .Cast<ObjectId>()
          .Where(id => id.IsValid)
          .ToList();

        GradingFeatureLinesLogger.Debug($"\nValid feature line IDs in site '{_site.Name}': {validFeatureLineIds.Count} of {objectIds.Count}\n");

        List<ObjectId> validIds = new List<ObjectId>();
        // Used only for the "UniqueNames" log value; names are neither stored nor compared, so
        // repeated names each count.
        int namedFeatureLineCount = 0;

        string processName = "Getting existing feature lines from site '" + _site.Name + "'";
        OnProcessingStarted(processName, validFeatureLineIds.Count, true);

        try
        {
          _logger.LogOperation("GetFeatureLinesFromSite_Processing", "Processing collected feature lines",
              new Dictionary<string, object> { { "TotalFeatureLines", validFeatureLineIds.Count } });

          int processedCount = 0;
          int skippedCount = 0;
          int errorCount = 0;
          var errorLog = new StringBuilder();

          for (int i = 0; i < validFeatureLineIds.Count; i++)
          {
            var objectId = validFeatureLineIds[i];

            try
            {
              // Returns without assigning _featureLineIds, so an earlier run's result remains. The
              // outer finally still runs.
              if (_cancel) { OnProcessingEnded(); transactionContext.Complete(); return; }

              FeatureLine featureLine = transaction.GetObject(objectId, OpenMode.ForRead) as FeatureLine;

              // Objects that do not open as a FeatureLine are skipped and left out of validIds.
              // Their messages are flushed to the debug log every 50 skips.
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

              if (!string.IsNullOrEmpty(featureLine.Name))
              {
                namedFeatureLineCount++;
              }

              validIds.Add(objectId);
              processedCount++;

              // Reports every 20 kept lines and at the last index. With 30 lines, at i=19 this
              // shows 20 processed and 10 remaining.
              if (processedCount % 20 == 0 || i == validFeatureLineIds.Count - 1)
              {
                string progressMsg = $"Processing {processedCount} of {validFeatureLineIds.Count} feature lines. {validFeatureLineIds.Count - i - 1} remaining...";
                UpdateProgressWithThrottling(progressMsg);
                _logger.LogOperation($"GetFeatureLinesFromSite_Process_{i}", "Processing feature lines batch",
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
              _logger.LogError($"GetFeatureLinesFromSite_Process_{i}", message, ex);

              errorLog.AppendLine($"Unexpected error processing feature line {objectId.Handle.Value}: {ex.Message}");
              if (errorCount % 50 == 0)
              {
                GradingFeatureLinesLogger.Debug(errorLog.ToString());
                errorLog.Clear();
              }
            }
          }

          if (errorLog.Length > 0)
          {
            GradingFeatureLinesLogger.Debug(errorLog.ToString());
          }

          _logger.LogOperation("GetFeatureLinesFromSite_Complete", "Site feature line collection completed", new Dictionary<string, object>
          {
            { "ProcessedFeatureLines", validIds.Count },
            { "UniqueNames", namedFeatureLineCount },
            { "Skipped", skippedCount },
            { "Errors", errorCount },
            { "TotalAttempted", validFeatureLineIds.Count }
          });

          GradingFeatureLinesLogger.Debug($"\nProcessing complete: {processedCount} feature lines processed, {skippedCount} skipped, {errorCount} errors\n");

          // Assigned only after the full loop, so a cancelled or failed run never leaves a partial
          // list.
          _featureLineIds = validIds;
        }
        catch (System.Exception ex)
        {
          string message = "Critical failure in site-only feature line collection process";
          _logger.LogError("GetFeatureLinesFromSite_Critical", message, ex);
          GradingFeatureLinesLogger.Debug($"\nCritical error in site feature line collection: {ex.Message}\n");
          OnProcessingEnded();
          throw;
        }
        finally
        {
          OnProcessingEnded();
        }

        // Reached only on normal completion of the loop.
        transactionContext.Complete();
      }
    }
  }
}
