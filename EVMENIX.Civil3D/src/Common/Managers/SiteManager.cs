/*
 * Keeps a per-instance list of Civil 3D site names and a parallel list of their object ids, and
 * uses them to resolve, create and check sites. The constructor fills both lists from the active
 * civil document with one name per id, so a name's index in SiteNames is its id's index in
 * SiteIds. GetSite, CreateSite and the SelectedSite setter read or extend that pair and depend on
 * the pairing. Each database read runs inside its own TransactionContext scope, which is completed
 * before returning so that it commits when disposed. The static members ignore the cached lists
 * and query the active document on every call.
 */
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Types;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EVMENIX.Civil3D.Common.Managers
{
    public class SiteManager
    {
        private Autodesk.AutoCAD.ApplicationServices.Document _doc;
        private CivilDocument _civilDoc;
        private Autodesk.AutoCAD.DatabaseServices.Database _db;
        private List<string> _siteNames;
        private Site _selectedSite;
        /// <summary>
        /// Parallel to _siteNames by index; within this class both lists are only ever appended to
        /// after construction.
        /// </summary>
        private List<Autodesk.AutoCAD.DatabaseServices.ObjectId> _siteIds;

        public List<Autodesk.AutoCAD.DatabaseServices.ObjectId> SiteIds 
        {  
            get => _siteIds;
            set => _siteIds = value;
        }

        public List<string> SiteNames 
        {  
            get => _siteNames;
            set => _siteNames = value;
        }

        public Site SelectedSite 
        { 
            get => _selectedSite;
            // The name and the id are appended together when the id is not yet listed, so the
            // two lists keep the same index pairing.
            set
            {
                // The field is set even when either list is null, and in that case the lists are
                // left untouched.
                _selectedSite = value;

                // Update site names and site ids
                if (_siteNames != null && _siteIds != null && !_siteIds.Any(sN => sN.Equals(value.ObjectId)))
                {
                    _siteNames.Add(value.Name);
                    _siteIds.Add(value.ObjectId);
                }
            }
        }

        public SiteManager()
        {
            _doc = DocumentManager.ActiveDocument;
            _civilDoc = CivilApplication.ActiveDocument;
            _db = _doc.Database;
            // GetSiteIds yields an untyped collection, so Cast is needed before it can become a
            // List of ObjectId.
            SiteIds = _civilDoc.GetSiteIds().Cast<Autodesk.AutoCAD.DatabaseServices.ObjectId>().ToList();
            // Each name is read through GetSiteName, which opens its own transaction per id. An id
            // that cannot be read leaves null at its index, so the two lists stay the same length.
            SiteNames = SiteIds.Select(GetSiteName).ToList();
        }

        /// <summary>
        /// Finds the name in the cached SiteNames and opens the id at the same index in SiteIds:
        /// with names ["A", "B"], "B" gives index 1 and so SiteIds[1]. IndexOf returns the first
        /// match, so with duplicate names the earliest listed site wins. A site added by other code
        /// after construction is not found.
        /// </summary>
        public Site GetSite(string siteName)
        {
            if (string.IsNullOrEmpty(siteName)) return null;

            using (var _ = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, nameof(GetSite)))
            {
                // This is the transaction the scope above just started on the active document.
                var transaction = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
                var idx = SiteNames.IndexOf(siteName);
                if (idx < 0)
                {
                    // Complete only marks the scope to commit; the commit happens when the using
                    // block disposes it.
                    _.Complete();
                    return null;
                }

                var siteId = SiteIds[idx];
                
                // Because Complete only sets a flag, the GetObject call below still runs inside
                // the open transaction.
                _.Complete();
                return transaction.GetObject(siteId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Site;
            }
        }

        /// <summary>
        /// Works like GetSite but builds the id and name lists fresh from the active civil
        /// document, so it sees sites added since any SiteManager was built. Names are read through
        /// GetStaticSiteName, which relies on the transaction opened below being the top one.
        /// </summary>
        public static Site GetStaticSite(string siteName)
        {
            if (string.IsNullOrEmpty(siteName)) return null;

            using (var _ = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, nameof(GetStaticSite)))
            {
                var transaction = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
                List<Autodesk.AutoCAD.DatabaseServices.ObjectId> siteIds = CivilApplication.ActiveDocument
                        .GetSiteIds()
                        .Cast<Autodesk.AutoCAD.DatabaseServices.ObjectId>()
                        .ToList();

                var idx = siteIds
                    .Select(site => GetStaticSiteName(site))
                    .ToList()
                    .IndexOf(siteName);

                if (idx >= 0)
                {
                    var siteId = siteIds[idx];
                
                    _.Complete();
                    return transaction.GetObject(siteId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Site;
                }
                else
                {
                    _.Complete();
                }
            }

            return null;
        }

        /// <summary>
        /// Adds a new site to the civil document and appends its name and id to the cached lists,
        /// creating either list if it is null, so later GetSite calls can find it by name. The
        /// stored name is the one read back from the created site. The scope is completed so the
        /// site is committed when the using block ends; without Complete it would be aborted.
        /// </summary>
        public Site CreateSite(string siteName)
        {
            if (string.IsNullOrEmpty(siteName)) return null;

            using (var _ = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, nameof(CreateSite)))
            {
                var transaction = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
                Autodesk.AutoCAD.DatabaseServices.ObjectId siteId = Site.Create(_civilDoc, siteName);
                Site site = transaction.GetObject(siteId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Site;
            
                if (SiteNames != null)
                {
                    SiteNames.Add(site.Name);
                }
                else
                {
                    SiteNames = new List<string>() { site.Name };
                }

                if (SiteIds != null)
                {    
                    SiteIds.Add(site.ObjectId);
                }
                else
                {
                    SiteIds = new List<Autodesk.AutoCAD.DatabaseServices.ObjectId>() { site.ObjectId };
                }
                
                _.Complete();
                return site;
            }
        }

        /// <summary>
        /// Adds a site to a feature line.
        /// </summary>
        /// <param name="edgeWrapper">The edge to which to add a site.</param>
        /// <param name="site">The site to which to add.</param>
        public void AddFeatureLineToSite(ref EdgeWrapperBase edgeWrapper, Site site)
        {
            try
            {
                if (edgeWrapper is null || site is null)
                { 
                    return; 
                }
                // A missing, invalid or erased feature line returns early and leaves the
                // attributes untouched.
                if (edgeWrapper.FeatureLineReference is null 
                    || !edgeWrapper.FeatureLineReference.ObjectId.IsValid
                    || edgeWrapper.FeatureLineReference.ObjectId.IsErased)
                { 
                    return; 
                }

                // Only the wrapper's site result attributes are written and a debug line is
                // logged; nothing on the site or feature line object is changed here.
                edgeWrapper.Attributes.SiteResult.ActionResultType = ActionResultType.Valid;
                edgeWrapper.Attributes.SiteResult.Value = site.Name;
                edgeWrapper.Attributes.SiteResult.HandleId = site.ObjectId.Handle.ToString();

                GradingFeatureLinesLogger.Debug(
                    $"\n" +
                    $"Lot Line {edgeWrapper.FeatureLineReference.ObjectId.Handle} moved to site {site.Name}" +
                    $"\n");
            }
            catch (Exception ex)
            {
                if (edgeWrapper.Attributes != null)
                {
                    edgeWrapper.Attributes.SplitResult.ActionResultType = ActionResultType.Invalid;
                    edgeWrapper.Attributes.SplitResult.Value = ex.Message;
                }
            }
        }

        /// <summary>
        /// Opens the id for read in its own scope and returns the site's name. Null comes back when
        /// the id is not a Site or when any exception occurs; exceptions are logged as warnings
        /// rather than thrown.
        /// </summary>
        public string GetSiteName(Autodesk.AutoCAD.DatabaseServices.ObjectId siteId)
        {
            try
            {
                using (var _ = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, nameof(GetSiteName)))
                {
                    var transaction = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
                    var site = transaction.GetObject(siteId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Site;
                    _.Complete();
                    return site?.Name;
                }
            }
            catch (Exception ex)
            {
                GradingFeatureLinesLogger.Instance.LogMessage($"Could not get site {siteId}: {ex.Message}", LogLevel.Warning);
                GradingFeatureLinesLogger.Debug($"\nCould not get site {siteId}" + ex.Message);
            }

            return null;
        }
    

        /// <summary>
        /// Gets a site name from the top transaction of the document database.
        /// </summary>
        public static string GetStaticSiteName(Autodesk.AutoCAD.DatabaseServices.ObjectId siteId)
        {
            // Precondition: a transaction must already be open on that database, because
            // TopTransaction is used directly and no scope is started.
            return (DocumentManager.DocumentDatabase.TransactionManager.TopTransaction.GetObject(siteId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Site)?.Name;
        }

        /// <summary>
        /// Whether a requested site name can currently resolve to a Civil3D site.
        /// Blank names are treated as valid.
        /// </summary>
        internal static bool CanGetSiteByName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return true;
            }

            // A non-blank name counts as resolvable only when GetStaticSite finds a site with that
            // name and that site's name is itself non-blank.
            return !string.IsNullOrWhiteSpace(GetStaticSite(name)?.Name);
        }

        /// <summary>
        /// Checks if a feature line is assigned to a site by comparing ObjectIds using direct enumeration
        /// </summary>
        public bool IsFeatureLineInSite(Autodesk.AutoCAD.DatabaseServices.ObjectId featureLineObjectId, Site site)
        {
            try
            {
                // An invalid id or a null site answers false without touching the site.
                if (!featureLineObjectId.IsValid || site is null || !site.ObjectId.IsValid)
                {
                    return false;
                }

                Autodesk.AutoCAD.DatabaseServices.ObjectIdCollection siteFeatureLineIds = site.GetFeatureLineIds();
                // Linear scan over every feature line id of the site; any exception raised by the
                // site is logged and reported as false.
                return siteFeatureLineIds.Cast<Autodesk.AutoCAD.DatabaseServices.ObjectId>()
                    .Any(siteFeatureLineId => siteFeatureLineId == featureLineObjectId);
            }
            catch (Exception ex)
            {
                GradingFeatureLinesLogger.Debug("\nError checking if feature line is in site: " + ex.Message + "\n");
                return false;
            }
        }
    }
}
