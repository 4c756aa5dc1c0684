// Stand-in for MelonLoader, the loader that starts the mod in the game: the mod's base class,
// the attribute that names it, and the logger. The example plays the loader's part.
using System;

namespace MelonLoader
{
    public abstract class MelonMod
    {
        public virtual void OnLateUpdate()
        {
        }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
        }

        public Type SystemType { get; }
        public string Name { get; }
    }

    public static class MelonLogger
    {
        public static void Warning(string message)
        {
            Console.WriteLine("[Warning] " + message);
        }
    }
}
