// Stand-in for Il2Cpp's runtime as the game's types expose it: its nullable, its collections and
// the checked cast between wrapped types. Here they wrap plain .NET objects.
namespace Il2CppSystem
{
    /// <summary>A value with a flag that says whether it counts as set.</summary>
    public struct Nullable<T> where T : struct
    {
        public T value;
        public bool hasValue;

        public Nullable(T value)
        {
            this.value = value;
            hasValue = true;
        }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T> { }

    public class HashSet<T> : System.Collections.Generic.HashSet<T> { }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    public abstract class Il2CppObjectBase
    {
        /// <summary>This object as a T, or null when it is not one.</summary>
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}
