namespace DordeLix.Core;

using System;

/// <summary>
/// Immutable top-level window dimensions used by the first-launch size.
/// </summary>
/// <param name="Width">Preferred outer width in device-independent units.</param>
/// <param name="Height">Preferred outer height in device-independent units.</param>
/// <param name="MinWidth">Largest minimum width accepted on the current work area.</param>
/// <param name="MinHeight">Largest minimum height accepted on the current work area.</param>
public sealed record LauncherWindowSize(double Width,double Height,double MinWidth,double MinHeight);

/// <summary>
/// Calculates the launcher's first applied footprint from the physical work area.
/// </summary>
public static class LauncherWindowLayout
{
 /// <summary>Returns the largest up-to-1190x860 window that fits a 12 px margin.</summary>
 public static LauncherWindowSize Fit(double workWidth,double workHeight,double dpi)
 {
  if(!double.IsFinite(workWidth)||!double.IsFinite(workHeight)||!double.IsFinite(dpi)||
   workWidth<=0||workHeight<=0||dpi<=0)throw new ArgumentException("Invalid monitor working area.");
  // For example, at 144 dpi the scale is 1.5, so a 2560 px wide work area gives 1706.7 units,
  // minus 24 for a 12 unit margin on each side.
  double scale=dpi/96;
  // The floor of 1 keeps the sizes positive on a work area smaller than the margins.
  double maxWidth=Math.Max(1,workWidth/scale-24),maxHeight=Math.Max(1,workHeight/scale-24);
  // The minimum size is capped by the same limit, so it never exceeds the usable area: on 1366x768
  // at 96 dpi the result is 1190x744 with a minimum of 900x480.
  return new(Math.Min(1190,maxWidth),Math.Min(860,maxHeight),
   Math.Min(900,maxWidth),Math.Min(480,maxHeight));
 }
}
