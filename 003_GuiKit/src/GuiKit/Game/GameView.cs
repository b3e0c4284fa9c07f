/*
 * Base game screen: attaching to a GameClient registers tick with AnimationTimer, and each tick
 * runs OnUpdate and then asks the client to redraw. Drawing, key and pointer input are forwarded
 * to virtual hooks for subclasses.
 */
namespace GuiKit.Game
{
  public class GameView
  {
    public GameView() { Background = Color.CornflowerBlue; }

    public Color Background;

    void tick()
    {
      OnUpdate();
      // The field is read once, so the null check and Redraw use the same value even if OnDetach
      // clears it in between.
      var client = this.client;
      if (client != null) client.Redraw();
    }

    GameClient client;
    public virtual void OnAttach(GameClient client)
    {
      this.client = client;
      AnimationTimer.Register(tick);
    }
    public virtual void OnDetach(GameClient client)
    {
      // The timer is revoked before the client is cleared, so no later tick finds a detached view.
      AnimationTimer.Revoke(tick);
      this.client = null;
    }
    protected virtual void OnUpdate()
    {
    }
    protected virtual void OnDraw(DrawingContext ctx)
    {
      ctx.Clear(Background);
    }
    internal void RenderFrame(DrawingContext ctx) { OnDraw(ctx); }
    protected virtual void OnKeyEvent(Key key)
    {
    }
    internal void HandleKey(Key key) { OnKeyEvent(key); }
    protected virtual void OnPointerEvent(PointerEvent e, int pointerId, Vector pt)
    {
    }
    internal void HandlePointer(PointerEvent type, int pointerId, Vector pt) { OnPointerEvent(type, pointerId, pt); }
  }
}
