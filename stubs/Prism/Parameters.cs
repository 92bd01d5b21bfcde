// Stand-in for Prism's parameter bags (Prism.Common, Prism.Navigation, Prism.Dialogs): key/value lists.
using System.Collections;
using System.Globalization;
using Prism.Common;

namespace Prism.Common
{
    /// <summary>
    /// Prism's IParameters also has GetValues for every value under a key; this stub has only
    /// first-match lookups.
    /// </summary>
    public interface IParameters : IEnumerable<KeyValuePair<string, object?>>
    {
        int Count { get; }
        IEnumerable<string> Keys { get; }
        object? this[string key] { get; }
        void Add(string key, object? value);
        bool ContainsKey(string key);
        T GetValue<T>(string key);
        bool TryGetValue<T>(string key, out T value);
    }

    /// <summary>Keeps entries in the order they were added; a lookup takes the first entry with the key.</summary>
    public abstract class ParametersBase : IParameters
    {
        private readonly List<KeyValuePair<string, object?>> _entries = new();

        public int Count => _entries.Count;

        public IEnumerable<string> Keys => _entries.Select(e => e.Key);

        public object? this[string key] => TryFind(key, out var value) ? value : null;

        public void Add(string key, object? value) => _entries.Add(new(key, value));

        public bool ContainsKey(string key) => TryFind(key, out _);

        /// <summary>The value under the key converted to T, or default when the key is missing.</summary>
        public T GetValue<T>(string key) => TryGetValue<T>(key, out var value) ? value : default!;

        public bool TryGetValue<T>(string key, out T value)
        {
            value = default!;
            if (!TryFind(key, out var raw)) return false;
            value = Convert<T>(raw);
            return true;
        }

        public IEnumerator<KeyValuePair<string, object?>> GetEnumerator() => _entries.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private bool TryFind(string key, out object? value)
        {
            foreach (var entry in _entries)
            {
                if (entry.Key != key) continue;
                value = entry.Value;
                return true;
            }
            value = null;
            return false;
        }

        private static T Convert<T>(object? raw)
        {
            if (raw is T typed) return typed;
            if (raw is null) return default!;
            var target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (target.IsEnum)
                return (T)(raw is string text ? Enum.Parse(target, text) : Enum.ToObject(target, raw));
            if (raw is IConvertible && typeof(IConvertible).IsAssignableFrom(target))
                return (T)System.Convert.ChangeType(raw, target, CultureInfo.InvariantCulture);
            throw new InvalidCastException($"The parameter value of type {raw.GetType().Name} is not a {typeof(T).Name}.");
        }
    }
}

namespace Prism.Navigation
{
    public interface INavigationParameters : IParameters { }

    /// <summary>
    /// Prism's NavigationParameters can also be built from a query string; this stub only starts
    /// empty.
    /// </summary>
    public class NavigationParameters : ParametersBase, INavigationParameters { }
}

namespace Prism.Dialogs
{
    public interface IDialogParameters : IParameters { }

    public class DialogParameters : ParametersBase, IDialogParameters { }
}
