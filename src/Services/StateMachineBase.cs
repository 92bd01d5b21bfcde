/*
 * Connects a hardware state machine device to the test manager. The constructor loads the signal
 * map from signals.json and finds the first IStateMachineService. If that service's device is
 * connected, the constructor subscribes ProcessSMSignal to incoming frames and initializes the
 * device. Each incoming frame is decoded into a 16-bit signal and a nest number, checked against
 * the signal map and the SMBaseSignals values, shown as nest status, and dispatched by UserProcess
 * to the events and test manager calls. Outgoing commands, test results and memory access all go
 * through Device and log failures instead of throwing.
 */
using System;
using IDEA.CommonModels.StateMachine;
using IDEA.Hardware.Interfaces;
using IDEA.Hardware.Models;
using IDEA.Hardware.Services;
using IDEA.Hardware.Services.Interfaces;
using IDEA.Hardware.StateMachine;
using IDEA.Settings;
using IDEA.Settings.StateMachine;
using Prism.Mvvm;
using Serilog;
using Serilog.Core;
using System.Collections.Generic;


namespace IDEA.TestExecutive.App.Services;

public class StateMachineBase : BindableBase, IStateMachine
{
    /// <summary>
    /// SetBarcodeState writes here: 1 after SetBarcodeState(true), 0 after SetBarcodeState(false).
    /// </summary>
    public const int BarcodeAddress = 0;

    /// <summary>
    /// Stays null when no IStateMachineService is registered; a device that exists but is not
    /// connected is kept here but is neither subscribed nor initialized by the constructor.
    /// </summary>
    public IStateMachineDevice? Device { get; }
    public event SMevNoParameters EventInitializing;
    public event SMevNoParameters EventCleanup;
    public event SMevNest EventStartTest;
    public event SMevNest EventPauseTest;
    public event SMevNest EventReadBarcode;
    public event SMevNest EventUnitInserted;
    public event SMevNest EventUnitRemoved;
    /// <summary>
    /// Raised from ProcessSMSignal when a code is neither in SignalDictionary nor a SMBaseSignals
    /// value; UserProcess is not called for such codes.
    /// </summary>
    public event SMevUnhandledSignal EventUnknownSignal;
    [Obsolete("This event should not be used and will be removed in a future version. consider using EventCustomSignal instead.")]
    public event SMevUnhandledSignal EventUnhandledSignal;
    /// <summary>
    /// The base UserProcess raises this together with EventUnhandledSignal for every known code
    /// that has no case of its own.
    /// </summary>
    public event SMevUnhandledSignal EventCustomSignal;
    public event SMevNoParameters EventStatusUpdated;

    /// <summary>
    /// Keyed by the 16-bit code decoded in ProcessSMSignal. A code found here counts as known even
    /// when it is not a SMBaseSignals value, and its entry supplies the localized nest status text.
    /// </summary>
    public IReadOnlyDictionary<int, StateMachineSignal> SignalDictionary { get; set; }

    public TestManagerService TestManagerService { get; }
    public StateMachineBase(TestManagerService testManagerService)
    {
        TestManagerService = testManagerService;
        // Every nest shows Initializing from here on, even if the constructor returns early below,
        // until a signal with a description sets that nest's status.
        TestManagerService.SetAllNestStatus("Initializing");

        var reader = new StateMachineSignalReader(AppDataPath.GetFilename("signals.json"));
        SignalDictionary = reader.GetSignalMap();

        Log.Verbose("signals loaded: {@Signal}", SignalDictionary);
        var stateMachineService = DeviceServiceManager.Instance.GetFirstAssignableService<IStateMachineService>();
        if (stateMachineService == null)
        {
            Log.Error("Unable to find IStateMachineService in DeviceServiceManager. Services: {Services}", DeviceServiceManager.Instance.Services);
            // Leaves Device null, so signal sends return false, IsConnected reports false, and the
            // null-checked single-value memory write only logs a warning.
            return;
        }
        Device = stateMachineService.GetStateMachineDevice();

        if (!Device.IsConnected)
        {
            Log.Error("StateMachine device is not connected. SM cannot start");
            // Returning here leaves the device unsubscribed, so incoming signals never reach
            // ProcessSMSignal for this instance.
            return;
        }
        
        // Removing before adding keeps a single subscription for this instance, because
        // method-group delegates with the same target and method compare equal.
        Device.OnSmSignalEv -= (ProcessSMSignal);
        Device.OnSmSignalEv += (ProcessSMSignal);

        Device.SMInitialize();
    }



