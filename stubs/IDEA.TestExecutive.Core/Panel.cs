// Stand-in for the maker's panel scan models (IDEA.TestExecutive.Core.Barcode): panel topology from settings and resolved panel scans.
using IDEA.Settings.Manager;
using Newtonsoft.Json;

namespace IDEA.TestExecutive.Core.Barcode;

// One unit (or one portion of it) run by a physical nest.
public class PanelAssignment
{
    public const string DefaultPortion = "full";

    public PanelAssignment(int nest, int unitIndex, string? portion = null)
    {
        Nest = nest;
        UnitIndex = unitIndex;
        Portion = string.IsNullOrWhiteSpace(portion) ? DefaultPortion : portion;
    }

    public int Nest { get; }
    public int UnitIndex { get; }
    public string Portion { get; }
}

// The panel topology: the settings section "app-testExecutive.panelExecution", e.g.
// { "version": "1", "unitCount": 4, "serialInterval": 1, "startingUnitIndex": 0, "onePanelPerSynchronousBatch": false,
//   "assignments": [ { "nest": 0, "unitIndex": 0, "portion": "full" }, ... ] }
// Units are numbered startingUnitIndex .. startingUnitIndex + unitCount - 1. Without assignments every nest runs
// all units of its own panel.
public class PanelScanConfiguration
{
    public const string SectionKey = "app-testExecutive.panelExecution";

    public string Version { get; set; } = "";
    public int UnitCount { get; set; }
    // Step between the serials of consecutive units; fills missing serials from the first one (see PanelScanResolver).
    public int SerialInterval { get; set; } = 1;
    public int StartingUnitIndex { get; set; }
    public IReadOnlyList<PanelAssignment>? Assignments { get; set; }
    public bool OnePanelPerSynchronousBatch { get; set; }

    // null when the section is missing. An invalid section throws when validate is set, else is logged and gives null.
    public static PanelScanConfiguration? FromSettings(SettingsManager settings, bool validate)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var section = settings.GetSection(SectionKey);
        if (section is null) return null;
        try
        {
            var configuration = section.ToObject<PanelScanConfiguration>() ??
                                throw new InvalidOperationException("The section is empty.");
            configuration.Validate();
            return configuration;
        }
        catch (Exception ex) when (!validate && ex is InvalidOperationException or JsonException or ArgumentException)
        {
            Serilog.Log.Warning(ex, "Ignoring the invalid settings section {Section}", SectionKey);
            return null;
        }
    }

    // The panel this physical nest takes part in: the configured assignments, or all units on this nest.
    public PanelScanConfiguration ForPhysicalNest(int nest)
    {
        if (nest < 0) throw new ArgumentOutOfRangeException(nameof(nest));
        if (Assignments is not null && Assignments.All(item => item.Nest != nest))
            throw new InvalidOperationException($"Nest {nest} has no assignment in the panel configuration.");
        return With(Assignments ?? Enumerable.Range(StartingUnitIndex, Math.Max(0, UnitCount))
            .Select(unit => new PanelAssignment(nest, unit)).ToArray());
    }

    internal PanelScanConfiguration With(IReadOnlyList<PanelAssignment> assignments) => new()
    {
        Version = Version, UnitCount = UnitCount, SerialInterval = SerialInterval, StartingUnitIndex = StartingUnitIndex,
        OnePanelPerSynchronousBatch = OnePanelPerSynchronousBatch, Assignments = assignments
    };

    internal bool HasUnit(int unitIndex) => unitIndex >= StartingUnitIndex && unitIndex < StartingUnitIndex + UnitCount;

    private void Validate()
    {
        if (UnitCount is < 1 or > 1024) throw new InvalidOperationException("unitCount must be 1 to 1024.");
        if (SerialInterval < 1) throw new InvalidOperationException("serialInterval must be at least 1.");
        if (Assignments is null) return;
        if (Assignments.Any(item => item is null || item.Nest < 0 || !HasUnit(item.UnitIndex)))
            throw new InvalidOperationException("Every assignment needs a nest and a configured unit index.");
        if (Assignments.DistinctBy(item => (item.Nest, item.UnitIndex, item.Portion)).Count() != Assignments.Count)
            throw new InvalidOperationException("An assignment is repeated.");
        if (Enumerable.Range(StartingUnitIndex, UnitCount).Any(unit => Assignments.All(item => item.UnitIndex != unit)))
            throw new InvalidOperationException("Every unit needs an assignment.");
    }
}

public sealed record ResolvedPanelUnit(int UnitIndex, int VirtualNestIndex, string? SerialCode);

