namespace DradeRa.Ui;

/// <summary>
/// 일의 큐 — 놓인 일과 그 상태를 쥐고, 자원마다 동시에 도는 일의 수를 제한한다.
/// </summary>
public sealed class JobQueue
{
    private readonly int _cpuLimit;
    private readonly int _diskLimit;
    private readonly int _gpuLimit;
    private readonly List<JobItem> _items = new List<JobItem>();

    /// <summary>
    /// 자원마다 동시에 돌 수 있는 일의 수로 만든다. 1보다 작은 값은 1로 본다.
    /// </summary>
    public JobQueue(int cpuLimit, int diskLimit, int gpuLimit)
    {
        // Limits are raised to at least 1, so every resource can always run one job.
        _cpuLimit = cpuLimit < 1 ? 1 : cpuLimit;
        _diskLimit = diskLimit < 1 ? 1 : diskLimit;
        _gpuLimit = gpuLimit < 1 ? 1 : gpuLimit;
    }

    /// <summary>놓인 일들(놓인 차례)</summary>
    public IReadOnlyList<JobItem> Items => _items;

    /// <summary>
    /// 전체 진행(0..100) — 취소된 일은 빼고 세며, 끝난 일은 100, 기다리는 일은 0으로 친다.
    /// </summary>
    public int OverallPercent
    {
        get
        {
            var included = 0;
            var sum = 0;
            for (var i = 0; i < _items.Count; i++)
            {
                var item = _items[i];
                if (item.State == JobState.Cancelled) continue;
                included++;
                // A Failed or Running job counts its last Percent. For example, Done, Running at
                // 50 and Waiting give (100+50+0)/3 = 50. The division rounds away from zero, so
                // 50.5 becomes 51.
                sum += item.State == JobState.Done ? 100 : item.State == JobState.Waiting ? 0 : item.Percent;
            }
            if (included == 0) return 0;
            var value = (int)Math.Round(sum / (double)included, MidpointRounding.AwayFromZero);
            // Percent has a public setter, so values written directly can fall outside 0..100. The
            // result is clamped.
            return value < 0 ? 0 : (value > 100 ? 100 : value);
        }
    }

    /// <summary>
    /// 일을 받아 기다리는 상태로 놓는다. 열쇠가 비었거나 같은 열쇠가 이미 있으면 거짓.
    /// </summary>
    public bool Enqueue(JobItem item)
    {
        if (item is null) return false;
        if (string.IsNullOrEmpty(item.Id)) return false;
        for (var i = 0; i < _items.Count; i++)
        {
            if (_items[i].Id == item.Id) return false;
        }
        item.State = JobState.Waiting;
        item.Percent = 0;
        // Items are never removed, so Order equals the index in the list and stays unique.
        item.Order = _items.Count;
        if (item.Message is null) item.Message = string.Empty;
        _items.Add(item);
        return true;
    }

    /// <summary>
    /// 자원마다 제한 안에서 기다리는 일을 돌리기 시작하고, 시작한 일들을 돌려준다.
    /// </summary>
    public List<JobItem> Pump()
    {
        var started = new List<JobItem>();
        // Jobs already running are counted first, so the limits include them.
        var cpuRunning = 0;
        var diskRunning = 0;
        var gpuRunning = 0;
        for (var i = 0; i < _items.Count; i++)
        {
            var item = _items[i];
            if (item.State != JobState.Running) continue;
            // Any resource other than Cpu or Disk is counted against the GPU limit.
            if (item.Resource == JobResource.Cpu) cpuRunning++;
            else if (item.Resource == JobResource.Disk) diskRunning++;
            else gpuRunning++;
        }
        for (var i = 0; i < _items.Count; i++)
        {
            var item = _items[i];
            if (item.State != JobState.Waiting) continue;
            var admits = item.Resource == JobResource.Cpu ? cpuRunning < _cpuLimit
                       : item.Resource == JobResource.Disk ? diskRunning < _diskLimit
                       : gpuRunning < _gpuLimit;
            // A job that does not fit is skipped, not waited on, so later jobs on other resources
            // can still start in the same pass.
            if (!admits) continue;
            item.State = JobState.Running;
            started.Add(item);
            if (item.Resource == JobResource.Cpu) cpuRunning++;
            else if (item.Resource == JobResource.Disk) diskRunning++;
            else gpuRunning++;
        }
        return started;
    }

    /// <summary>
    /// 제한과 관계없이 첫 기다리는 일 하나를 돌리기 시작한다. 없으면 <c>null</c>.
    /// </summary>
    public JobItem? PumpOne()
    {
        // Ignores the limits, so it can start a job beyond a resource's limit.
        for (var i = 0; i < _items.Count; i++)
        {
            var item = _items[i];
            if (item.State != JobState.Waiting) continue;
            item.State = JobState.Running;
            return item;
        }
        return null;
    }

    /// <summary>돌고 있는 일의 진행을 적는다(없거나 돌고 있지 않으면 거짓)</summary>
    public bool Report(string id, int percent, string? message)
    {
        var item = FindById(id);
        if (item is null || item.State != JobState.Running) return false;
        var value = percent;
        if (value < 0) value = 0;
        if (value > 100) value = 100;
        item.Percent = value;
        if (message is not null) item.Message = message;
        return true;
    }

    /// <summary>
    /// 돌고 있는 일을 끝낸다(없거나 돌고 있지 않으면 거짓). 잘 됐으면 끝남, 아니면 실패로 적는다.
    /// </summary>
    public bool Complete(string id, bool ok, string? message)
    {
        var item = FindById(id);
        if (item is null || item.State != JobState.Running) return false;
        if (ok)
        {
            item.State = JobState.Done;
            item.Percent = 100;
        }
        else
        {
            // A failed job keeps its last Percent and still counts toward OverallPercent.
            item.State = JobState.Failed;
        }
        if (message is not null) item.Message = message;
        return true;
    }

    /// <summary>기다리거나 돌고 있는 일을 취소로 적는다(그 밖이면 거짓)</summary>
    public bool Cancel(string id)
    {
        var item = FindById(id);
        if (item is null) return false;
        if (item.State != JobState.Waiting && item.State != JobState.Running) return false;
        // This only marks the job as cancelled. After that, Report and Complete return false for
        // it.
        item.State = JobState.Cancelled;
        return true;
    }

    private JobItem? FindById(string? id)
    {
        if (id is null) return null;
        for (var i = 0; i < _items.Count; i++)
        {
            if (_items[i].Id == id) return _items[i];
        }
        return null;
    }
}
