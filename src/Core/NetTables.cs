namespace PulseTM.Core;

/// <summary>The system's TCP and UDP tables (filled by the connections issue).</summary>
public static class NetTables
{
    public static HashSet<int> InternetPids() => new();
}
