// Stand-in for the maker's TestRunDbContext (IDEA.TestRuns.DB): EF Core context of stored test runs.
using System.Text.RegularExpressions;
using IDEA.TestExecutive.DB.Models;
using IDEA.TestExecutive.DB.Services;
using Microsoft.EntityFrameworkCore;

namespace IDEA.TestRuns.DB;

public class TestRunDbContext : DbContext
{
    public const string ConnSettingNameStr = "TestRunDbContext";

    public TestRunDbContext(DbContextOptions options) : base(options) { }

    public DbSet<TestRun> TestRuns { get; set; }
    public DbSet<TestRunStep> StepResults { get; set; }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        => MigrationLockInterceptor.Configure(optionsBuilder);

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        var run = modelBuilder.Entity<TestRun>().ToTable("test_run");
        run.HasIndex(r => new { r.ExecutionId, r.UnitIndex }).IsUnique();
        run.HasIndex(r => r.TestStart);
        run.HasMany(r => r.Steps).WithOne().HasForeignKey(s => s.TestRunId);
        modelBuilder.Entity<TestRunStep>().ToTable("step_result");
        // Columns are named like Test_start: words split by underscores, first letter upper case.
        foreach (var property in modelBuilder.Model.GetEntityTypes().SelectMany(e => e.GetProperties()))
            property.SetColumnName(ColumnName(property.Name));
    }

    private static string ColumnName(string property)
    {
        var name = Regex.Replace(property, "(?<=[a-z])([A-Z])", "_$1");
        return name[..1] + name[1..].ToLowerInvariant();
    }
}
