/*
 * Compares an old and a new hash tree and lists the UpdateTask steps that turn the old tree into
 * the new one. GetUpdateTasks recurses through directories, matching children by name. It prunes
 * any subtree whose hashes match, so only changed branches are visited. Downloads carry the path
 * in the new tree; deletes and updates carry the path in the old one.
 */
using System.Collections.Generic;
using System.Linq;

public static class HashVersionComparator
{
    public static List<UpdateTask> GetUpdateTasks(
        HashFile oldHashFile,
        HashFile newHashFile)
    {
        List<UpdateTask> updateTaskList = new List<UpdateTask>();
        // A node missing on the old side is downloaded whole; the two arguments must not both be
        // null.
        if (oldHashFile == null)
        {
            updateTaskList.Add(new UpdateTask()
            {
                Work = UpdateTask.Works.Download,
                Path = newHashFile.GetPath(),
                IsDirectory = newHashFile is HashDirectory
            });
            return updateTaskList;
        }
        if (newHashFile == null)
        {
            updateTaskList.Add(new UpdateTask()
            {
                Work = UpdateTask.Works.Delete,
                Path = oldHashFile.GetPath(),
                IsDirectory = oldHashFile is HashDirectory
            });
            return updateTaskList;
        }
        HashDirectory oldDirectory = oldHashFile as HashDirectory;
        HashDirectory newDirectory = newHashFile as HashDirectory;
        // Equal hashes mean equal content, so the whole subtree is skipped.
        if (oldHashFile.Hash.SequenceEqual<byte>(newHashFile.Hash))
            return updateTaskList;
        // When a file is replaced by a directory or the reverse, the old entry's delete is listed
        // before the new entry's download.
        if (oldDirectory != null && newDirectory == null || oldDirectory == null && newDirectory != null)
        {
            updateTaskList.Add(new UpdateTask()
            { Work = UpdateTask.Works.Delete, Path = oldHashFile.GetPath(), IsDirectory = oldDirectory != null });
            updateTaskList.Add(new UpdateTask()
            { Work = UpdateTask.Works.Download, Path = newHashFile.GetPath(), IsDirectory = newDirectory != null });
            return updateTaskList;
        }
        if (oldDirectory == null && newDirectory == null)
        {
            updateTaskList.Add(new UpdateTask()
            { Work = UpdateTask.Works.Update, Path = oldHashFile.GetPath(), IsDirectory = false });
            return updateTaskList;
        }
        SortedSet<HashFile> oldChildren = oldDirectory.Children;
        SortedSet<HashFile> newChildren = newDirectory.Children;
        // Example: for old children {a, b} and new {b, c}, b is compared recursively, c gives a
        // download, then a gives a delete. New and changed entries come first and deletions last.
        foreach (HashFile newFile in newChildren)
        {
            HashFile oldFile = oldChildren.Where((candidate) => candidate.Name == newFile.Name).FirstOrDefault();
            updateTaskList.AddRange(GetUpdateTasks(oldFile, newFile));
        }
        foreach (HashFile oldFile in oldChildren)
        {
            if (newChildren.Where((candidate) => candidate.Name == oldFile.Name).FirstOrDefault() == null)
            {
                updateTaskList.Add(new UpdateTask()
                { Work = UpdateTask.Works.Delete, Path = oldFile.GetPath(), IsDirectory = oldFile is HashDirectory });
            }
        }
        return updateTaskList;
    }
}
