/*
 * Hands out pooled OpenGL array buffers that stream quad vertex data. Get reuses the buffer most
 * recently returned through Discard, or generates a new one, then resets its quad count and
 * reallocates storage for min(maxfill, 4000) vertexes of 20 bytes each. AddVertexes then appends
 * whole quads after those already written, until Discard puts the buffer back in the shared cache.
 */
using System.Collections.Generic;
using QuameRio.OpenGL;

namespace QuameRio
{
    public class RenBuffer
    {
        public static readonly int __maxvertexcount = 4000;
        static List<RenBuffer> __cache = new List<RenBuffer>();
        public uint Buffer;
        public int Quads;
        int _maxfillvertexes;
        
        public static RenBuffer Get(int maxfill)
        {
            RenBuffer buf;
            if (__cache.Count != 0) {
                buf = __cache[__cache.Count - 1];
                __cache.RemoveAt(__cache.Count - 1);
            } else {
                buf = new RenBuffer();
            }
            buf.Quads = 0;
            buf._maxfillvertexes = System.Math.Min(maxfill, __maxvertexcount);
            Gl.glBindBuffer(Gl.GL_ARRAY_BUFFER, buf.Buffer);
            // Passing no data only reserves storage (maxfill 100 gives 2000 bytes) and drops
            // whatever a reused buffer held.
            Gl.glBufferData(Gl.GL_ARRAY_BUFFER, 20 * buf._maxfillvertexes, System.IntPtr.Zero, Gl.GL_STREAM_DRAW);
            return buf;
        }

        public static void Discard(RenBuffer buf)
        {
            __cache.Add(buf);
        }

        /// <summary>
        /// Appends whole quads from v[start..start+n) after the quads already filled; returns how many vertexes fit.
        /// </summary>
        public unsafe int AddVertexes(Vertex[] v, int start, int n)
        {
            // Remaining room in vertexes, rounded down to whole quads by & ~3: with Quads 998, n
            // 10 gives min(10, 8) = 8, and n 7 gives 4.
            var count = System.Math.Min(n, _maxfillvertexes - Quads * 4) & ~3;
            if (count == 0)
                return 0;
            Gl.glBindBuffer(Gl.GL_ARRAY_BUFFER, Buffer);
            fixed (Vertex* p = v) {
                // Each quad is 4 vertexes of 20 bytes, so the quads already filled occupy Quads *
                // 80 bytes.
                Gl.glBufferSubData(Gl.GL_ARRAY_BUFFER, Quads * 80, count * 20, p + start);
            }
            Quads += count / 4;
            return count;
        }

        private RenBuffer()
        {
            Gl.glGenBuffers(1, out Buffer);
        }

        public string PrintableId => "f" + Buffer.ToString();
    }
}
