/*
 * Watches the player's health and, once it falls to a set share of maximum, muffles all game audio
 * and loops a heartbeat until health recovers. A coroutine started at load checks health after
 * every frame. It uses a shared active flag so that start and stop run once per crossing of the
 * threshold, not every frame. Starting adds a low-pass filter to the scene's AudioListener and
 * decodes an embedded WAV through WavUtility into a looping 2D source. Stopping, or unloading the
 * mod, destroys both.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using MelonLoader;
using UnityEngine;
using BoneLib;

[assembly: MelonInfo(typeof(ShellShock.Main), "ShellShock", "1.0.0", null)]

namespace ShellShock
{
    public class Main : MelonMod
    {
        /// <summary>
        /// Filter added to the listener's GameObject while effects are on; null otherwise, which
        /// keeps StartShellshockEffects from stacking a second filter.
        /// </summary>
        private static AudioLowPassFilter activeListenerFilter;
        /// <summary>
        /// Set only after the clip decodes and starts playing; a non-null value is what
        /// StartHeartbeatLoop treats as already playing.
        /// </summary>
        private static AudioSource heartbeatSource;
        private const float ShellshockCutoffFrequency = 800f;
        /// <summary>
        /// Percent of max health: with a max of 100, effects begin at 40 or below.
        /// </summary>
        private const float ShellshockThresholdPercent = 40f;
        /// <summary>
        /// Records which side of the threshold the watcher last saw, so effects change only when
        /// health crosses it.
        /// </summary>
        private static bool isShellshockActive = false;
        /// <summary>
        /// Cached lazily on the first start and reused afterwards.
        /// </summary>
        private static GameObject listenerObject;
        private const string HeartbeatResource = "ShellShock.Heartbeatsound.Heartbeat.wav";

        public override void OnInitializeMelon()
        {
            MelonLogger.Msg("ShellShock mod initialized. Watching for low health...");
            MelonCoroutines.Start(ShellshockWatcher());
        }

        private static void FindListenerObject()
        {
            // If more than one listener exists, the one returned here is whichever Unity finds
            // first.
            AudioListener listener = GameObject.FindObjectOfType<AudioListener>();
            listenerObject = listener != null ? listener.gameObject : null;
            if (listenerObject == null)
                MelonLogger.Error("Could not find the AudioListener.");
        }

        private static void StartShellshockEffects()
        {
            // The caller has already set the active flag, so if no listener turns up, nothing is
            // retried until health rises above the threshold and falls again.
            if (listenerObject == null) FindListenerObject();
            if (listenerObject == null) return;

            if (activeListenerFilter == null)
            {
                activeListenerFilter = listenerObject.AddComponent<AudioLowPassFilter>();
                activeListenerFilter.cutoffFrequency = ShellshockCutoffFrequency;
            }

            StartHeartbeatLoop();
        }

        private static void StopShellshockEffects()
        {
            if (activeListenerFilter != null)
            {
                // The field is cleared at once so a later start adds a fresh filter even before
                // Unity finishes the destroy.
                UnityEngine.Object.Destroy(activeListenerFilter);
                activeListenerFilter = null;
            }

            if (heartbeatSource != null)
            {
                heartbeatSource.Stop();
                // The whole object is destroyed, since it was created only to hold this source;
                // the clip is not part of it and is made anew on each start, so it goes too.
                UnityEngine.Object.Destroy(heartbeatSource.clip);
                GameObject.Destroy(heartbeatSource.gameObject);
                heartbeatSource = null;
            }
        }

        private static IEnumerator ShellshockWatcher()
        {
            while (true)
            {
                // Waiting for end of frame makes the check run once per rendered frame.
                yield return new WaitForEndOfFrame();

                // With no rig or health component, the frame is skipped and the active flag is
                // left as it was.
                if (Player.RigManager == null || Player.RigManager.health == null)
                    continue;

                float currentHealth = Player.RigManager.health.curr_Health;
                float maxHealth = Player.RigManager.health.max_Health;
                // Example: max 100 gives 100 × 0.4 = 40, and 40 itself counts as low because the
                // test below uses <=.
                float thresholdHealth = maxHealth * (ShellshockThresholdPercent / 100f);

                if (currentHealth <= thresholdHealth && !isShellshockActive)
                {
                    isShellshockActive = true;
                    MelonLogger.Msg("ShellShock active: Starting effects.");
                    StartShellshockEffects();
                }
                else if (currentHealth > thresholdHealth && isShellshockActive)
                {
                    isShellshockActive = false;
                    MelonLogger.Msg("ShellShock deactivated: Stopping effects.");
                    StopShellshockEffects();
                }
            }
        }

        /// <summary>
        /// Does nothing while a heartbeat source exists; otherwise it hands the loading and
        /// playback to a coroutine.
        /// </summary>
        private static void StartHeartbeatLoop()
        {
            if (heartbeatSource != null) return;

            MelonCoroutines.Start(PlayHeartbeatCoroutine());
        }

        private static IEnumerator PlayHeartbeatCoroutine()
        {
            // The resource is read and decoded again on each start; if either step fails, the
            // coroutine ends, leaving only the filter.
            byte[] wavData = LoadEmbeddedWAV(HeartbeatResource);
            if (wavData == null) yield break;

            AudioClip clip = WavUtility.ToAudioClip(wavData, "Heartbeat");
            if (clip == null) yield break;

            GameObject audioObj = new GameObject("ShellShock_Heartbeat");
            // Kept across scene loads, so the heartbeat keeps playing until StopShellshockEffects
            // destroys it.
            UnityEngine.Object.DontDestroyOnLoad(audioObj);
            heartbeatSource = audioObj.AddComponent<AudioSource>();
            heartbeatSource.spatialBlend = 0f; // 2D sound
            heartbeatSource.volume = 1.0f;
            heartbeatSource.clip = clip;
            heartbeatSource.loop = true;
            heartbeatSource.Play();

            MelonLogger.Msg("Heartbeat audio started (looping)");
            yield break;
        }

        private static byte[] LoadEmbeddedWAV(string resourceName)
        {
            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();

                MelonLogger.Msg($"Looking for resource: {resourceName}");
                // Logs every embedded resource name so that a mismatch with HeartbeatResource can
                // be seen in the log.
                foreach (string r in assembly.GetManifestResourceNames())
                {
                    MelonLogger.Msg($"Found resource: {r}");
                }

                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                    {
                        MelonLogger.Error($"Resource '{resourceName}' not found!");
                        return null;
                    }

                    // The buffer is sized from the stream length and filled with a single Read
                    // call.
                    byte[] wavBytes = new byte[stream.Length];
                    stream.Read(wavBytes, 0, wavBytes.Length);

                    MelonLogger.Msg($"Loaded WAV: {wavBytes.Length} bytes");
                    return wavBytes;
                }
            }
            catch (Exception e)
            {
                MelonLogger.Error($"Error loading WAV: {e}");
                return null;
            }
        }

        public override void OnDeinitializeMelon()
        {
            // Removes the filter and the heartbeat object so neither outlives the mod.
            StopShellshockEffects();
            MelonLogger.Msg("ShellShock mod deinitialized.");
        }
    }

    public static class WavUtility
    {
        /// <summary>
        /// Returns a clip of interleaved float samples, or null after logging if the header, the
        /// data chunk or the bit depth is rejected, or if anything throws.
        /// </summary>
        public static AudioClip ToAudioClip(byte[] wavBytes, string name = "wav")
        {
            try
            {
                if (!IsValidWav(wavBytes))
                {
                    Debug.LogError("Invalid WAV file format");
                    return null;
                }

                // Fixed offsets 22, 24 and 34 read the fmt fields only when the fmt chunk sits
                // right after the 12-byte RIFF header.
                int channels = BitConverter.ToInt16(wavBytes, 22);
                int sampleRate = BitConverter.ToInt32(wavBytes, 24);
                int bitsPerSample = BitConverter.ToInt16(wavBytes, 34);

                int dataChunkStart = FindDataChunk(wavBytes);
                if (dataChunkStart == -1)
                {
                    Debug.LogError("Data chunk not found in WAV file");
                    return null;
                }

                // The size field follows the four-byte "data" id, and samples start eight bytes
                // after the id.
                int dataSize = BitConverter.ToInt32(wavBytes, dataChunkStart + 4);
                int audioDataStart = dataChunkStart + 8;

                float[] floatData;

                if (bitsPerSample == 16)
                {
                    floatData = Convert16BitToFloat(wavBytes, audioDataStart, dataSize);
                }
                else if (bitsPerSample == 8)
                {
                    floatData = Convert8BitToFloat(wavBytes, audioDataStart, dataSize);
                }
                else if (bitsPerSample == 32)
                {
                    floatData = Convert32BitToFloat(wavBytes, audioDataStart, dataSize);
                }
                else
                {
                    Debug.LogError($"Unsupported bit depth: {bitsPerSample}");
                    return null;
                }

                // Frames equal samples divided by channels. For example, 88200 floats in stereo
                // give 44100 frames, one second at 44100 Hz. A channel count of 0 throws here and
                // ends in the catch, which returns null.
                AudioClip audioClip = AudioClip.Create(name, floatData.Length / channels, channels, sampleRate, false);
                audioClip.SetData(floatData, 0);

                return audioClip;
            }
            catch (Exception ex)
            {
                Debug.LogError($"Error converting WAV to AudioClip: {ex}");
                return null;
            }
        }

        private static bool IsValidWav(byte[] wavBytes)
        {
            // Twelve bytes cover the "RIFF" id, the size field and the "WAVE" id checked below.
            if (wavBytes.Length < 12) return false;

            // Check RIFF
            if (wavBytes[0] != 'R' || wavBytes[1] != 'I' || wavBytes[2] != 'F' || wavBytes[3] != 'F')
                return false;

            // Check WAVE
            if (wavBytes[8] != 'W' || wavBytes[9] != 'A' || wavBytes[10] != 'V' || wavBytes[11] != 'E')
                return false;

            return true;
        }

        private static int FindDataChunk(byte[] wavBytes)
        {
            // Walks chunks from just after the RIFF header. Each chunk is a four-byte id, a
            // four-byte little-endian size and a body, so the next id lies 8 + size bytes on. The
            // method returns the offset of the "data" id, or -1.
            int index = 12;

            while (index < wavBytes.Length - 8)
            {
                if (wavBytes[index] == 'd' && wavBytes[index + 1] == 'a' &&
                    wavBytes[index + 2] == 't' && wavBytes[index + 3] == 'a')
                {
                    return index;
                }

                int chunkSize = BitConverter.ToInt32(wavBytes, index + 4);
                index += 8 + chunkSize;
            }

            return -1;
        }

        private static float[] Convert16BitToFloat(byte[] bytes, int startIndex, int dataSize)
        {
            // Two bytes per signed little-endian sample. Dividing by 32768 maps -32768 to -1 and
            // 32767 to about 0.99997.
            int sampleCount = dataSize / 2;
            float[] data = new float[sampleCount];

            for (int i = 0; i < sampleCount; i++)
            {
                short sample = BitConverter.ToInt16(bytes, startIndex + (i * 2));
                data[i] = sample / 32768.0f;
            }

            return data;
        }

        private static float[] Convert8BitToFloat(byte[] bytes, int startIndex, int dataSize)
        {
            // Unsigned 8-bit samples have silence at 128, so 0 maps to -1, 128 to 0 and 255 to
            // about 0.984.
            float[] data = new float[dataSize];

            for (int i = 0; i < dataSize; i++)
            {
                data[i] = (bytes[startIndex + i] - 128) / 128.0f;
            }

            return data;
        }

        private static float[] Convert32BitToFloat(byte[] bytes, int startIndex, int dataSize)
        {
            // Each four-byte value is read as an IEEE float and clamped to the -1 to 1 range that
            // AudioClip expects.
            int sampleCount = dataSize / 4;
            float[] data = new float[sampleCount];

            for (int i = 0; i < sampleCount; i++)
            {
                float sample = BitConverter.ToSingle(bytes, startIndex + (i * 4));
                data[i] = Mathf.Clamp(sample, -1f, 1f);
            }

            return data;
        }
    }
}
