/*
 * Makes names distinct by adding each repeat's occurrence count while keeping the input order, and
 * ignores the Ids. For example, GPU, GPU, CPU becomes GPU, GPU (2), CPU.
 */
namespace CustomizationApp.Core.Diagnostics;

/// <summary>이름 유일화.</summary>
public static class HardwareNames
{
    public static IReadOnlyList<string> Unique(IReadOnlyList<(string Id, string Name)> items)
    {
        var seen = new Dictionary<string, int>();
        var result = new List<string>(items.Count);
        foreach (var (_, name) in items)
        {
            var cnt = seen.GetValueOrDefault(name) + 1;
            seen[name] = cnt;
            result.Add(cnt == 1 ? name : $"{name} ({cnt})");
        }
        return result;
    }
}
