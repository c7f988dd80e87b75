using DradeRa.Contracts;

namespace DradeRa.Tests;

public class ContractsTests
{
    [Fact]
    public void JobLineReadAndResultLineWritten()
    {
        var job = WorkerJson.Read<JobRequest>("{\"type\":\"job\",\"id\":\"7\",\"op\":\"list\",\"input\":[\"가.zip\"],\"options\":{\"cp\":949}}");
        Assert.NotNull(job);
        Assert.Equal("list", job!.Op);
        Assert.Equal("가.zip", job.Input[0]);
        Assert.Equal(949, job.Options["cp"].GetInt32());

        var line = WorkerJson.Write(new JobResult { Id = job.Id, Ok = true });
        Assert.Equal("{\"type\":\"result\",\"id\":\"7\",\"ok\":true,\"items\":[],\"failed\":[],\"elapsedMs\":0}", line);
        Assert.Null(WorkerJson.Read<JobRequest>("{not json"));
    }
}
