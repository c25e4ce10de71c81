/*
 * Holds static per-frame rendering counters that other code increments directly. Frame advances
 * FrameCount and zeroes every other counter. Print must therefore run before Frame to log the
 * frame just finished rather than zeros.
 */
using QuameRio.OpenGL;

namespace QuameRio
{
    public static class GlStats
    {
        public static long FrameCount;
        public static long RenBuffers;
        public static long DrawElements;
        public static long DrawElementsQuads;
        public static long Fills;
        public static long FilledVertexes;
        public static long Texture;
        public static long WrapTexture;
        public static long SmoothTexture;
        public static long Premultiplied;
        public static long Scissors;

        public static void Frame()
        {
            FrameCount++;
            RenBuffers = 0;
            DrawElements = 0;
            DrawElementsQuads = 0;
            Fills = 0;
            FilledVertexes = 0;
            Texture = 0;
            Scissors = 0;
            WrapTexture = 0;
            SmoothTexture = 0;
            Premultiplied = 0;
        }

        public static void Print()
        {
            // FrameCount is never reset, so frame{0} is a running frame index.
            Base.Log.WriteDebug("frame{0}: {1} renbuffers, {2} drawelements, {3} quads, {4} fills, {5} vertexes, {6} textures, {7} wraps, {8} smooths, {9} premultiplied, {10} scissors", FrameCount, RenBuffers, DrawElements, DrawElementsQuads, Fills, FilledVertexes, Texture, WrapTexture, SmoothTexture, Premultiplied, Scissors);
        }
    }
}
