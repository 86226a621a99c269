/*
 * Searches a transform's descendants depth-first by name and returns the first match or null; the
 * parent itself is not checked.
 */
using UnityEngine;

public static class TransformExtensionMethods
{
  public static Transform FindDeepChild(this Transform parent, string name)
  {
    foreach (Transform child in parent)
    {
      if (child.name == name)
        return child;
      Transform found = FindDeepChild(child, name);
      if (found != null)
        return found;
    }
    return null;
  }
}
