namespace DradeRa.Contracts;

/// <summary>Discriminator values for the <c>type</c> field of protocol messages.</summary>
public static class MessageType
{
    /// <summary>
    /// Values of the camelCase "type" field. Both ends must use these exact strings.
    /// </summary>
    public const string Job = "job";
    public const string Progress = "progress";
    public const string Result = "result";
    public const string Cancel = "cancel";
}
