namespace QuameRio
{
    public enum BlendColorspace
    {
        Linear,
        SRgb,
        // the same two modes under the names the drawables and the data shader use
        SRGB = SRgb,
        /// <summary>
        /// Aliases share their base values, so a switch cannot list an alias beside its base
        /// member.
        /// </summary>
        Premultiplied = Linear,
        Straight = SRgb,
        LINEAR_DST = Linear,
        STANDARD = SRgb,
    }
}