    #region Event communication
    /// <summary>
    /// These protected helpers let subclasses raise the events, since C# allows invoking an event
    /// only inside its declaring class.
    /// </summary>
    protected void RaiseEventInitializing()
    {
        EventInitializing?.Invoke(this);
    }
    protected void RaiseEventStartTest(int nest)
    {
        EventStartTest?.Invoke(this, nest);
    }

    protected void RaiseEventPauseTest(int nest)
    {
        EventPauseTest?.Invoke(this, nest);
    }

    protected void RaiseEventReadBarcode(int nest)
    {
        EventReadBarcode?.Invoke(this, nest);
    }
    protected void RaiseEventUnitInserted(int nest)
    {
        EventUnitInserted?.Invoke(this, nest);
    }
    protected void RaiseEventUnitRemoved(int nest)
    {
        EventUnitRemoved?.Invoke(this, nest);
    }
    protected void RaiseEventCleanup()
    {
        EventCleanup?.Invoke(this);
    }
    protected void RaiseEventUnknownSignal(int nest, uint signal)
    {
        EventUnknownSignal?.Invoke(this, nest, signal);
    }

    [Obsolete("This event should not be used and will be removed in a future version. consider using RaiseEventCustomSignal instead.")]
    protected void RaiseEventUnhandledSignal(int nest, uint signal)
    {
        EventUnhandledSignal?.Invoke(this, nest, signal);
    }
    protected void RaiseEventCustomSignal(int nest, uint signal)
    {
        EventCustomSignal?.Invoke(this, nest, signal);
    }

    protected void RaiseEventSMStatusUpdated()
    {
        EventStatusUpdated?.Invoke(this);
    }

    #endregion


    #region Standard messages to Hardware

    /// <summary>
    /// These wrappers send with the default nest 0; only Disable and Ready report whether the send
    /// succeeded.
    /// </summary>
    public void BarcodeAck() { SendSignal(SMBaseSignals.ACK); }
    public void BarcodeNack() { SendSignal(SMBaseSignals.NACK); }
    public bool Disable() { return SendSignal(SMBaseSignals.DISABLE); }
    public void Freeze() { SendSignal(SMBaseSignals.FREEZE); }
    public void Restore() { SendSignal(SMBaseSignals.RESTORE); }
    /// <summary>
    /// With a null Device this only logs a warning, yet still clears data and returns true; an
    /// exception from either call returns false.
    /// </summary>
    public virtual bool Initialize()
    {
        try
        {
            if (Device == null)
            {
                Log.Warning("StateMachine device is null, skipping initialization");
            }

            Device?.SMInitialize();
            TestManagerService.ClearDataOnInitialize();
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Unable to initialize IStateMachine device");
            return false;
        }
    }
    public void Reinitialize() { SendSignal(SMBaseSignals.REINIT); }
    public void Kill() { SendSignal(SMBaseSignals.KILL); }
    public virtual void Shutdown() { SendSignal(SMBaseSignals.SHUTDOWN); }
    public virtual bool IsConnected() { return Device?.IsConnected ?? false; }
    public bool Ready() { return SendSignal(SMBaseSignals.READY); }    /*SM System level signals*/
    public virtual void SendAbort() { SendSignal(SMBaseSignals.ABORT); }
    public virtual void SendContinue() { SendSignal(SMBaseSignals.CONTINUE); }

