namespace DradeRa.Ui;

/// <summary>압축파일 목록(평평한 줄들)을 폴더 나무로 엮고 셉니다.</summary>
public static class ArchiveTreeModel
{
    /// <summary>
    /// 목록을 나무로 엮습니다. 경로의 폴더가 목록에 따로 없어도 마디를 만들고, 같은 이름은 한 마디로 모읍니다.
    /// </summary>
    public static ArchiveNode Build(List<ArchiveEntryInput> entries)
    {
        var root = new ArchiveNode();
        // 마디마다 아이를 (이름, 폴더인가)로 찾아 두는 표 — 큰 폴더에서도 아이 목록을 훑지 않습니다.
        var children = new Dictionary<(ArchiveNode Parent, string Name, bool IsDirectory), ArchiveNode>();
        foreach (ArchiveEntryInput entry in entries)
        {
            string[] parts = ArchiveTree.Normalize(entry.Path).Split('/', StringSplitOptions.RemoveEmptyEntries);
            ArchiveNode node = root;
            for (int i = 0; i < parts.Length; i++)
            {
                bool last = i == parts.Length - 1;
                var key = (node, parts[i], !last || entry.IsDirectory);
                if (!children.TryGetValue(key, out ArchiveNode? child))
                {
                    child = new ArchiveNode { Name = parts[i], IsDirectory = !last || entry.IsDirectory };
                    node.Children.Add(child);
                    children[key] = child;
                }

                if (last) child.Entry = entry;
                node = child;
            }
        }

        return root;
    }

    /// <summary>나무 아래의 파일 · 폴더를 세고 크기를 더합니다(뿌리는 세지 않습니다).</summary>
    public static ArchiveStats Summarize(ArchiveNode root)
    {
        var stats = new ArchiveStats();
        var stack = new Stack<ArchiveNode>(root.Children);
        while (stack.Count > 0)
        {
            ArchiveNode node = stack.Pop();
            if (node.IsDirectory) stats.Folders++;
            else
            {
                stats.Files++;
                stats.TotalSize += node.Entry?.Size ?? 0;
                stats.TotalCompressed += node.Entry?.CompressedSize ?? 0;
            }

            foreach (ArchiveNode child in node.Children) stack.Push(child);
        }

        return stats;
    }
}
