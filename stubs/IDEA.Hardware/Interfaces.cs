// Stand-in for the maker's IDEA.Hardware.Interfaces: the state machine, its device, the IO-controller provider.
namespace IDEA.Hardware.Interfaces;

public delegate void SMevNoParameters(IStateMachine sender);
public delegate void SMevNest(IStateMachine sender, int nest);
public delegate void SMevUnhandledSignal(IStateMachine sender, int nest, uint signal);

public interface IStateMachine
{
    event SMevNest EventReadBarcode;
    event SMevNest EventUnitInserted;
    bool Initialize();
    bool Ready();
    bool Disable();
    void BarcodeAck();
    void BarcodeNack();
    void SetBarcodeState(bool enabled);
    void TestFinished(bool result);
    void TestFinishedInNest(bool result, byte nest = 0);
}

// The hardware link of a state machine: signals out, frames in, a word memory.
public interface IStateMachineDevice
{
    bool IsConnected { get; }
    // Raised with each incoming frame: signal in bytes 3-4 (big-endian), nest in byte 5.
    event Action<byte[]> OnSmSignalEv;
    void SMInitialize();
    bool SMSignalSend(uint signal, byte nest);
    uint ReadMemory(int address);
    IEnumerable<uint> ReadMemory(int address, int length);
    void WriteMemory(int address, uint value);
    void WriteMemory(int address, IEnumerable<uint> values);
    void MemoryClear();
}

public interface IIOControllerServiceProvider
{
}
