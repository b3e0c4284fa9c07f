namespace GuiKit.Windows
{
    /// <summary>
    /// Click-through overlay window. Override OnPaint to render into it.
    /// </summary>
    public class OverlayWindow : PopupWindow
    {
        public OverlayWindow()
        {
            ClickThrough = true;
            // Invalidate casts Client back to WindowClient, so assigning any other client type
            // makes it throw.
            Client = new WindowClient();
        }

        protected virtual void OnPaint(DrawingContext ctx)
        {
            // Default paint is blue at 20% alpha, so an overlay without an override still shows
            // its bounds.
            ctx.Clear(Color.Blue.WithAlpha(0.2f));
        }

        /// <summary>
        /// We do not want to render all the time. Only when required, so invoking Invalidate triggers redraw.
        /// </summary>
        public void Invalidate()
        {
            ((WindowClient)Client).Invalidate();
        }

        // client that renders the window content through Skia.
        private sealed class WindowClient : GuiKit.Generic.GenericClient, ISkiaClientRendererSite
        {
            public WindowClient()
            {
                Renderer = new SkiaClientRenderer(this);
            }

            public void OnPaint(DrawingContext ctx)
            {
                var wn = (OverlayWindow)Window;
                wn.OnPaint(ctx);
            }
        }
    }
}
