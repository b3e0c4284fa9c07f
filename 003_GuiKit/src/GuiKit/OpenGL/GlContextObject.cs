using System;

namespace GuiKit.OpenGL
{
    /// <summary>
    /// Base of objects that own GL names. It must be created while a GlContext is current; the
    /// context keeps it until it is disposed, and disposes whatever is still alive when the
    /// context itself is destroyed, so no GL name outlives its context.
    /// </summary>
    public abstract class GlContextObject : IDisposable
    {
        protected GlContextObject()
        {
            m_context = GlContext.Current;
            if (m_context == null)
                throw new InvalidOperationException("No OpenGL context is current on this thread");
            m_context.Register(this);
        }

        /// <summary>
        /// Subclasses delete their GL names first, then call this.
        /// </summary>
        public virtual void Dispose()
        {
            if (m_context != null)
            {
                m_context.Unregister(this);
                m_context = null;
            }
        }

        private GlContext m_context;
    }
}
