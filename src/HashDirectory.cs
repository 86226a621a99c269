/*
 * Represents a directory node in a hash tree. Its children are kept in a set ordered by name, and
 * its hash is the SHA-256 of the children's hashes joined in that order. Trees built from disk use
 * the list constructor, which parents each child and computes the hash. Trees read back from text
 * use the precomputed-hash constructor plus AddChildWithoutUpdatingHash, so the stored hash is
 * kept. Traversal, counting and ToFileString all recurse through the same children in name order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

public class HashDirectory : HashFile
{
    /// <summary>
    /// The comparer looks only at names, so two children with the same name cannot both be held;
    /// Add returns false for the second.
    /// </summary>
    protected SortedSet<HashFile> _children = new SortedSet<HashFile>(new HashFile.NameComparer());
    public SortedSet<HashFile> Children => _children;

    public HashDirectory(string name, byte[] precomputedHash) : base(name, precomputedHash)
    {
    }

    public HashDirectory(string name, List<HashFile> children = null) : base(name)
    {
        if (children == null)
            return;
        foreach (HashFile child in children)
        {
            _children.Add(child);
            child.SetParent(this);
        }
        RecomputeHash();
    }

    public HashFile FindHashFileWithName(string name) =>
        _children.Where((child) => child.Name == name).FirstOrDefault();

    /// <summary>
    /// Action's parameters are contravariant, so the one delegate also serves for directories and
    /// is called on every node.
    /// </summary>
    public virtual void ForEachDepthCourse(Action<HashFile, int> action) =>
        ForEachDepthCourse(action, (Action<HashDirectory, int>)action, 0);

    public virtual void ForEachDepthCourse(Action<HashFile, int> actionOnFile, Action<HashDirectory, int> actionOnDirectory) =>
        ForEachDepthCourse(actionOnFile, actionOnDirectory, 0);

    /// <summary>
    /// Pre-order walk: the directory comes first, then each child in name order. Depth counts from
    /// the node where the walk started, which gets 0, not from the tree root.
    /// </summary>
    protected virtual void ForEachDepthCourse(Action<HashFile, int> actionOnFile, Action<HashDirectory, int> actionOnDirectory, int depth)
    {
        actionOnDirectory(this, depth);
        foreach (HashFile child in _children)
        {
            if (child is HashDirectory childDirectory)
                childDirectory.ForEachDepthCourse(actionOnFile, actionOnDirectory, depth + 1);
            else
                actionOnFile(child, depth + 1);
        }
    }

    /// <summary>
    /// Used while parsing text; the directory's own hash is left as it was read.
    /// </summary>
    public bool AddChildWithoutUpdatingHash(HashFile child)
    {
        child.SetParent(this);
        return _children.Add(child);
    }

    /// <summary>
    /// Writes this directory's line, then each child's lines recursively. The result is a pre-order
    /// listing that Hasher's parser rebuilds with a stack.
    /// </summary>
    public override string ToFileString()
    {
        string fileString = "d" + base.ToFileStringNoPrefix();
        foreach (HashFile child in _children)
            fileString += child.ToFileString();
        return fileString;
    }

    public virtual int CountFiles()
    {
        int count = 0;
        foreach (HashFile child in _children)
        {
            if (child is HashDirectory childDirectory)
                count += childDirectory.CountFiles();
            else
                ++count;
        }
        return count;
    }

    /// <summary>
    /// Counts nested directories but not this one: a root holding one subfolder, which holds one
    /// more, gives 2.
    /// </summary>
    public virtual int CountDirectories()
    {
        int count = 0;
        foreach (HashFile child in _children)
        {
            if (child is HashDirectory childDirectory)
                count += 1 + childDirectory.CountDirectories();
        }
        return count;
    }

    public virtual int CountFilesAndDirectories()
    {
        int count = 0;
        foreach (HashFile child in _children)
        {
            if (child is HashDirectory childDirectory)
                count += 1 + childDirectory.CountFilesAndDirectories();
            else
                ++count;
        }
        return count;
    }

    /// <summary>
    /// Only child hashes enter the buffer, in name order; an empty directory hashes an empty
    /// buffer.
    /// </summary>
    protected void RecomputeHash()
    {
        byte[] buffer = _children.Select((HashFile child) => child.Hash.ToList())
            .Aggregate(new List<byte>(), (concatenation, next) =>
            {
                concatenation.AddRange(next);
                return concatenation;
            })
            .ToArray();

        using (SHA256 sha256 = SHA256.Create())
            _hash = sha256.ComputeHash(buffer);
    }
}
