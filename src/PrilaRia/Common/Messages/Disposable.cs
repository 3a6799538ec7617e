/*
 * Base implementation of the dispose pattern. Dispose and the finalizer both go through
 * Dispose(bool), which runs the overridable hooks at most once and skips the managed hook when
 * called from the finalizer.
 */
using System;
using PrilaRia.Common.Messages;

namespace PrilaRia.Common.Messages {
    public class Disposable : IDisposable {
        private bool disposed = false;

        public void Dispose() {
            Dispose(true);
            // Cleanup has already run, so the finalizer is no longer needed for this instance.
            GC.SuppressFinalize(this);
        }

        protected void Dispose(bool disposing) {
            if (!this.disposed) {
                if (disposing) {
                    DisposeManagedResources();
                }
                DisposeUnmanagedResources();
                disposed = true;
            }
        }

        protected virtual void DisposeUnmanagedResources() {
        }

        protected virtual void DisposeManagedResources() {
        }

        ~Disposable() {
            Dispose(false);
        }
    }
}
