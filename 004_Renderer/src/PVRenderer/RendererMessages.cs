namespace PVRenderer
{
  public class RendererMessages
  {
    /// <summary>
    /// Values start at 0x8001 and the rest follow in order, so inserting a member shifts every
    /// later value.
    /// </summary>
    public enum MESSAGES
    {
      HIDE_RENDERER_MSG = 0x8001,
      CLOSE_RENDERER_MSG,
      SHOW_RENDERER_MSG,
      SHOW_RENDERER_IF_NECESSARY_MSG // shows the window only if it is of site for some reason
      
    };
  }
}
