/*
 * Builds HashFile trees by SHA-256 hashing the files under a path, and rebuilds trees from the
 * text that ToFileString writes. Hash and HashSynchronous follow one flow. Each takes the lock
 * flag, resets the counters and measures the total bytes with GetDirectorySize. It then walks the
 * tree with DoHashDirectory and DoHashFile, which add each file's length to the count that
 * Progress reads. The lock is released in a finally block, so a failed hash leaves the hasher
 * reusable. ExtractFromFile and ExtractFromString both feed a StreamReader to one parser that
 * turns each line back into a node.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;

public class Hasher
{
    /// <summary>
    /// Set for the whole of one hashing call; a second call during that time throws LockException
    /// instead of mixing two runs' counters.
    /// </summary>
    private bool _isLocked;
    private long _hashedSize;
    private long _totalHashSize;
    public bool IsLocked => _isLocked;

    public float Progress
    {
        get
        {
            // Fraction of bytes hashed so far: with 50 of 200 bytes done it is 0.25. An empty file
            // or directory gives a total of zero, which reports 1 instead of dividing by zero.
            return _totalHashSize != 0L ? (float)_hashedSize / (float)_totalHashSize : 1f;
        }
    }

    public async Task<HashFile> Hash(string path)
    {
        if (_isLocked)
            throw new LockException("The hasher is already hashing something, create another hasher, if you want to hash two things simultaneously.");
        _isLocked = true;
        try
        {
            _hashedSize = 0L;
            FileAttributes fileAttributes = File.GetAttributes(path);
            bool isDirectory = fileAttributes.HasFlag(FileAttributes.Directory);
            // The total is measured before hashing starts, so Progress keeps a fixed denominator
            // while _hashedSize grows.
            _totalHashSize = isDirectory ? GetDirectorySize(new DirectoryInfo(path)) : new FileInfo(path).Length;
            HashFile hashFile = null;
            // Hashing runs on a thread-pool thread, where _hashedSize is written while Progress
            // may be read from the caller's thread. The hasher stays locked until the await
            // completes.
            Task task = Task.Run(() =>
            {
                if (isDirectory)
                    hashFile = DoHashDirectory(new DirectoryInfo(path));
                else
                    hashFile = DoHashFile(new FileInfo(path));
            });
            await task;
            return hashFile;
        }
        finally
        {
            _isLocked = false;
        }
    }

    public HashFile HashSynchronous(string path)
    {
        if (_isLocked)
            throw new LockException("The hasher is already hashing something, create another hasher, if you want to hash two things simultaneously.");
        _isLocked = true;
        try
        {
            _hashedSize = 0L;
            FileAttributes fileAttributes = File.GetAttributes(path);
            bool isDirectory = fileAttributes.HasFlag(FileAttributes.Directory);
            _totalHashSize = isDirectory ? GetDirectorySize(new DirectoryInfo(path)) : new FileInfo(path).Length;
            HashFile hashFile = null;
            if (isDirectory)
                hashFile = DoHashDirectory(new DirectoryInfo(path));
            else
                hashFile = DoHashFile(new FileInfo(path));
            return hashFile;
        }
        finally
        {
            _isLocked = false;
        }
    }

    /// <summary>
    /// A missing file gives null; the reader uses StreamReader's default encoding handling.
    /// </summary>
    public static HashFile ExtractFromFile(string filePath) =>
        File.Exists(filePath) ? ExtractFromStreamReader(new StreamReader(filePath)) : null;

    /// <summary>
    /// Null or empty text gives null; the text is written to the stream and read back in the
    /// given encoding, whose byte order mark, if it has one, goes first.
    /// </summary>
    public static HashFile ExtractFromString(string str, Encoding encoding) =>
        string.IsNullOrEmpty(str) ? null : ExtractFromStreamReader(new StreamReader(GenerateStreamFromString(str, encoding), encoding, true));

    private static HashFile ExtractFromStreamReader(StreamReader streamReader)
    {
        HashFile root = null;
        Stack<HashDirectory> hashDirectoryStack = new Stack<HashDirectory>();
        try
        {
            // Counts chars read, only for error messages.
            int position = 0;
            while (!streamReader.EndOfStream)
            {
                // Each entry starts with 'f' or 'd' (char codes 102 and 100), the prefixes that
                // ToFileString writes.
                char ch = (char)streamReader.Read();
                ++position;
                if (ch != 102 && ch != 100)
                    throw new KeyNotFoundException(string.Format("Unknown key for precising if it is a file or a directory. (found \"{0}\" at position {1} instead)", ch, position));
                bool isDirectory = ch == 'd';
                int depth = 0;
                // Each leading tab (char 9) adds one level of depth, because ToFileString indents
                // by GetDepth.
                while (streamReader.Peek() == 9)
                {
                    ++depth;
                    streamReader.Read();
                    ++position;
                }
                // Pops until the stack holds only the ancestors at depths 0 to depth-1, so Peek
                // gives the parent. Example: after root (depth 0) and sub (depth 1), a depth-1
                // entry pops sub and lands under root.
                while (depth < hashDirectoryStack.Count)
                    hashDirectoryStack.Pop();
                string name = "";
                // The name runs up to the next tab and has at least one char; text that ends
                // before that tab is an error.
                do
                {
                    if (streamReader.EndOfStream)
                        throw new EndOfStreamException(string.Format("No tab after the name \"{0}\" at position {1}.", name, position));
                    ch = (char)streamReader.Read();
                    ++position;
                    name += ch.ToString();
                }
                while (streamReader.Peek() != 9);
                streamReader.Read();
                // A SHA-256 hash is 32 bytes and HashToChars writes one char per byte, so each
                // stored hash is 32 chars.
                char[] chars = new char[32];
                streamReader.Read(chars, 0, 32);
                position += 32;
                // The line end that ToFileString writes after each entry.
                streamReader.Read();
                // Directories keep the hash as read instead of recomputing it from their children.
                byte[] hash = HashFile.CharsToHash(chars);
                if (isDirectory)
                {
                    HashDirectory hashDirectory = new HashDirectory(name, hash);
                    if (depth > 0)
                        hashDirectoryStack.Peek().AddChildWithoutUpdatingHash(hashDirectory);
                    hashDirectoryStack.Push(hashDirectory);
                    // The first entry read becomes the root; any later depth-0 directory is pushed
                    // but attached to nothing.
                    if (root == null)
                        root = hashDirectory;
                }
                else
                {
                    HashFile child = new HashFile(name, hash);
                    hashDirectoryStack.Peek().AddChildWithoutUpdatingHash(child);
                    if (root == null)
                        root = child;
                }
            }
        }
        catch (Exception ex)
        {
            // Parse and read errors are logged, not thrown, so the caller gets the tree built up
            // to that point, or null.
            Debug.LogError(ex.ToString());
        }
        finally
        {
            streamReader.Close();
            streamReader.Dispose();
        }
        return root;
    }

    private static Stream GenerateStreamFromString(string s, Encoding encoding)
    {
        MemoryStream memoryStream = new MemoryStream();
        StreamWriter streamWriter = new StreamWriter(memoryStream, encoding);
        streamWriter.Write(s);
        streamWriter.Flush();
        // Rewinds the stream so the reader starts at the written text, not at its end.
        memoryStream.Position = 0L;
        return memoryStream;
    }

    private HashFile DoHashFile(FileInfo fileInfo)
    {
        HashFile hashFile = new HashFile(fileInfo);
        _hashedSize += fileInfo.Length;
        return hashFile;
    }

    private HashDirectory DoHashDirectory(DirectoryInfo baseDirInfo)
    {
        List<HashFile> hashFileList = new List<HashFile>();
        // Subdirectories are hashed before files, but the HashDirectory set orders all children by
        // name either way.
        foreach (DirectoryInfo directory in baseDirInfo.GetDirectories())
            hashFileList.Add(DoHashDirectory(directory));
        foreach (FileInfo file in baseDirInfo.GetFiles())
            hashFileList.Add(DoHashFile(file));
        // The constructor parents the children and computes this directory's hash from theirs.
        return new HashDirectory(baseDirInfo.Name, hashFileList);
    }

    private static byte[] Hash(List<byte[]> hashes)
    {
        byte[] buffer = hashes.Select((byte[] bytes) => bytes.ToList())
            .Aggregate(new List<byte>(), (concatenation, next) =>
            {
                concatenation.AddRange(next);
                return concatenation;
            })
            .ToArray();

        using (SHA256 sha256 = SHA256.Create())
            return sha256.ComputeHash(buffer);
    }

    /// <summary>
    /// Sums file lengths recursively; it serves as the Progress total and matches the bytes that
    /// DoHashFile adds.
    /// </summary>
    public static long GetDirectorySize(DirectoryInfo baseDir)
    {
        long size = 0;
        foreach (FileInfo fileInfo in baseDir.GetFiles())
            size += fileInfo.Length;
        foreach (DirectoryInfo subDirectory in baseDir.GetDirectories())
            size += GetDirectorySize(subDirectory);
        return size;
    }
}
