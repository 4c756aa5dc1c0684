// Stand-in for Il2CppInterop's array wrapper, through which the game hands out arrays of
// engine objects. Here it wraps a plain array.
namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public sealed class Il2CppReferenceArray<T>
    {
        private readonly T[] _items;

        public Il2CppReferenceArray(T[] items)
        {
            _items = items;
        }

        public int Length => _items.Length;

        public T this[int index] => _items[index];
    }
}
