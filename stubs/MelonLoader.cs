// Stand-in for the game's mod loader: the mod base class, its console logger, the game folder that
// the host sets and the assembly attribute through which a loader finds a mod.
using System;

namespace MelonLoader
{
    public abstract class MelonMod
    {
        public MelonLogger LoggerInstance { get; } = new();

        public virtual void OnInitializeMelon() { }

        public virtual void OnUpdate() { }
    }

    /// <summary>Writes each message as one console line.</summary>
    public sealed class MelonLogger
    {
        public void Msg(string text) => Console.WriteLine(text);

        public void Warning(string text) => Console.WriteLine("[Warning] " + text);

        public void Error(string text) => Console.WriteLine("[Error] " + text);
    }

    /// <summary>Names the mod class of an assembly, as a loader reads it.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
            Version = version;
            Author = author;
        }

        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        public static string UnityGameDataDirectory { get; set; } = "";
    }
}
