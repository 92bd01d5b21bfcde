// Stand-in helper shared by the maker's database contexts: lets EF Core migrations take their lock on MariaDB.
using System.Data.Common;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace IDEA.TestExecutive.DB.Services;

/// <summary>MariaDB answers GET_LOCK(name,-1) with NULL and returns INT where the provider expects BIGINT.</summary>
internal sealed class MigrationLockInterceptor : DbCommandInterceptor
{
    private const string LockName = "__EFMigrationsLock";
    private static readonly MigrationLockInterceptor Instance = new();

    public static void Configure(DbContextOptionsBuilder builder) => builder.AddInterceptors(Instance)
        .ConfigureWarnings(w => w.Ignore(RelationalEventId.PendingModelChangesWarning));

    private static bool IsLock(DbCommand command) => command.CommandText.Contains(LockName);

    public override InterceptionResult<object> ScalarExecuting(DbCommand command, CommandEventData eventData,
        InterceptionResult<object> result)
    {
        if (IsLock(command))
            command.CommandText = Regex.Replace(command.CommandText, @"(GET_LOCK\('__EFMigrationsLock',\s*)-1\)", "${1}3600)");
        return result;
    }

    public override ValueTask<InterceptionResult<object>> ScalarExecutingAsync(DbCommand command,
        CommandEventData eventData, InterceptionResult<object> result, CancellationToken cancellationToken = default)
        => new(ScalarExecuting(command, eventData, result));

    public override object? ScalarExecuted(DbCommand command, CommandExecutedEventData eventData, object? result)
        => IsLock(command) && result is not null and not DBNull ? Convert.ToInt64(result) : result;

    public override ValueTask<object?> ScalarExecutedAsync(DbCommand command, CommandExecutedEventData eventData,
        object? result, CancellationToken cancellationToken = default)
        => new(ScalarExecuted(command, eventData, result));
}
