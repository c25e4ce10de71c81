namespace QuameRio
{
    /// <summary>
    /// Values are not sequential. Top, middle and bottom rows start at 1, 16 and 256. The justify
    /// members use 1024, 2048 and 0x1000 (4096).
    /// </summary>
    public enum ContentAlignment
    {
        /// <summary>
        /// Written in hex; equals 4096, twice MiddleJustify.
        /// </summary>
        TopJustify = 0x1000,
        MiddleJustify = 2048,
        BottomJustify = 1024,
        //
        // Summary:
        //     Content is vertically aligned at the bottom, and horizontally aligned at the
        //     center.
        BottomCenter = 512,
        //
        // Summary:
        //     Content is vertically aligned at the bottom, and horizontally aligned on the
        //     left.
        BottomLeft = 256,
        //
        // Summary:
        //     Content is vertically aligned at the bottom, and horizontally aligned on the
        //     right.
        BottomRight = 1536,
        //
        // Summary:
        //     Content is vertically and horizontally aligned on the middle.
        MiddleCenter = 32,
        //
        // Summary:
        //     Content is vertically aligned in the middle, and horizontally aligned on the
        //     left.
        MiddleLeft = 16,
        //
        // Summary:
        //     Content is vertically aligned in the middle, and horizontally aligned on the
        //     right.
        MiddleRight = 64,
        //
        // Summary:
        //     Content is vertically aligned at the top, and horizontally aligned at the center.
        TopCenter = 2,
        //
        // Summary:
        //     Content is vertically aligned at the top, and horizontally aligned on the right.
        TopRight = 4,
        //
        // Summary:
        //     Content is vertically aligned at the top, and horizontally aligned on the left.
        TopLeft = 1,
    }
}
