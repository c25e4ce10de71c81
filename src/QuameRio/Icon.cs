using System.Drawing;

namespace QuameRio
{
    /// <summary>
    /// When drawing an icon, either called a Texture for historic reasons or created from an Image,
    /// for explicit SVG Icons, no U1, V1, U2, V2 should be set. The icon will be drawn either to fit the current Widget
    /// size or to fit the size declared in the Size field if not available or the Widget size is zero
    /// (as is the case during GetDesiredSize of an Icon).
    /// For clipped icons or SVG strings with Rectangles in it like "#crop(...)", U1, V1, U2, V2 may be set.
    /// The rendering will then draw the icon to fit the Widget size or the Size field of the icon. But the UV coordinates of
    /// the icon will be in relation to the original SVG image size (see SvgTexture.Dimension)
    /// When reading SVG files as if they were bitmap textures with a predefined size (for example the test runner
    /// has a bitmap selector tab that can be used to select sub-images of a larger test bed)
    /// The icon definition should be SVG, and should have perhaps "#resize(...)" specified. Its width and height
    /// should be determined from the SVG dimension and whatever resize specification appears after it.
    /// Then the U1, V1, U2, V2 are set in relation to the original SVG texture size (in its original size) as determined
    /// from SvgSource.Dimension.
    /// This Icon class is used to specify sprite icons at the individual widget level.
    /// The desired size of an icon should be computed by multiplying Width and Height with its Scale. 
    /// </summary>
    public class Icon
    {
        // UV coordinates - should be same as in ImageDefinition.
        public float U1, V1, U2, V2;

        // Source set by caller. Is the texture for ImageDefinitions, and is the svgsource for 'external' SVGs.
        public DeviceTexture Texture;

        /// <summary>
        /// HasAlpha, Smooth and Premultiplied share their names with the flags on ImageDefinition,
        /// so copy them across together.
        /// </summary>
        public bool HasAlpha;

        // Color set by caller for single-pixel texture images. (Used to be for single-pixel Textures.)
        public Color? Color;

        /// <summary>
        /// Draw size to use when the widget size is zero, as during GetDesiredSize. U1, V1, U2 and
        /// V2 stay relative to the original SVG size, not to this.
        /// </summary>
        public Size Size;

        public bool Smooth;

        public bool Premultiplied;

        public bool Wrap;
    }
}
