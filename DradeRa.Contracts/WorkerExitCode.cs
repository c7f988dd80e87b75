namespace DradeRa.Contracts;

/// <summary>Process exit codes for the DradeRa.Worker host.</summary>
public static class WorkerExitCode
{
    public const int Ok = 0;
    /// <summary>Archive/files opened but some items failed — their failures are in the final Result.</summary>
    public const int PartialFailure = 1;
    /// <summary>Could not initialize or answer the parent (stdout pipe broke, protocol error).</summary>
    public const int Fatal = 2;
    /// <summary>The 7-Zip native library (7z.dll) was not found next to the worker.</summary>
    public const int MissingLibrary = 3;
    /// <summary>The job was cancelled by the parent.</summary>
    public const int Cancelled = 130;
}
