// Stand-in for the maker's Device base (IDEA.Hardware.Devices) and its in-memory scanner.
using System.Threading.Channels;
using IDEA.CommonModels;
using IDEA.CommonModels.Interfaces;
using Prism.Mvvm;

namespace IDEA.Hardware.Devices;

/// <summary>
/// Plain devices start disconnected; the scanner's ReadAsync returns fed texts oldest first, or
/// null when the time-out passes.
/// </summary>
public class Device : BindableBase, IDevice
{
    private bool _isConnected;

    public Device(int id, string name, HardwareDeviceType deviceType, string port = "")
    {
        Id = id;
        Name = name ?? "";
        DeviceType = deviceType;
        Port = port ?? "";
    }

    public int Id { get; }
    public string Name { get; }
    public HardwareDeviceType DeviceType { get; }
    public string Port { get; }
    public bool IsConnected { get => _isConnected; set => SetProperty(ref _isConnected, value); }

    public override string ToString() => $"{DeviceType} {Id}: {Name}";
}

// Hands over the text a caller feeds it, oldest first.
public class ScannerDevice : Device
{
    private readonly Channel<string> _scans = Channel.CreateUnbounded<string>();

    public ScannerDevice(int id, string name, string port = "") : base(id, name, HardwareDeviceType.Scanner, port) { }

    public void Feed(string text) => _scans.Writer.TryWrite(text ?? "");

    // null on time-out.
    public async Task<string?> ReadAsync(TimeSpan timeout)
    {
        using var cts = new CancellationTokenSource(timeout);
        try { return await _scans.Reader.ReadAsync(cts.Token); }
        catch (OperationCanceledException) { return null; }
    }
}
