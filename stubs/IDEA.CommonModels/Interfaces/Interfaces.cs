// Stand-in for the maker's IDEA.CommonModels.Interfaces: devices, users, settings pages, printing, statistics, test runs.
using System.Security;
using IDEA.TestExecutive.DB;

namespace IDEA.CommonModels.Interfaces;

public interface IDevice
{
    int Id { get; }
    string Name { get; }
    HardwareDeviceType DeviceType { get; }
    bool IsConnected { get; }
}

public interface IDeviceContainer
{
    IEnumerable<IDevice> GetDevices();
    Task ReloadDevicesAsync();
}

public interface IStatisticsService
{
    void IncreaseCount(bool passed);
}

// Counts each (execution, unit) once, so a retried delivery does not count twice.
public interface IPanelStatisticsService
{
    void IncreasePanelCount(Guid executionId, int unitIndex, bool passed);
}

public interface IPasswordProvider
{
    SecureString Password { get; }
}

public interface IPrinterService
{
    void Print(string text);
    Task PrintAsync(string text);
}

public interface ISaveLoadSettings
{
    string Header { get; }
    Task LoadDataTask();
    Task SaveDataTask();
}

public interface ITEModelDataProvider
{
    Script? Model { get; }
}

public interface ITesterDefinition
{
    string Name { get; }
    string SerialNumber { get; }
    string ProductionLine { get; }
}

public interface IUser
{
    int Id { get; }
    string Name { get; }
    WorkerUserLevel AccessLevel { get; }
}

// One executed step; child steps point to their parent step.
public interface ITEStepResult
{
    ITEStepResult? Parent { get; }
    string Name { get; }
    bool Passed { get; }
    string? Value { get; }
    string? ErrorMessage { get; }
}

// One finished run of a script on one unit.
public interface ITETestRun
{
    string ScriptName { get; }
    string? SerialCode { get; }
    int Nest { get; }
    bool Passed { get; }
    DateTime StartTime { get; }
    DateTime EndTime { get; }
    IEnumerable<ITEStepResult> StepResults { get; }
}
