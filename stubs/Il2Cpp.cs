// Stand-in for Il2CppInterop and the Il2CppSystem collections: type injection, object pointers
// and the IL2CPP List with its enumerator, as AddEvents uses them.
namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        private static readonly HashSet<Type> Registered = new();

        public static void RegisterTypeInIl2Cpp<T>() where T : class
        {
            lock (Registered)
            {
                // Only records the type, whereas Il2CppInterop builds an IL2CPP class for it so
                // the runtime can create instances.
                Registered.Add(typeof(T));
            }
        }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    public abstract class Il2CppObjectBase
    {
        private static long _lastPointer;

        public IntPtr Pointer { get; } = new(Interlocked.Increment(ref _lastPointer));
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T>
    {
        private readonly global::System.Collections.Generic.List<T> _items = new();

        public void Add(T item) => _items.Add(item);

        public bool Remove(T item) => _items.Remove(item);

        public Enumerator GetEnumerator() => new(_items.ToArray());

        public sealed class Enumerator
        {
            private readonly T[] _items;
            private int _index = -1;

            internal Enumerator(T[] items)
            {
                _items = items;
            }

            public T Current => _items[_index];

            public bool MoveNext() => ++_index < _items.Length;
        }
    }
}
