namespace GuiKit.OpenGL
{
    /// <summary>
    /// Callbacks of a window client drawn through OpenGL. Each is called with the client's GL
    /// context current: after the context is created, once per frame (the caller swaps buffers
    /// afterwards), and before the context is destroyed.
    /// </summary>
    public interface IOpenGLClientRendererSite
    {
        void OnDidCreateOpenGLContext();
        void OnHandleRender();
        void OnWillDestroyOpenGLContext();
    }
}
