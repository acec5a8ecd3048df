using System;
using System.Collections.Generic;

namespace EVMENIX.Civil3D.Common.Services
{
    /// <summary>
    /// Telemetry context kept per drawing (by document name): the command that is running, the
    /// web UI's session id and the signed-in user as the web UI reported them. A null or blank
    /// document name has no context.
    /// </summary>
    public static class PluginTelemetrySessionContextService
    {
        private static readonly object _lock = new object();
        private static readonly Dictionary<string, DrawingContext> _contexts =
            new Dictionary<string, DrawingContext>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The user the web UI says is signed in.
        /// </summary>
        public sealed class ActorIdentityContext
        {
            public string DistinctId { get; set; }
            public string UserId { get; set; }
            public string Email { get; set; }
            public string CompanyId { get; set; }
            public string UserType { get; set; }
        }

        /// <summary>
        /// Records the telemetry name of the command now running for the drawing, e.g. "run_2d".
        /// </summary>
        public static void SetActiveCommand(string documentName, string commandName)
        {
            Update(documentName, context => context.ActiveCommand = commandName);
        }

        public static string GetActiveCommand(string documentName)
        {
            return Read(documentName, context => context.ActiveCommand);
        }

        public static void ClearActiveCommand(string documentName)
        {
            Update(documentName, context => context.ActiveCommand = null);
        }

        public static void SetFrontendSessionId(string documentName, string sessionId)
        {
            Update(documentName, context => context.FrontendSessionId = sessionId);
        }

        public static string GetFrontendSessionId(string documentName)
        {
            return Read(documentName, context => context.FrontendSessionId);
        }

        /// <summary>
        /// Replaces the drawing's identity with a copy of the one given.
        /// </summary>
        public static void SetActorIdentity(string documentName, ActorIdentityContext identity)
        {
            ActorIdentityContext copy = identity == null ? null : Copy(identity);
            Update(documentName, context => context.Actor = copy);
        }

        /// <summary>
        /// A copy of the drawing's identity, or null.
        /// </summary>
        public static ActorIdentityContext GetActorIdentity(string documentName)
        {
            return Read(documentName, context => context.Actor == null ? null : Copy(context.Actor));
        }

        private static void Update(string documentName, Action<DrawingContext> change)
        {
            if (string.IsNullOrWhiteSpace(documentName))
            {
                return;
            }

            lock (_lock)
            {
                if (!_contexts.TryGetValue(documentName, out DrawingContext context))
                {
                    context = new DrawingContext();
                    _contexts[documentName] = context;
                }

                change(context);
            }
        }

        private static T Read<T>(string documentName, Func<DrawingContext, T> read)
        {
            if (string.IsNullOrWhiteSpace(documentName))
            {
                return default;
            }

            lock (_lock)
            {
                return _contexts.TryGetValue(documentName, out DrawingContext context) ? read(context) : default;
            }
        }

        private static ActorIdentityContext Copy(ActorIdentityContext identity)
        {
            return new ActorIdentityContext
            {
                DistinctId = identity.DistinctId,
                UserId = identity.UserId,
                Email = identity.Email,
                CompanyId = identity.CompanyId,
                UserType = identity.UserType
            };
        }

        private sealed class DrawingContext
        {
            public string ActiveCommand;
            public string FrontendSessionId;
            public ActorIdentityContext Actor;
        }
    }
}
