// Stand-in for the host editor's utility code: the Option type and the collection helpers,
// written for this module from its calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Stingray.Options
{
    public struct Option<T>
    {
        private readonly T _value;

        internal Option(T value)
        {
            _value = value;
            IsSome = true;
        }

        public bool IsSome { get; }
        public bool IsNone { get { return !IsSome; } }

        public T Value
        {
            get
            {
                if (IsNone)
                    throw new InvalidOperationException("The option holds no value.");
                return _value;
            }
        }

        public T GetValueOrNull() { return _value; }
        public T GetValueOrDefault(T default_value) { return IsSome ? _value : default_value; }

        public void Do(Action<T> action)
        {
            if (IsSome)
                action(_value);
        }

        public void MatchDo(Action<T> some, Action none)
        {
            if (IsSome)
                some(_value);
            else
                none();
        }

        public Option<U> Select<U>(Func<T, U> selector)
        {
            return IsSome ? Option.Some(selector(_value)) : new Option<U>();
        }

        public override string ToString() { return IsSome ? _value.ToString() : "None"; }
    }

    public static class Option
    {
        public static Option<T> Some<T>(T value) { return new Option<T>(value); }
        public static void Do<T>(Option<T> option, Action<T> action) { option.Do(action); }
        public static T GetValueOrDefault<T>(Option<T> option, T default_value) { return option.GetValueOrDefault(default_value); }
    }

    public static class Make
    {
        public static class ReadOnlyCollection
        {
            public static ReadOnlyCollection<T> Empty<T>() { return new ReadOnlyCollection<T>(new T[0]); }
            public static ReadOnlyCollection<T> Of<T>(params T[] items) { return new ReadOnlyCollection<T>(items); }
        }
    }

    public static class CollectionExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }

        public static void ForEachInReverse<T>(this IEnumerable<T> items, Action<T> action)
        {
            items.Reverse().ForEach(action);
        }

        public static ReadOnlyCollection<T> ToReadOnlyList<T>(this IEnumerable<T> items)
        {
            return new ReadOnlyCollection<T>(items.ToList());
        }

        public static V GetValueOrAdd<K, V>(this Dictionary<K, V> dictionary, K key, Func<V> make_value)
        {
            V value;
            if (!dictionary.TryGetValue(key, out value))
                dictionary.Add(key, value = make_value());
            return value;
        }
    }
}
