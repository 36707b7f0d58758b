// Stand-in for the MelonLoader mod loader: the mod base class, its logger and its coroutines,
// plus the frame step and the clean-up that the host's part drives them with.
using System;
using System.Collections;
using System.Collections.Generic;

namespace MelonLoader
{
    public abstract class MelonMod
    {
        public virtual void OnInitializeMelon()
        {
        }

        public virtual void OnDeinitializeMelon()
        {
        }
    }

    // The loader finds a mod through this attribute on its assembly and creates SystemType.
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
        }

        public Type SystemType { get; }
    }

    public static class MelonLogger
    {
        public static void Msg(string text) => Console.WriteLine(text);

        public static void Error(string text) => Console.WriteLine($"[ERROR] {text}");
    }

    public static class MelonCoroutines
    {
        private static readonly List<IEnumerator> running = new List<IEnumerator>();

        // Runs the routine to its first yield at once, as the engine does; an unfinished one is
        // kept for the frame steps.
        public static void Start(IEnumerator routine)
        {
            if (routine.MoveNext())
                running.Add(routine);
        }

        // Host side: one frame resumes each kept routine once. A routine started during the step
        // waits for the next one.
        public static void Step()
        {
            foreach (IEnumerator routine in running.ToArray())
            {
                if (!routine.MoveNext())
                    running.Remove(routine);
            }
        }

        // Host side: drops every kept routine, as when the game closes.
        public static void StopAll() => running.Clear();
    }
}
