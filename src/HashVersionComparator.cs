using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Turns the differences between two hash trees into download, update and delete tasks.
/// </summary>
public static class HashVersionComparator
{
    /// <summary>
    /// At least one argument must be non-null. A missing side means the whole node is downloaded or
    /// deleted.
    /// </summary>
    public static List<UpdateTask> GetUpdateTasks(
        HashFile oldHashFile,
        HashFile newHashFile)
    {
        List<UpdateTask> updateTaskList = new List<UpdateTask>();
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
        HashDirectory hashDirectory1 = oldHashFile as HashDirectory;
        HashDirectory hashDirectory2 = newHashFile as HashDirectory;
        // Equal hashes mean the whole subtree matches, so nothing below it is visited.
        if (oldHashFile.Hash.SequenceEqual<byte>((IEnumerable<byte>)newHashFile.Hash))
            return updateTaskList;
        // A file replaced by a directory, or the reverse: delete the old one, then download the
        // new one.
        if (hashDirectory1 != null && hashDirectory2 == null || hashDirectory1 == null && hashDirectory2 != null)
        {
            updateTaskList.Add(new UpdateTask()
            { Work = UpdateTask.Works.Delete, Path = oldHashFile.GetPath(), IsDirectory = hashDirectory1 != null });
            updateTaskList.Add(new UpdateTask()
            { Work = UpdateTask.Works.Download, Path = newHashFile.GetPath(), IsDirectory = hashDirectory2 != null });
            return updateTaskList;
        }
        if (hashDirectory1 == null && hashDirectory2 == null)
        {
            // Update uses the old path.
            updateTaskList.Add(new UpdateTask()
            { Work = UpdateTask.Works.Update, Path = oldHashFile.GetPath(), IsDirectory = false });
            return updateTaskList;
        }
        SortedSet<HashFile> children1 = hashDirectory1.Children;
        SortedSet<HashFile> children2 = hashDirectory2.Children;
        // Children are paired by name. New ones with no old match become downloads through the
        // null case.
        foreach (HashFile newFile in children2)
        {
            HashFile newFile1 = children1.Where((candidate) => candidate.Name == newFile.Name).FirstOrDefault();
            updateTaskList.AddRange(GetUpdateTasks(newFile1, newFile));
        }
        // Old children with no new match are deleted.
        foreach (HashFile oldFile in children1)
        {
            if (children2.Where((candidate) => candidate.Name == oldFile.Name).FirstOrDefault() == null)
            {
                updateTaskList.Add(new UpdateTask()
                { Work = UpdateTask.Works.Delete, Path = oldFile.GetPath(), IsDirectory = oldFile is HashDirectory });
            }
        }
        return updateTaskList;
    }
}