// One frozen panel: its execution id, script, topology (with assignments) and units.
public class ResolvedPanelScan
{
    public ResolvedPanelScan(Guid executionId, int scriptId, PanelScanConfiguration configuration,
        IReadOnlyList<ResolvedPanelUnit> units, bool isDebugExecution, bool isSelectedDebug = false)
    {
        ExecutionId = executionId;
        ScriptId = scriptId;
        Configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        Units = units ?? throw new ArgumentNullException(nameof(units));
        IsDebugExecution = isDebugExecution;
        IsSelectedDebug = isSelectedDebug;
    }

    public Guid ExecutionId { get; }
    public int ScriptId { get; }
    public PanelScanConfiguration Configuration { get; }
    public IReadOnlyList<ResolvedPanelUnit> Units { get; }
    public bool IsDebugExecution { get; }
    public bool IsSelectedDebug { get; }

    // Throws unless the scan assigned to a contributing nest is this very panel.
    public void ValidateCorrelation(ResolvedPanelScan assigned)
    {
        ArgumentNullException.ThrowIfNull(assigned);
        if (assigned.ExecutionId != ExecutionId || assigned.ScriptId != ScriptId || !assigned.Units.SequenceEqual(Units))
            throw new InvalidOperationException("The panel scan assigned to a contributing nest is another panel.");
    }

    // A debug scan (new execution id) of one unit and one of its assignments.
    public ResolvedPanelScan SelectUnit(ResolvedPanelUnit unit, PanelAssignment assignment)
    {
        if (!Units.Contains(unit) || Configuration.Assignments?.Contains(assignment) != true || assignment.UnitIndex != unit.UnitIndex)
            throw new InvalidOperationException("The selected unit is not part of this panel.");
        return new(Guid.NewGuid(), ScriptId, Configuration.With([assignment]), [unit], true, true);
    }
}

public static class PanelScanResolver
{
    // A production panel: one serial per unit (null or empty for none).
    public static ResolvedPanelScan ResolveExplicit(PanelScanConfiguration configuration, IReadOnlyList<string> serials,
        int scriptId, Guid executionId, IReadOnlyList<int> nests)
    {
        ArgumentNullException.ThrowIfNull(serials);
        return Resolve(configuration, serials, scriptId, executionId, nests, false);
    }

    // A debug panel; without serials its units have none.
    public static ResolvedPanelScan ResolveDebug(PanelScanConfiguration configuration, int scriptId, Guid executionId,
        IReadOnlyList<int> nests, IReadOnlyList<string>? serials) =>
        Resolve(configuration, serials ?? new string[Math.Max(0, configuration?.UnitCount ?? 0)], scriptId, executionId, nests, true);

    private static ResolvedPanelScan Resolve(PanelScanConfiguration configuration, IReadOnlyList<string?> serials,
        int scriptId, Guid executionId, IReadOnlyList<int> nests, bool debug)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(nests);
        if (configuration.UnitCount < 1) throw new ArgumentException("The panel needs at least one unit.", nameof(configuration));
        if (serials.Count != configuration.UnitCount)
            throw new ArgumentException($"Expected {configuration.UnitCount} serials, got {serials.Count}.", nameof(serials));
        if (configuration.Assignments is null)
            configuration = configuration.ForPhysicalNest(nests.Count > 0 ? nests[0] : throw new ArgumentException("No nest.", nameof(nests)));
        var missing = configuration.Assignments!.Where(item => !nests.Contains(item.Nest) || !configuration.HasUnit(item.UnitIndex))
            .Select(item => item.Nest).Distinct().ToArray();
        if (missing.Length > 0)
            throw new InvalidOperationException($"The panel assigns units to unavailable nests or units (nests {string.Join(", ", missing)}).");
        var codes = FillSerials(serials.Select(code => string.IsNullOrWhiteSpace(code) ? null : code.Trim()).ToArray(),
            configuration.SerialInterval);
        if (codes.OfType<string>().GroupBy(code => code).Any(group => group.Count() > 1))
            throw new ArgumentException("A serial is repeated in the panel.", nameof(serials));
        var units = codes.Select((code, offset) => new ResolvedPanelUnit(configuration.StartingUnitIndex + offset, offset, code)).ToArray();
        return new ResolvedPanelScan(executionId, scriptId, configuration, units, debug);
    }

    // Only the first serial given and it ends in digits: unit i gets that number + i * interval, same width.
    private static string?[] FillSerials(string?[] codes, int interval)
    {
        if (codes.Length < 2 || codes[0] is not { } first || codes.Skip(1).Any(code => code is not null)) return codes;
        var digits = first.Length - first.TrimEnd("0123456789".ToCharArray()).Length;
        if (digits == 0 || !long.TryParse(first[^digits..], out var number)) return codes;
        return codes.Select((_, i) => first[..^digits] + (number + (long)i * interval).ToString().PadLeft(digits, '0')).ToArray();
    }
}
