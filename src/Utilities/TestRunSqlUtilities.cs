/*
 * Backs up the test-run MySQL database and then empties the test_run and step_result tables; it
 * also offers a deletion of test runs bounded by start time.
 */
using IDEA.CommonModels.Database;
using IDEA.Databases.Backup.Docker;
using System;
using System.Text;

namespace IDEA.TestExecutive.App.Utilities;

public static class TestRunSqlUtilities
{

  public static void BackupAndDeletePreviousTestRuns(DockerDatabaseConnectionData connData, string path)
  {
    if (string.IsNullOrEmpty(path))
    {
      // An empty path also raises ArgumentNullException.
      throw new ArgumentNullException(nameof(path));
    }

    // The truncation script runs only after Backup returns.
    MySqlProcessUtilities.Backup(connData, path, MySqlDatabaseBackupOptions.Default);

    MySqlProcessUtilities.RunMySqlScript(connData, GetTestRunDeletionScript());
  }

  private static string GetTestRunDeletionScript()
  {
    var sb = new StringBuilder();
    // Foreign-key checks are switched off so the two tables can be truncated whatever references
    // exist between them, and they are switched back on at the end.
    sb.Append("SET FOREIGN_KEY_CHECKS=0;");
    sb.Append($"TRUNCATE TABLE `{_testRunTableName}`;");
    sb.Append($"TRUNCATE TABLE `{_stepResultTableName}`;");
    sb.Append("SET FOREIGN_KEY_CHECKS=1;");

    return sb.ToString();
  }

  public static void DeleteTestRunsOutsideFrom(DockerDatabaseConnectionData connData, DateTime startTime, DateTime? endTime = null)
  {
    MySqlProcessUtilities.RunMySqlScript(connData, GetTestRunDatetimedDeletionScript(startTime, endTime));
  }

  private static string GetTestRunDatetimedDeletionScript(DateTime startTime, DateTime? endTime)
  {
    var sb = new StringBuilder();
    // Deletes rows whose Test_start is earlier than startTime; with an endTime, also rows whose
    // Test_start is later than endTime, so only the runs between the two are kept.
    sb.Append($"DELETE FROM `{_testRunTableName}` WHERE `Test_start` < '{startTime.ToString("yyyy-MM-dd HH:mm:ss")}'");
    if (endTime.HasValue)
    {
      sb.Append($" OR `Test_start` > '{endTime.Value.ToString("yyyy-MM-dd HH:mm:ss")}'");
    }

    sb.Append(';');

    return sb.ToString();
  }

  private static readonly string _testRunTableName = "test_run";
  private static readonly string _stepResultTableName = "step_result";
}
