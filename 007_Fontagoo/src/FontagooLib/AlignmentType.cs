namespace Fontagoo
{
  public enum HorizontalTextAlignment
  {
    Left, Middle, Right, Justify,
  }


  public enum VerticalTextAlignment
  {
    Top, Middle, Bottom,
  }
}
