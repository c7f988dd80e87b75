namespace DradeRa.Ui;

/// <summary>목록 이름으로 폴더 나무(<see cref="TreeNode"/>)를 만들고, 한 폴더 바로 아래를 추립니다.</summary>
public static class ArchiveTree
{
    /// <summary>목록 이름을 나무의 경로로 — 역슬래시는 '/' 로, 앞의 "./" 와 앞뒤 '/' 는 뗍니다.</summary>
    public static string Normalize(string? name)
    {
        string path = (name ?? string.Empty).Replace('\\', '/');
        while (path.StartsWith("./", StringComparison.Ordinal)) path = path[2..];
        return path.Trim('/');
    }

    /// <summary>
    /// 폴더 나무. 뿌리(경로 "")에서 폴더만 가지를 치고, 마디마다 바로 아래 파일 수를 적습니다.
    /// 목록에 따로 없는 폴더도 경로에서 만들며, 가지는 이름 차례(숫자는 크기대로)입니다.
    /// </summary>
    public static TreeNode Build(List<(string Name, bool IsDirectory)> entries)
    {
        var root = new TreeNode();
        var byPath = new Dictionary<string, TreeNode>(StringComparer.Ordinal) { [string.Empty] = root };
        foreach (var (name, isDirectory) in entries)
        {
            string path = Normalize(name);
            if (path.Length == 0) continue;
            int slash = path.LastIndexOf('/');
            if (isDirectory) FolderOf(byPath, path);
            else FolderOf(byPath, slash < 0 ? string.Empty : path[..slash]).FileCount++;
        }

        Sort(root);
        return root;
    }

    /// <summary>
    /// <paramref name="folder"/> 바로 아래의 항목(경로, 폴더인지) — 깊은 곳에만 있는 폴더도 한 번 나옵니다.
    /// 폴더가 먼저, 그다음 파일이며 각각 나온 차례대로입니다.
    /// </summary>
    public static List<(string Path, bool IsDirectory)> DirectChildren(List<(string Path, bool IsDirectory)> entries, string folder)
    {
        string prefix = folder.Length == 0 ? string.Empty : folder + "/";
        var folders = new List<(string, bool)>();
        var files = new List<(string, bool)>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (path, isDirectory) in entries)
        {
            if (path.Length <= prefix.Length || !path.StartsWith(prefix, StringComparison.Ordinal)) continue;
            int slash = path.IndexOf('/', prefix.Length);
            bool deeper = slash >= 0;
            string child = deeper ? path[..slash] : path;
            if (!seen.Add(child)) continue;
            if (deeper || isDirectory) folders.Add((child, true));
            else files.Add((child, false));
        }

        folders.AddRange(files);
        return folders;
    }

    private static TreeNode FolderOf(Dictionary<string, TreeNode> byPath, string path)
    {
        if (byPath.TryGetValue(path, out TreeNode? node)) return node;
        int slash = path.LastIndexOf('/');
        TreeNode parent = FolderOf(byPath, slash < 0 ? string.Empty : path[..slash]);
        node = new TreeNode { Name = path[(slash + 1)..], Path = path };
        parent.Children.Add(node);
        byPath[path] = node;
        return node;
    }

    private static void Sort(TreeNode node)
    {
        node.Children.Sort((a, b) => DradeRa.Core.Ops.NaturalOrder.Compare(a.Name, b.Name));
        foreach (TreeNode child in node.Children) Sort(child);
    }
}
