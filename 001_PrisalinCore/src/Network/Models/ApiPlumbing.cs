namespace Prisalin.Core.Network.Models;

/// <summary>
/// Body and result of calls whose data is ignored; serializes to {}.
/// </summary>
public sealed class EmptyValue
{
}

public sealed class PageVo<T>
{
    public List<T>? records { get; set; }
    public long total { get; set; }
    public long size { get; set; }
    public long current { get; set; }
}
