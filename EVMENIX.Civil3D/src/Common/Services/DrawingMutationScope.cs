using System;

namespace EVMENIX.Civil3D.Common.Services
{
    /// <summary>
    /// Marks passes that must not change the drawing, such as previews. Inside a read-only scope a
    /// requested flatten is kept off the source entity and applied to the copied points only.
    /// </summary>
    public static class DrawingMutationScope
    {
        [ThreadStatic]
        private static int _readOnlyDepth;

        public static bool IsReadOnly => _readOnlyDepth > 0;

        /// <summary>
        /// Enters a read-only scope until the returned object is disposed; scopes nest.
        /// </summary>
        public static IDisposable EnterReadOnly()
        {
            _readOnlyDepth++;
            return new ReadOnlyScope();
        }

        /// <summary>
        /// No flatten keeps the elevation; a flatten rewrites the entity, or, inside a read-only
        /// scope, zeroes only the copied elevation.
        /// </summary>
        public static FlattenMode ResolveFlatten(bool flatten)
        {
            if (!flatten)
            {
                return FlattenMode.PreserveElevation;
            }

            return IsReadOnly ? FlattenMode.ZeroCopiedElevation : FlattenMode.RewriteEntity;
        }

        public static bool WritesToEntity(FlattenMode mode) => mode == FlattenMode.RewriteEntity;

        public static bool ZeroesCopiedElevation(FlattenMode mode) => mode != FlattenMode.PreserveElevation;

        private sealed class ReadOnlyScope : IDisposable
        {
            private bool _disposed;

            public void Dispose()
            {
                if (!_disposed)
                {
                    _disposed = true;
                    _readOnlyDepth--;
                }
            }
        }
    }
}
