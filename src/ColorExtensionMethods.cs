/*
 * Each method returns a copy of a Color or Color32 with one channel replaced and the other three
 * kept. This lets a single channel be changed in one expression.
 */
using UnityEngine;

public static class ColorExtensionMethods
{
  public static Color WithR(this Color c, float r)
  {
        return new Color(r, c.g, c.b, c.a);
  }

  public static Color WithG(this Color c, float g)
  {
        return new Color(c.r, g, c.b, c.a);
  }

  public static Color WithB(this Color c, float b)
  {
        return new Color(c.r, c.g, b, c.a);
  }

  public static Color WithA(this Color c, float a)
  {
        return new Color(c.r, c.g, c.b, a);
  }

  /// <summary>
  /// Color32 channels are bytes from 0 to 255, while the Color versions above take floats.
  /// </summary>
  public static Color32 WithR(this Color32 c, byte r)
  {
    return new Color32(r, c.g, c.b, c.a);
  }

  public static Color32 WithG(this Color32 c, byte g)
  {
    return new Color32(c.r, g, c.b, c.a);
  }

  public static Color32 WithB(this Color32 c, byte b)
  {
    return new Color32(c.r, c.g, b, c.a);
  }

  public static Color32 WithA(this Color32 c, byte a)
  {
    return new Color32(c.r, c.g, c.b, a);
  }
}
