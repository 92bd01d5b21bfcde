// Stand-in for the maker's device services (IDEA.Hardware.Services): state machine, lighting, printer, IO controllers.
using IDEA.CommonModels.Interfaces;
using IDEA.Hardware.Devices;
using IDEA.Hardware.Interfaces;
using IDEA.Hardware.Models;
using IDEA.Hardware.Services.Interfaces;
using IDEA.Settings;

namespace IDEA.Hardware.Services;

/// <summary>
/// Lighting only records and logs each requested theme, and printing appends the text and a newline
/// to printer.txt in the app-data folder under a static lock.
/// </summary>
public class StateMachineService : IStateMachineService
{
    private readonly IStateMachineDevice _device;

    public StateMachineService(IStateMachineDevice device) => _device = device;

    public IStateMachineDevice GetStateMachineDevice() => _device;
}

// Records every theme it is asked to show.
public class LightingService : ILightingService
{
    private readonly List<(int Index, ChromaPresetType Preset, int Nest)> _themes = new();

    public LightingService(IReadOnlyList<Device> devices) => Devices = devices;

    public IReadOnlyList<Device> Devices { get; }
    public IReadOnlyList<(int Index, ChromaPresetType Preset, int Nest)> Themes { get { lock (_themes) return _themes.ToArray(); } }

    public void SetLightingTheme(int index, ChromaPresetType presetType, int nest = -1)
    {
        lock (_themes) _themes.Add((index, presetType, nest));
        Serilog.Log.Debug("Lighting {Index} nest {Nest}: {Preset}", index, nest, presetType);
    }
}

// Prints by appending the text to printer.txt in the app-data folder.
public class PrinterService : IPrinterService
{
    private static readonly object Gate = new();

    public static string FilePath => AppDataPath.GetFilename("printer.txt");

    public void Print(string text)
    {
        lock (Gate) File.AppendAllText(FilePath, text + Environment.NewLine);
        Serilog.Log.Information("Printed {Length} characters to {Path}", text.Length, FilePath);
    }

    public Task PrintAsync(string text) => Task.Run(() => Print(text));
}

public class DefaultIOControllerServiceProvider : IIOControllerServiceProvider
{
}
