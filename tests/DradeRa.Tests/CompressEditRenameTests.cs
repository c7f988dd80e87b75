using DradeRa.Core.Io;

namespace DradeRa.Tests;

public class CompressEditRenameTests
{
    [Fact]
    public void RenameByRuleIsUndoneThroughTheJournal()
    {
        var dir = Directory.CreateTempSubdirectory();
        try
        {
            var files = new List<string>();
            foreach (string n in new[] { "여행 1.jpg", "여행 2.jpg", "메모.txt" })
            {
                files.Add(Path.Combine(dir.FullName, n));
                File.WriteAllText(files[^1], n);
            }
            var plan = RenamePlanner.Plan(files, new RenameRecipe { Numbering = true, NewName = "제주" }, new RenameSources { Exists = File.Exists });
            Assert.Equal(new[] { "제주_001.jpg", "제주_002.jpg", "제주_003.txt" }, plan.Items.Select(i => Path.GetFileName(i.To)));

            var failures = new List<string>();
            Assert.Equal(3, BulkRename.ApplyWithJournal(plan, failures, out var batch));
            var back = RenameJournal.FromText(RenameJournal.ToText(batch));
            Assert.Null(RenameJournal.FromText("망가진 기록"));

            // 그새 옛 이름으로 새 파일이 생기면 그 걸음만 건너뛴다 — 덮어쓰지 않는다
            File.WriteAllText(files[2], "새 메모");
            var undo = RenameJournal.PlanUndo(back!, File.Exists);
            Assert.Equal((2, 1), (undo.OkCount, undo.ProblemCount));
            Assert.Equal(2, BulkRename.Undo(undo, failures));
            Assert.Equal("여행 1.jpg", File.ReadAllText(files[0]));
            Assert.Equal("새 메모", File.ReadAllText(files[2]));
            Assert.True(File.Exists(Path.Combine(dir.FullName, "제주_003.txt")) && failures.Count == 0);
        }
        finally { dir.Delete(true); }
    }

    [Fact]
    public void RenameRulesThatCanGoWrong()
    {
        var dir = Directory.CreateTempSubdirectory();
        try
        {
            var files = new[] { "a.jpg", "b.jpg", "c.jpg" }.Select(n => Path.Combine(dir.FullName, n)).ToList();
            files.ForEach(f => File.WriteAllText(f, "x"));
            var sources = new RenameSources
            {
                Exists = File.Exists,
                TakenAt = p => p.EndsWith("c.jpg") ? null : new DateTime(2024, 5, 6, 7, 8, 9),
            };
            var date = new RenameRecipe { DatePattern = "yyyy-MM-dd_HHmmss" };
            string[] Said(RenameRecipe recipe) => RenamePlanner.Plan(files, recipe, sources).Items
                .Select(i => i.Problem ?? Path.GetFileName(i.To)).ToArray();

            // 같은 때 찍은 둘은 막고, 날짜가 없는 것은 건너뛴다
            Assert.Equal(new[] { "이 계획 안에서 이름이 겹칩니다", "이 계획 안에서 이름이 겹칩니다", "찍은 날짜가 없습니다" }, Said(date));
            // 이미 있는 이름은 번호를 달아 비켜 가거나, 달지 않으면 막는다
            File.WriteAllText(Path.Combine(dir.FullName, "2024-05-06_070809.jpg"), "있던 것");
            date.AutoNumberCollisions = true;
            Assert.Equal(new[] { "2024-05-06_070809 (2).jpg", "2024-05-06_070809 (3).jpg", "찍은 날짜가 없습니다" }, Said(date));
            Assert.Equal("그 이름이 이미 있습니다", Said(new RenameRecipe { Rules = { Find = "a", Replace = "2024-05-06_070809" } })[0]);
            Assert.StartsWith("찾을 글의 정규식이", Said(new RenameRecipe { Rules = { Find = "(", UseRegex = true } })[0]);
            Assert.Equal("이름이 비게 됩니다", Said(new RenameRecipe { Rules = { RemoveFirst = 5 } })[0]);
        }
        finally { dir.Delete(true); }
    }
}
