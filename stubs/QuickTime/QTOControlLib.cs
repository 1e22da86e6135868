// Stand-in for the QuickTime control type library (QTOControlLib), which is not here.
namespace QTOControlLib
{
  public enum QTSizingModeEnum
  {
    qtMovieFitsControl = 1,
    qtMovieFitsControlMaintainAspectRatio = 2
  }
}
