/*
 * Converts a monitor's edge coordinates into a left, top, width and height rectangle and rejects
 * empty or inverted areas; for example, (0, 0, 1920, 1080) gives width 1920 and height 1080.
 */
namespace BelriNix.Player.Windows.SponsorPlayback;
public readonly record struct OverlayBounds(int Left,int Top,int Width,int Height);
public static class OverlayBoundsCalculator{
 public static OverlayBounds FromMonitorRectangle(int left,int top,int right,int bottom)
 {
  if(right<=left||bottom<=top)throw new ArgumentOutOfRangeException(nameof(right),"A área do monitor precisa ter largura e altura positivas.");
  return new(left,top,right-left,bottom-top);
 }
}
