/*
 * Flattens LibreHardwareMonitor's readings into SensorReading records for CPU, GPU, memory,
 * motherboard, storage and battery hardware, with network monitoring left off. The constructor
 * opens the Computer once. Each Read walks the top-level hardware, maps it to a category, numbers
 * repeated devices within that category, and refreshes each device. It then recursively collects
 * mapped sensors from sub-hardware first and the device itself last. Dispose closes the Computer.
 */
using CustomizationApp.Core.Sensors;
using LibreHardwareMonitor.Hardware;

namespace CustomizationApp.Sources;

/// <summary>LibreHardwareMonitor backend.</summary>
public sealed class LhmSensorSource : ISensorSource, IDisposable
{
    private readonly Computer _computer;

    public LhmSensorSource()
    {
        _computer = new Computer
        {
            IsCpuEnabled = true,
            IsGpuEnabled = true,
            IsMemoryEnabled = true,
            IsMotherboardEnabled = true,
            IsStorageEnabled = true,
            IsBatteryEnabled = true,
            IsNetworkEnabled = false,
        };
        _computer.Open();
    }

    public string Name => "LibreHardwareMonitor";

    public IReadOnlyList<SensorReading> Read()
    {
        var result = new List<SensorReading>();
        var instanceIndex = new Dictionary<SensorCategory, int>();

        foreach (var hw in _computer.Hardware)
        {
            // Hardware types whose name has no LhmHardware member fall back to Other.
            var kind = Enum.TryParse<LhmHardware>(hw.HardwareType.ToString(), out var parsed) ? parsed : LhmHardware.Other;
            var category = LhmMapping.Category(kind);
            // Devices without a category are skipped before taking an instance number, so they
            // leave no gaps in the numbering.
            if (category is not { } cat) continue;

            // Counts devices per category: two GPUs get indexes 0 and 1, since the first lookup
            // defaults to 0.
            var index = instanceIndex.GetValueOrDefault(cat);
            instanceIndex[cat] = index + 1;

            // Update refreshes sensor values, so Collect reads current data.
            hw.Update();
            Collect(root: hw, hw, cat, index, result);
        }

        return result;
    }

    /// <summary>Top-level sensors keep their bare name; sub-hardware sensors are prefixed with the sub-hardware name.</summary>
    private static void Collect(IHardware root, IHardware hw, SensorCategory category, int index,
                                List<SensorReading> into)
    {
        foreach (var sub in hw.SubHardware)
        {
            // Sub-hardware is refreshed separately from its parent before its sensors are read.
            sub.Update();
            Collect(root, sub, category, index, into);
        }

        foreach (var sensor in hw.Sensors)
        {
            if (!Enum.TryParse<LhmSensor>(sensor.SensorType.ToString(), out var type)) continue;
            // Sensor types that the mapping doesn't recognise are dropped.
            if (LhmMapping.Kind(type) is not (var kind, var unit)) continue;

            var name = ReferenceEquals(root, hw) ? sensor.Name : $"{hw.Name} {sensor.Name}";
            // Category and instance index go into the ID, so identically named sensors on two GPUs
            // stay distinct.
            var id = SensorIds.Make(category, index, kind, name);
            // Readings always report the top-level device's identity, and NaN or infinite values
            // become null.
            into.Add(new SensorReading(id, root.Identifier.ToString(), root.Name, category, kind,
                name, sensor.Value is { } v && float.IsFinite(v) ? v : null, unit));
        }
    }

    public void Dispose() => _computer.Close();
}
