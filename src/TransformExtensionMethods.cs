using UnityEngine;

public static class TransformExtensionMethods
{
  /// <summary>
  /// Depth-first, checking each child before its subtree. The parent itself is never matched;
  /// returns null if nothing is found.
  /// </summary>
  public static Transform FindDeepChild(this Transform parent, string name)
  {
    foreach (Transform parent1 in parent)
    {
      if (parent1.name == name)
        return parent1;
      Transform parent2 = FindDeepChild(parent1, name);
      if ((Object) parent2 != (Object) null)
        return parent2;
    }
    return (Transform) null;
  }
}