    #endregion

    #region Process SM signals

    public void ProcessSMSignal(byte[] data)
    {
        try
        {
            // Bytes 3 and 4 hold the code big-endian and byte 5 the nest. For example, 0x01 and
            // 0x2A give 0x012A (298). A frame shorter than six bytes throws, and the catch below
            // logs it.
            var signal16 = (data[3] << 8) | data[4];
            byte nest = data[5];

            // A code passes if either the dictionary or the enum knows it. An enum-only code
            // leaves signalEntry null, so the description is null and the nest status stays
            // unchanged.
            if (!SignalDictionary.TryGetValue(signal16, out var signalEntry) &&
                !Enum.IsDefined((SMBaseSignals)signal16))
            {
                Log.Error("SM UnknownSignal: 0x{Signal}", signal16.ToString("X4"));
                EventUnknownSignal?.Invoke(this, nest, (uint)signal16);
                return;
            }

            // DefaultThreadCurrentCulture is null unless something in the process has set it.
            var localizedDescription = signalEntry?.GetLocalizedDescription(System.Globalization.CultureInfo.DefaultThreadCurrentCulture);
            // Enum.GetName yields null for codes outside SMBaseSignals, so dictionary-only codes
            // are printed in hex, for example 0x012A.
            var signalToPrint = Enum.GetName(typeof(SMBaseSignals), signal16);
            if (string.IsNullOrEmpty(signalToPrint))
            {
                signalToPrint = $"0x{signal16:X4}";
            }

            if (!string.IsNullOrEmpty(localizedDescription))
            {
                TestManagerService.SetSingleNestStatus(nest, localizedDescription);
            }
            
            // UserProcess handles its own exceptions. For START it returns at its first await, so
            // the verbose log below can appear before the test finishes.
            UserProcess((uint)signal16, nest);

            Log.Verbose("Signal: {SignalToPrint} was processed with message-> \"{Strmsg}\" for nest: {Nest}", signalToPrint, localizedDescription, nest);
        }
        catch (Exception exception)
        {
            Log.Error(exception, "Cannot process state machine signal");
        }
    }

    /// <summary>
    /// Derived classes can override this. The base version maps each SMBaseSignals case to its
    /// event, and START and REMOVED also to a test manager call.
    /// </summary>
    public virtual async void UserProcess(uint signal, int nest)
    {
        try
        {
            switch (signal)
            {
                case (uint)SMBaseSignals.INIT:
                    EventInitializing?.Invoke(this);
                    break;

                case (uint)SMBaseSignals.START:
                    EventStartTest?.Invoke(this, nest);
                    // Handlers run before the test starts; the await keeps this invocation pending
                    // until the test manager's task completes.
                    await TestManagerService.StartStateMachineTestAsync(this, nest);
                    break;

                case (uint)SMBaseSignals.PAUSE:
                    EventPauseTest?.Invoke(this, nest);
                    break;

                case (uint)SMBaseSignals.CLEAN:
                    EventCleanup?.Invoke(this);
                    break;

                case (uint)SMBaseSignals.READ_BARCODE:
                    EventReadBarcode?.Invoke(this, nest);
                    break;

                case (uint)SMBaseSignals.INSERTED:
                    EventUnitInserted?.Invoke(this, nest);
                    break;

                case (uint)SMBaseSignals.REMOVED:

                    EventUnitRemoved?.Invoke(this, nest);
                    // Handlers see the nest's data before it is cleared.
                    TestManagerService.ClearDataUnitRemoved(nest);
                    break;

                default:
                    EventUnhandledSignal?.Invoke(this, nest, signal);
                    EventCustomSignal?.Invoke(this, nest, signal);
                    // Returning instead of breaking skips the information log for custom codes.
                    return;
            }
            
            Log.Information("Raised event for signal: 0x{Signal}", signal.ToString("X4"));

        }
        catch (Exception exception)
        {
            Log.Error(exception, "SMsignal event threw an exception: {Message}", exception.Message);
        }
    }

