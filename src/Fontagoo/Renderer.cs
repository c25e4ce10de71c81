/*
 * Drawing operations the engine calls: glyph bitmaps, plus underline and strike bars at pixel
 * positions.
 */
namespace Fontagoo
{
  public interface Renderer
  {
    void RenderGlyph(uint color, Glyph g, int x, int y);
    void RenderUnderline(uint color, int x1, int x2, int y, int h);
    void RenderStrike(uint color, int x1, int x2, int y1, int y2);
  }
}
