/*
 * Plain data holder for edit lists and options with no logic; every list starts empty,
 * ForcedCodePage at zero and Password null.
 */
namespace DradeRa.Core.Formats.Zip;

public sealed class ZipEditPlan
{
    public List<string> Remove { get; set; } = new();
    /// <summary>
    /// Nothing here keeps RenameFrom and RenameTo the same length or paired by index.
    /// </summary>
    public List<string> RenameFrom { get; set; } = new();
    public List<string> RenameTo { get; set; } = new();
    public List<ZipSourceItem> Add { get; set; } = new();
    public List<string> AddRoots { get; set; } = new();
    public List<string> AddNotFound { get; set; } = new();
    public List<string> AddAdjusted { get; set; } = new();
    public int ForcedCodePage { get; set; }
    public string? Password { get; set; }
    public bool PasswordOnlyIfListLocked { get; set; }
}
