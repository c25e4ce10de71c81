using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace QuameRio
{
    public abstract class FontTexture : IDisposable
    {
        /// <summary>
        /// Clears all glyphs from the page, without freeing the
        /// memory and texture id.
        /// </summary>
        public virtual void Clear()
        {
            // Only the bookkeeping is reset, so new rows start again at y 0 over the old pixels.
            _rows.Clear();
            _ytaken = 0;
        }

        /// <summary>
        /// Allocates a spot for the glyph in an existing row whose height
        /// is equal to the glyph height, or 1 or 2 pixels taller.
        /// </summary>
        /// <returns></returns>
        public bool Allocate(int w, int h, out int x, out int y)
        {
            // Always canibalize another line of the same size in preference to a bigger one.
            foreach (var fl in _rows)
            {
                // Pass order is exact height, then 1 taller, then 2 taller. Rows shorter than the
                // glyph never match.
                if (fl.Height == h)
                {
                    if (Allocate(fl, w, out x, out y))
                        return true;
                }
            }

            foreach (var fl in _rows)
            {
                if (fl.Height - h == 1)
                {
                    if (Allocate(fl, w, out x, out y))
                        return true;
                }
            }

            // at this point we have a bunch of waste, because the columns are taller.

            foreach (var fl in _rows)
            {
                if (fl.Height - h == 2)
                {
                    if (Allocate(fl, w, out x, out y))
                        return true;
                }
            }

            // No row of height h to h+2 had room. The zero x and y must not be used; a new row is
            // needed.
            x = 0;
            y = 0;
            return false;
        }

        /// <summary>
        /// Allocates a spot in a particular row/line.
        /// </summary>
        /// <param name="fl"></param>
        /// <param name="w"></param>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        public bool Allocate(FontAllocationLine fl, int w, out int x, out int y)
        {
            // Rows fill left to right. A row at Width 10 given w 6 returns x 10 and moves Width to
            // 16.
            if (fl.Width + w <= FontDeviceTexture.MaxTextureSize)
            {
                x = fl.Width;
                fl.Width += w;
                y = fl.Y;
                return true;
            }

            x = 0;
            y = 0;
            return false;
        }   // Allocate

        /// <summary>
        /// Finds a blank spot on the page big enough for our row.
        /// </summary>
        /// <param name="h"></param>
        /// <returns></returns>
        public FontAllocationLine NewLine(int h)
        {
            // _ytaken is the first unused y. Space is never given back except by Clear, so rows
            // keep the height they were created with.
            if (_ytaken + h <= FontDeviceTexture.MaxTextureSize)
            {
                var t = new FontAllocationLine { 
                    Width = 0, 
                    Y = _ytaken, 
                    Height = h 
                };
                _rows.Add(t);
                _ytaken += h;
                return t;   // success!
            }
            return null;    // failure.
        }

        /// <summary>
        /// Rows allocated in the texture so far.
        /// </summary>
        protected List<FontAllocationLine> _rows = new List<FontAllocationLine>();

        protected int _ytaken; // number of pixels used in the allocated area

        public abstract void Dispose();

        public abstract uint Id { get; }

        public abstract int Height { get; }

        public abstract int Width { get; }

        public abstract object Texture { get; }

        public abstract float SingleSolidPixelU { get; }
        public abstract float SingleSolidPixelV { get; }
    }
}
