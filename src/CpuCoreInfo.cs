namespace ZaldaDor.Bridge;

/// <summary>
/// Represents CPU core information with total threads and physical cores.
/// </summary>
public record CpuCoreInfo(int CpuCount, int CoreCount);
