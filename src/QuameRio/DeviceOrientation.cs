/*
 * Lists four screen rotations in 90-degree steps, from 0 to 270.
 */
namespace QuameRio
{
    public enum DeviceOrientation
    {
        Rotate_0,
        Rotate_90,
        Rotate_180,
        Rotate_270,
    }
}
