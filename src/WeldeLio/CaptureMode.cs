/*
 * Defines six capture modes: region, window, control, full, scroll and fixed.
 */
namespace WeldeLio
{
    internal enum CaptureMode { Region, Window, Control, Full, Scroll, Fixed }
}
