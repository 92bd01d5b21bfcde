// Stand-in for the maker's state-machine device (IDEA.Hardware.StateMachine): records what it is sent, raises the frames a caller feeds it.
using IDEA.CommonModels;
using IDEA.Hardware.Devices;
using IDEA.Hardware.Interfaces;

namespace IDEA.Hardware.StateMachine;

/// <summary>
/// Keeps sent signals, memory writes and the initialize count under one lock, and records a signal
/// only while connected (otherwise SMSignalSend returns false). Fed frames are raised synchronously
/// on OnSmSignalEv, and unwritten memory addresses read 0.
/// </summary>
public class StateMachineDevice : Device, IStateMachineDevice
{
    private readonly object _gate = new();
    private readonly Dictionary<int, uint> _memory = new();
    private readonly List<(uint Signal, byte Nest)> _sent = new();
    private readonly List<(int Address, uint Value)> _writes = new();

    public StateMachineDevice(int id, string name, string port = "") : base(id, name, HardwareDeviceType.StateMachine, port) { }

    public event Action<byte[]>? OnSmSignalEv;

    public int InitializeCount { get; private set; }
    public IReadOnlyList<(uint Signal, byte Nest)> SentSignals { get { lock (_gate) return _sent.ToArray(); } }
    public IReadOnlyList<(int Address, uint Value)> MemoryWrites { get { lock (_gate) return _writes.ToArray(); } }

    // Frame layout: 0x02, 0x00, length 6, signal high byte, signal low byte, nest.
    public static byte[] CreateFrame(uint signal, byte nest = 0) => [0x02, 0x00, 0x06, (byte)(signal >> 8), (byte)signal, nest];

    public void Feed(byte[] frame) => OnSmSignalEv?.Invoke(frame);
    public void FeedSignal(uint signal, byte nest = 0) => Feed(CreateFrame(signal, nest));

    public void SMInitialize()
    {
        lock (_gate) InitializeCount++;
    }

    public bool SMSignalSend(uint signal, byte nest)
    {
        if (!IsConnected) return false;
        lock (_gate) _sent.Add((signal, nest));
        return true;
    }

    public uint ReadMemory(int address)
    {
        lock (_gate) return _memory.GetValueOrDefault(address);
    }

    public IEnumerable<uint> ReadMemory(int address, int length)
    {
        lock (_gate) return Enumerable.Range(address, length).Select(a => _memory.GetValueOrDefault(a)).ToArray();
    }

    public void WriteMemory(int address, uint value)
    {
        lock (_gate)
        {
            _memory[address] = value;
            _writes.Add((address, value));
        }
    }

    public void WriteMemory(int address, IEnumerable<uint> values)
    {
        foreach (var value in values) WriteMemory(address++, value);
    }

    public void MemoryClear()
    {
        lock (_gate) _memory.Clear();
    }
}
