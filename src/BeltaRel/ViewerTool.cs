/*
 * Defines five tool values: move, crop, mosaic, text and sticker.
 */
namespace BeltaRel
{
    internal enum ViewerTool { Move, Crop, Mosaic, Text, Sticker }
}
