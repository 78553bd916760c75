/*
 * Selects the effect MosaicProcessor.ApplyEffect uses to cover a region.
 */
namespace MosaicCensorSystem.Detection
{
    /// <summary>검열 효과.</summary>
    public enum CensorType
    {
        Mosaic,
        Blur,
        BlackBox,
    }
}
