// Does the loader's and the game's part: loads the mod, gives it a listener and a rig, runs one
// frame per argument (the player's health, or "-" for a frame with no rig) and unloads it.
using System;
using System.Linq;
using System.Reflection;
using BoneLib;
using MelonLoader;
using UnityEngine;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // As the loader does: the mod's type comes from its assembly's MelonInfo attribute.
            MelonInfoAttribute info = Assembly.Load("ShellShock").GetCustomAttribute<MelonInfoAttribute>();
            MelonMod mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            mod.OnInitializeMelon();

            GameObject listenerObject = new GameObject("Camera");
            listenerObject.AddComponent<AudioListener>();
            RigManager rig = new RigManager { health = new Health { max_Health = 100f } };

            for (int frame = 0; frame < args.Length; frame++)
            {
                bool noRig = args[frame] == "-";
                if (!noRig)
                    rig.health.curr_Health = float.Parse(args[frame]);
                Player.RigManager = noRig ? null : rig;
                MelonCoroutines.Step();
                Console.WriteLine($"frame {frame + 1}, health {(noRig ? "no rig" : args[frame])}: {State(listenerObject)}");
            }

            mod.OnDeinitializeMelon();
            Console.WriteLine($"unloaded: {State(listenerObject)}");
        }

        private static string State(GameObject listenerObject)
        {
            AudioLowPassFilter filter = listenerObject.GetComponents<AudioLowPassFilter>().FirstOrDefault();
            AudioSource source = UnityEngine.Object.FindObjectOfType<AudioSource>();
            string filterText = filter == null ? "no filter" : $"filter {filter.cutoffFrequency} Hz";
            string sourceText = source == null ? "no heartbeat" : $"heartbeat {(source.isPlaying ? "playing" : "stopped")}"
                + $"{(source.loop ? ", looping" : "")} '{source.clip.name}' {source.clip.samples} frames x {source.clip.channels} channels at {source.clip.frequency} Hz";
            return $"{filterText}; {sourceText}";
        }
    }
}
