/*
 * Horizontal and vertical placement choices for laid-out text; Center is an alias for Middle.
 */
namespace Fontagoo
{
  public enum HorizontalTextAlignment
  {
    Left, Middle, Right, Justify,
    Center = Middle,
  }


  public enum VerticalTextAlignment
  {
    Top, Middle, Bottom,
  }
}
