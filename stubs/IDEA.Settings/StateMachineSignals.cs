// Stand-in for the maker's state-machine signal list (IDEA.Settings.StateMachine): signals.json with localized descriptions.
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace IDEA.Settings.StateMachine;

public class StateMachineSignal
{
    public int Id { get; set; }

    /// <summary>Culture name (e.g. "en-US") -> description.</summary>
    public Dictionary<string, string> Descriptions { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The culture's text, else its parent's, else any of the same language, else English, else the first.</summary>
    public string GetLocalizedDescription(CultureInfo? culture)
    {
        if (Descriptions.Count == 0) return "";
        culture ??= CultureInfo.CurrentUICulture;
        for (var c = culture; !string.IsNullOrEmpty(c.Name); c = c.Parent)
            if (Descriptions.TryGetValue(c.Name, out var text)) return text;
        return FirstOfLanguage(culture.TwoLetterISOLanguageName) ?? FirstOfLanguage("en") ?? Descriptions.Values.First();
    }

    private string? FirstOfLanguage(string language) => Descriptions
        .Where(d => d.Key.Split('-')[0].Equals(language, StringComparison.OrdinalIgnoreCase))
        .Select(d => d.Value).FirstOrDefault();
}

/// <summary>
/// Reads a JSON list of signals. Each entry has an "Id" (hex "0x0101" or a number) and its texts either in
/// "Descriptions": {"en-US": "..."} or directly as culture-named properties ({"id": "0x0001", "en-US": "..."}).
/// </summary>
public class StateMachineSignalReader
{
    private readonly string _filePath;

    public StateMachineSignalReader(string filePath) => _filePath = filePath;

    public IReadOnlyDictionary<int, StateMachineSignal> GetSignalMap()
    {
        var map = new Dictionary<int, StateMachineSignal>();
        if (!File.Exists(_filePath)) return map;
        foreach (var entry in JArray.Parse(File.ReadAllText(_filePath)).OfType<JObject>())
        {
            var signal = new StateMachineSignal();
            foreach (var prop in entry.Properties())
            {
                if (prop.Name.Equals("Id", StringComparison.OrdinalIgnoreCase)) signal.Id = ParseId(prop.Value);
                else if (prop.Name.Equals("Descriptions", StringComparison.OrdinalIgnoreCase) && prop.Value is JObject texts)
                    foreach (var t in texts.Properties()) signal.Descriptions[t.Name] = t.Value.ToString();
                else if (prop.Value.Type == JTokenType.String) signal.Descriptions[prop.Name] = prop.Value.ToString();
            }
            map[signal.Id] = signal;
        }
        return map;
    }

    private static int ParseId(JToken token)
    {
        if (token.Type == JTokenType.Integer) return token.Value<int>();
        var text = token.ToString().Trim();
        return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? int.Parse(text[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture)
            : int.Parse(text, CultureInfo.InvariantCulture);
    }
}
