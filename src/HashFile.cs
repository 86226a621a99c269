/*
 * Represents one file in a tree of SHA-256 hashes and serves as the base of HashDirectory. A file
 * node gets its hash from the file's content or from a stored value. Its parent link, set by the
 * owning directory, gives GetDepth and GetPath. ToFileString renders one text line per node, which
 * Hasher parses back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

using System.Collections.ObjectModel;

public class HashFile
{
    protected string _name;
    protected byte[] _hash;
    protected HashDirectory _parent;
    public ReadOnlyCollection<byte> Hash => Array.AsReadOnly(_hash);
    public string Name { get => _name; set => _name = value; }
    public HashFile(FileInfo fileInfo)
    {
        _name = fileInfo.Name;
        using (SHA256 sha256 = SHA256.Create())
        {
            // FileShare.ReadWrite lets the file be hashed while another process has it open for
            // writing.
            using (FileStream fileStream = fileInfo.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                fileStream.Position = 0L;
                _hash = sha256.ComputeHash(fileStream);
            }
        }
    }
    public HashFile(string name, byte[] hash) : this(name) => _hash = hash;

    protected HashFile(string name) => _name = name;

    public virtual int GetDepth() => _parent == null ? 0 : _parent.GetDepth() + 1;

    public virtual string GetPath()
    {
        string path = "";
        // Ancestors are joined with backslashes, as in root\sub\a.txt; a node with no parent gives
        // its bare name.
        if (_parent != null)
            path = path + _parent.GetPath() + "\\";
        path += _name;
        return path;
    }

    public virtual string ToFileString() => "f" + ToFileStringNoPrefix();

    /// <summary>
    /// Line format: one tab per depth level, the name, a tab, the hash chars, then a newline. For
    /// example, a file at depth 1 gives "f", a tab, "a.txt", a tab, 32 chars and "\n".
    /// </summary>
    protected virtual string ToFileStringNoPrefix()
    {
        StringBuilder stringBuilder = new StringBuilder();
        for (int count = 0; count < GetDepth(); ++count)
            stringBuilder.Append("\t");
        stringBuilder.Append(_name + "\t");
        stringBuilder.Append(HashToChars(_hash));
        stringBuilder.Append("\n");
        return stringBuilder.ToString();
    }

    /// <summary>
    /// One char per byte, with values from 0 to 255, so a 32-byte hash becomes 32 chars;
    /// CharsToHash reverses this.
    /// </summary>
    public static char[] HashToChars(byte[] hash) =>
        hash.Select((hashByte) => Convert.ToChar(hashByte)).ToArray();

    public static byte[] CharsToHash(char[] chars) =>
        chars.Select((hashChar) => Convert.ToByte(hashChar)).ToArray();

    public virtual void SetParent(HashDirectory parent) => _parent = parent;

    public class NameComparer : IComparer<HashFile>
    {
        public int Compare(HashFile a, HashFile b)
        {
            return a._name.CompareTo(b._name);
        }
    }
}
