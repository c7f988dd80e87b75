namespace DradeRa.Contracts;

/// <summary>Single source of truth for the product's identity. Namespaces, the extension, IPC message
/// names and the extension-id prefix stay `dradera`; only user-visible text uses the display name.</summary>
public static class ProductInfo
{
    /// <summary>
    /// Must stay "dradera", because namespaces, the extension and IPC names depend on this exact
    /// id.
    /// </summary>
    public const string Id = "dradera";
    public const string DisplayName = "예시압축";
    public const string DisplayNameEn = "DradeRa";
    public const string Vendor = "예시소프트";
}
