using System;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.ApplicationServices;

namespace EVMENIX.Civil3D.Common.Services
{
    /// <summary>
    /// Gives each open document an id that stays the same while it is open and differs when the
    /// drawing is opened again.
    /// </summary>
    public static class DrawingSessionIdentityService
    {
        private static readonly ConditionalWeakTable<Document, string> SessionIds = new ConditionalWeakTable<Document, string>();

        public static string Get(Document document)
        {
            if (document == null)
            {
                return null;
            }

            return SessionIds.GetValue(document, _ => Guid.NewGuid().ToString("N"));
        }
    }
}
