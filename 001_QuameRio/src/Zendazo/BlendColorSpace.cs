namespace QuameRio
{
    public enum BlendColorspace
    {
        Linear,
        SRgb,
    }
}
