using PulseTM.Core;

namespace PulseTM.Pages;

/// <summary>Per-app usage history kept across runs (filled by the app history issue).</summary>
public static class AppUsage
{
    public static void Init(Sampler sampler) { }
    public static void Save() { }
}
