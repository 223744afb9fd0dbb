using System.Collections.Generic;
using System.Drawing;

namespace WeldeLio
{
    /// <summary>
    /// A window on screen for the click modes of SelectionForm: its bounds and its child controls,
    /// all in screen coordinates.
    /// </summary>
    internal sealed class WindowRegion
    {
        public Rectangle Bounds;
        public readonly List<Rectangle> Children = new List<Rectangle>();
    }
}