    /// <summary>
    /// Both sends use nest 0, and their results are ignored.
    /// </summary>
    public void TestFinished(bool result)
    {
        SendSignal(SMBaseSignals.FINISHED); //informs HW, that test is finished
        SendSignal(result ? SMBaseSignals.PASS : SMBaseSignals.FAIL); //sends the result to HW
    }

    public void TestFinishedInNest(bool result, byte nest)
    {
        SendSignal(SMBaseSignals.FINISHED, nest); //informs HW,that test is finished -- must to be following order --
        SendSignal(result ? SMBaseSignals.PASS : SMBaseSignals.FAIL, nest); //sends the result to HW
    }
    
    /// <summary>
    /// Returns false without touching a null device; otherwise returns the device's result, or
    /// false on an exception.
    /// </summary>
    private bool SendSignal(SMBaseSignals signal, byte nest = 0)
    {
        if (Device == null)
        {
            Log.Error("Cannot send signal to state machine device. Device is null.");
            return false;
        }

        return SendStateMachineSignal((uint)signal, nest);
    }
    
    /// <summary>
    /// Accepts any raw code, including codes outside SMBaseSignals, with the same null and
    /// exception handling as SendSignal.
    /// </summary>
    public bool SendCustomSignal(uint signal, byte nest = 0)
    {
        if (Device == null)
        {
            Log.Error("Cannot send signal to state machine device. Device is null.");
            return false;
        }

        return SendStateMachineSignal(signal, nest);
    }

    /// <summary>
    /// Both callers check Device for null first; the catch turns any device exception into false.
    /// </summary>
    private bool SendStateMachineSignal(uint signal, byte nest)
    {
        try
        {
            return Device.SMSignalSend(signal, nest);
        }
        catch(Exception e)
        {
            Log.Error(e, "Cannot send signal to state machine device.");
            return false;
        }
    }

    #endregion


    #region Memory access
    /// <summary>
    /// Only this overload checks Device for null; the other memory methods rely on their catch
    /// blocks to log any failure.
    /// </summary>
    public void WriteMemory(int address, uint value)
    {
        if (Device == null)
        {
            Log.Warning("StateMachine device is null, skip barcode enable memory write");
            return;
        }

        try
        {
            Device.WriteMemory(address, value);
        }
        catch(Exception e)
        {
            Log.Error(e, "Cannot write memory to StateMachineDevice");
        }
    }

    public void WriteMemory(int address, IEnumerable<uint> values)
    {
        try
        {
            Device.WriteMemory(address, values);
        }
        catch (Exception e)
        {
            Log.Error(e, "Cannot write memory block to StateMachineDevice");
        }
    }

    /// <summary>
    /// Returns 0 on failure, which callers cannot tell apart from a stored zero.
    /// </summary>
    public uint ReadMemory(int address)
    {
        try
        {
            return Device.ReadMemory(address);
        }
        catch(Exception ex)
        {
            Log.Error(ex, "Cannot read memory from StateMachineDevice");
            return 0;
        }
    }


    public IEnumerable<uint> ReadMemory(int address, int length)
    {
        try
        {
            return Device.ReadMemory(address, length);
        }
        catch (Exception ex)
        {
            // An empty list stands for a failed block read.
            Log.Error(ex, "Cannot read memory block from StateMachineDevice");
            return new List<uint>();
        }
    }

    public void MemoryClear()
    {
        try
        {
            Device.MemoryClear();
        }
        catch(Exception e)
        {
            Log.Error(e, "Cannot clear memory from StateMachineDevice");
        }
    }

    /// <summary>
    /// Goes through the single-value WriteMemory, so a missing device only logs a warning.
    /// </summary>
    public void SetBarcodeState(bool enabled)
    {
        WriteMemory(BarcodeAddress, enabled ? 1u : 0u);
    }

    #endregion


}
