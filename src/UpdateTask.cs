/// <summary>
/// One step to bring a hashed tree up to date: what to do, on which path, and whether the path is a
/// directory.
/// </summary>
public class UpdateTask
{
    public enum Works
    {
        Download,
        Update,
        Delete
    }

    public Works Work { get; set; }
    public string Path { get; set; }
    public bool IsDirectory { get; set; }
}
