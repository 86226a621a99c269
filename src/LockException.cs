/*
 * Thrown when a busy Hasher is asked to hash; its message gets a "Details: " prefix.
 */
using System;

[Serializable]
public class LockException : Exception
{
    public LockException()
    {
    }

    public LockException(string details)
      : base(string.Format("Details: {0}", details))
    {
    }
}
