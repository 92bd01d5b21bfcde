/*
 * Pairs a device name with its connected state.
 */
namespace IDEA.TestExecutive.App.ViewModels;

/// <summary>
/// As a record, instances with equal Name and Connected compare equal.
/// </summary>
public record NewDeviceFormat(string Name, bool Connected);
