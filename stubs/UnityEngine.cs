// Stand-in for the Unity engine, which is not rebuilt here: only the names src/ uses, so the game-time
// code compiles and runs outside Unity. Nothing here calls the marked methods; the host does that.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Marks a static method for Unity to call at the given point of start-up.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType)
        {
        }
    }

    public enum RuntimeInitializeLoadType
    {
        SubsystemRegistration,
    }
}

namespace UnityEngine.Profiling
{
    /// <summary>
    /// Holds the namespace that GameTimeLoopRunner imports; nothing in src/ samples yet.
    /// </summary>
    public static class Profiler
    {
    }
}
