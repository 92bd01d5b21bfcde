/*
 * Keeps running pass/fail totals in a PassFailStatistics object and passes them to a persistence
 * delegate after each update call. The public constructor wires that delegate to write JSON to
 * statistics.json in the app-data folder and loads earlier totals from that file; the internal
 * constructor accepts any delegate. All updates take a single lock, so counting and writing happen
 * one at a time. Per-unit panel results are de-duplicated by execution id and unit index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IDEA.CommonModels.Interfaces;
using IDEA.CommonModels.Statistics;
using IDEA.Settings;
using System.IO;
using Newtonsoft.Json;
using Prism.Mvvm;

namespace IDEA.TestExecutive.App.Services;

public class StatisticsService : BindableBase, IPanelStatisticsService, IStatisticsService
{
    private readonly Action<PassFailStatistics> _persist;
    private readonly object _statisticsGate = new();
    /// <summary>
    /// Remembers the verdict already counted for each panel unit, so a repeated report is not
    /// counted twice.
    /// </summary>
    private readonly Dictionary<(Guid ExecutionId, int UnitIndex), bool> _panelCounts = new();
    private PassFailStatistics _passFailStatistics;

    public PassFailStatistics PassFailStatistics
    {
        get => _passFailStatistics;
        set => SetProperty(ref _passFailStatistics, value);
    }

    /// <summary>Locally stored test statistics: loaded from, and persisted to, a file in the app-data folder.</summary>
    public StatisticsService() : this(statistics => File.WriteAllText(StatisticsFile, JsonConvert.SerializeObject(statistics)))
    {
        // Loads into the existing object instead of assigning a new one, and does not call the
        // persist delegate.
        if (File.Exists(StatisticsFile))
            PassFailStatistics.LoadStatistics(
                JsonConvert.DeserializeObject<PassFailStatistics>(File.ReadAllText(StatisticsFile)) ?? new PassFailStatistics());
    }

    private static string StatisticsFile => AppDataPath.GetFilename("statistics.json");

    internal StatisticsService(Action<PassFailStatistics> persist)
    {
        _persist = persist ?? throw new ArgumentNullException(nameof(persist));

        PassFailStatistics = new PassFailStatistics();
    }

    public void ClearStatistics()
    {
        lock (_statisticsGate)
        {
            PassFailStatistics.Reset();
            // Persisting inside the lock means two writes never overlap.
            PropagateNewPassFailData(PassFailStatistics);
        }
    }

    public void IncreaseCount(bool passed)
    {
        lock (_statisticsGate)
        {
            PassFailStatistics.AddResult(passed);
            PropagateNewPassFailData(PassFailStatistics);
        }
    }

    public void IncreaseCount(IEnumerable<bool> passed)
    {
        if (passed == null) throw new ArgumentNullException(nameof(passed));
        // An empty sequence returns without locking or persisting; Any() and the loop below each
        // enumerate passed.
        if (!passed.Any()) return;

        lock (_statisticsGate)
        {
            foreach (var result in passed)
                PassFailStatistics.AddResult(result);

            PropagateNewPassFailData(PassFailStatistics);
        }
    }

    public void IncreasePanelCount(Guid executionId, int unitIndex, bool passed)
    {
        // Guid.Empty or a negative index throws before anything is counted or persisted.
        if (executionId == Guid.Empty || unitIndex < 0)
            throw new ArgumentException("A panel execution and logical unit identity are required.");

        lock (_statisticsGate)
        {
            ApplyPanelCount(executionId, unitIndex, passed);
            // Persists even when ApplyPanelCount ignored a repeat, but not when it threw.
            PropagateNewPassFailData(PassFailStatistics);
        }
    }

    private void ApplyPanelCount(Guid executionId, int unitIndex, bool passed)
    {
        var key = (executionId, unitIndex);
        // For example, (id, 2, true) twice counts once; a later (id, 2, false) throws
        // InvalidOperationException and leaves the totals untouched.
        if (_panelCounts.TryGetValue(key, out bool existing))
        {
            if (existing != passed)
                throw new InvalidOperationException("A panel statistics identity has conflicting verdicts.");
            return;
        }

        // Copies the totals into a fresh object so the property is reassigned through SetProperty,
        // unlike the in-place updates in the other methods.
        var next = new PassFailStatistics();
        next.LoadStatistics(PassFailStatistics);
        next.AddResult(passed);
        _panelCounts.Add(key, passed);
        PassFailStatistics = next;
    }

    private void PropagateNewPassFailData(PassFailStatistics passFailStatistics)
    {
        _persist(passFailStatistics);
    }

}
