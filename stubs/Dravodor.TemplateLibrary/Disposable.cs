// Small working replacement for Dravodor.TemplateLibrary.Disposable: the dispose pattern as a base class.
using System;

namespace Dravodor.TemplateLibrary
{
    public abstract class Disposable : IDisposable
    {
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        /// <summary>
        /// Disposes the object, if any, and clears the reference.
        /// </summary>
        protected static void TryDisposeAndClear<T>(ref T value) where T : class, IDisposable
        {
            var disposable = value;
            value = null;
            if (disposable != null)
                disposable.Dispose();
        }
    }
}
