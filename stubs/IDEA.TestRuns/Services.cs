// Stand-in for the maker's IDEA.TestRuns.Services: test-run database migration and idempotent panel result storage.
using IDEA.CommonModels.TestRuns.Panel;
using IDEA.Settings.Database;
using IDEA.TestExecutive.DB.Models;
using IDEA.TestRuns.DB;
using Microsoft.EntityFrameworkCore;

namespace IDEA.TestRuns.Services;

public static class TestRunDatabaseService
{
    private static DbContextOptions CreateOptions() => new DbContextOptionsBuilder<TestRunDbContext>()
        .UseMySQL(DatabaseConnectionsManager.Instance.GetConnectionString(TestRunDbContext.ConnSettingNameStr)).Options;

    public static void ApplyPendingMigrations()
    {
        using var context = new TestRunDbContext(CreateOptions());
        context.Database.Migrate();
    }
}

public class PanelPersistenceService
{
    private readonly DbContextOptions _options;

    public PanelPersistenceService(DbContextOptions options) => _options = options;

    /// <summary>Stores each unit's run of the upload's execution once; a repeated commit stores nothing.</summary>
    public async Task<PanelCommitResult> CreateTestRunsAsync(PanelUpload upload, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(upload);
        await using var context = new TestRunDbContext(_options);
        var stored = await context.TestRuns.Where(r => r.ExecutionId == upload.ExecutionId)
            .Select(r => r.UnitIndex).ToListAsync(token);
        var fresh = PanelUnitTestRun.Create(upload).Where(u => !stored.Contains(u.UnitIndex)).Select(ToRow).ToList();
        if (fresh.Count == 0)
            return PanelCommitResult.AlreadyCommitted;
        context.TestRuns.AddRange(fresh);
        await context.SaveChangesAsync(token);
        return PanelCommitResult.Committed;
    }

    private static TestRun ToRow(PanelUnitTestRun unit) => new()
    {
        ExecutionId = unit.ExecutionId,
        UnitIndex = unit.UnitIndex,
        Nest = unit.Nest,
        Serial = unit.SerialCode ?? "",
        ScriptId = unit.ScriptId,
        ScriptName = unit.ScriptName,
        TesterName = unit.Tester.Name,
        TesterSerial = unit.Tester.SerialNumber,
        ProductionLine = unit.Tester.ProductionLine,
        Passed = unit.Passed,
        TestStart = unit.StartTime,
        TestEnd = unit.EndTime,
        Steps = unit.StepResults.Select((s, i) => new TestRunStep
        {
            StepOrder = i, StepName = s.Name, Passed = s.Passed, Value = s.Value, Message = s.ErrorMessage
        }).ToList()
    };
}
