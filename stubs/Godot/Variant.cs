/*
 * A stand-in for the Godot engine API (GodotSharp): StringName, Variant and the Godot.Collections
 * containers, holding plain .NET values in place of the engine's native ones.
 */
using System.Collections;
using System.Globalization;

namespace Godot
{
    /// <summary>An interned name; here a plain string compared by value.</summary>
    public sealed class StringName
    {
        private readonly string _name;

        public StringName(string name) => _name = name ?? string.Empty;

        public static implicit operator StringName(string from) => from is null ? null : new StringName(from);

        public static implicit operator string(StringName from) => from?._name;

        public static bool operator ==(StringName left, StringName right) => left?._name == right?._name;

        public static bool operator !=(StringName left, StringName right) => !(left == right);

        public override bool Equals(object obj) => obj is StringName other && other._name == _name;

        public override int GetHashCode() => _name.GetHashCode();

        public override string ToString() => _name;
    }

    /// <summary>Any value the engine passes around; here a boxed .NET value.</summary>
    public readonly struct Variant : IEquatable<Variant>
    {
        private readonly object _obj;

        private Variant(object obj) => _obj = obj;

        /// <summary>The held value: null, bool, long, double, string, a Godot object or collection.</summary>
        public object Obj => _obj;

        public string AsString() => _obj switch
        {
            null => "<null>",
            string text => text,
            bool flag => flag ? "true" : "false",
            double number => number.ToString(CultureInfo.InvariantCulture),
            float number => number.ToString(CultureInfo.InvariantCulture),
            _ => Convert.ToString(_obj, CultureInfo.InvariantCulture),
        };

        public override string ToString() => AsString();

        public bool Equals(Variant other) => Equals(_obj, other._obj);

        public override bool Equals(object obj) => obj is Variant other && Equals(other);

        public override int GetHashCode() => _obj?.GetHashCode() ?? 0;

        internal static Variant From(object value) => new(value);

        public static implicit operator Variant(bool from) => new(from);
        public static implicit operator Variant(int from) => new((long)from);
        public static implicit operator Variant(long from) => new(from);
        public static implicit operator Variant(float from) => new((double)from);
        public static implicit operator Variant(double from) => new(from);
        public static implicit operator Variant(string from) => new(from);
        /// <summary>
        /// The name is held as a plain string, so this variant holds a string and equals one made
        /// from the same text, whereas Godot keeps StringName as a variant type of its own.
        /// </summary>
        public static implicit operator Variant(StringName from) => new(from?.ToString());
        public static implicit operator Variant(Color from) => new(from);
        public static implicit operator Variant(Vector2 from) => new(from);
        public static implicit operator Variant(GodotObject from) => new(from);
        public static implicit operator Variant(Collections.Array from) => new(from);
        public static implicit operator Variant(Collections.Dictionary from) => new(from);

        /// <summary>
        /// Anything but a held true gives false, a nonzero number included, whereas Godot converts
        /// such a number to true.
        /// </summary>
        public static explicit operator bool(Variant from) => from._obj is bool flag && flag;
        public static explicit operator long(Variant from) => Convert.ToInt64(from._obj ?? 0L, CultureInfo.InvariantCulture);
        public static explicit operator int(Variant from) => Convert.ToInt32(from._obj ?? 0, CultureInfo.InvariantCulture);
        public static explicit operator double(Variant from) => Convert.ToDouble(from._obj ?? 0d, CultureInfo.InvariantCulture);
        public static explicit operator float(Variant from) => Convert.ToSingle(from._obj ?? 0f, CultureInfo.InvariantCulture);
        public static explicit operator string(Variant from) => from.AsString();
        public static explicit operator Color(Variant from) => from._obj is Color colour ? colour : default;
        public static explicit operator GodotObject(Variant from) => from._obj as GodotObject;
        public static explicit operator Collections.Array(Variant from) => from._obj as Collections.Array;
        public static explicit operator Collections.Dictionary(Variant from) => from._obj as Collections.Dictionary;
    }
}

namespace Godot.Collections
{
    /// <summary>The engine's untyped array, of variants.</summary>
    public sealed class Array : IEnumerable<Variant>
    {
        private readonly List<Variant> _items = [];

        internal void Add(Variant item) => _items.Add(item);

        public IEnumerator<Variant> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The engine's typed array.</summary>
    public sealed class Array<T> : IEnumerable<T>
    {
        private readonly List<T> _items;

        internal Array(IEnumerable<T> items) => _items = [.. items];

        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The engine's dictionary, variant to variant, in insertion order.</summary>
    public sealed class Dictionary : IEnumerable<KeyValuePair<Variant, Variant>>
    {
        private readonly List<KeyValuePair<Variant, Variant>> _entries = [];

        public Variant this[Variant key]
        {
            get => TryGetValue(key, out var value) ? value : throw new KeyNotFoundException($"The dictionary has no key {key}.");
            set
            {
                var index = _entries.FindIndex(entry => entry.Key.Equals(key));
                if (index >= 0) _entries[index] = new(key, value);
                else _entries.Add(new(key, value));
            }
        }

        public bool TryGetValue(Variant key, out Variant value)
        {
            foreach (var entry in _entries)
            {
                if (entry.Key.Equals(key))
                {
                    value = entry.Value;
                    return true;
                }
            }

            value = default;
            return false;
        }

        public IEnumerator<KeyValuePair<Variant, Variant>> GetEnumerator() => _entries.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
