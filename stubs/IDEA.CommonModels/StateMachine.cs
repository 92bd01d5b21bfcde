// Stand-in for the maker's SMBaseSignals (IDEA.CommonModels.StateMachine): the base state-machine signal codes.
namespace IDEA.CommonModels.StateMachine;

// The stand-in's own 16-bit codes (a frame carries them in bytes 3-4):
// 0x0001-0x000A test flow (START..NACK), 0x0010-0x001A station control (INIT..PAUSE).
public enum SMBaseSignals
{
    START = 0x0001,
    FINISHED = 0x0002,
    PASS = 0x0003,
    FAIL = 0x0004,
    READ_BARCODE = 0x0005,
    INSERTED = 0x0006,
    REMOVED = 0x0007,
    CLEAN = 0x0008,
    ACK = 0x0009,
    NACK = 0x000A,
    INIT = 0x0010,
    READY = 0x0011,
    DISABLE = 0x0012,
    FREEZE = 0x0013,
    RESTORE = 0x0014,
    REINIT = 0x0015,
    KILL = 0x0016,
    SHUTDOWN = 0x0017,
    ABORT = 0x0018,
    CONTINUE = 0x0019,
    PAUSE = 0x001A
}
