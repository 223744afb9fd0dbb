using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Win32;
using IO = System.IO.File;

namespace BeltaRel
{
    /// <summary>
    /// The viewer tools in toolbar order: move, crop, mosaic, text and sticker.
    /// </summary>
    internal enum ViewerTool { Move, Crop, Mosaic, Text, Sticker }
}
