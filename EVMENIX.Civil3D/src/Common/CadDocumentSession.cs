/*
 * Bundles one AutoCAD document with its database and a generation number; the generation doubles
 * as the session's Id, and an internal flag can mark the session invalidated.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using System.Globalization;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// Identifies one AutoCAD document/database pair for session-scoped caches.
    /// </summary>
    public sealed class CadDocumentSession
    {
        internal CadDocumentSession(
            Document document,
            Database database,
            long generation)
        {
            Document = document;
            Database = database;
            Generation = generation;
            // The Id is the generation as invariant-culture digits, e.g. 42 becomes "42" whatever
            // the machine's locale.
            Id = generation.ToString(CultureInfo.InvariantCulture);
        }

        public Document Document { get; private set; }
        public Database Database { get; private set; }
        public long Generation { get; private set; }
        public string Id { get; private set; }
        internal bool IsInvalidated { get; set; }
    }
}
