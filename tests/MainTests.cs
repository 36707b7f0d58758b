/*
 * Drives the mod as the host does and checks what it adds to the scene. Each test sets the rig's
 * health and steps the coroutines once per frame. It then looks for an AudioLowPassFilter on the
 * listener's object and for a heartbeat AudioSource, and Dispose resets everything shared.
 */
using System;
using System.Reflection;
using BoneLib;
using MelonLoader;
using UnityEngine;
using Xunit;

namespace ShellShock.Tests
{
    // Main's state and the stand-ins' are static, so these tests stay in one class, which xunit
    // never runs in parallel, and each one leaves the scene and the routines clean.
    public class MainTests : IDisposable
    {
        private readonly MelonMod mod;
        private readonly GameObject listenerObject = new GameObject("Camera");
        private readonly RigManager rig = new RigManager { health = new Health { curr_Health = 100f, max_Health = 100f } };

        public MainTests()
        {
            // As the loader does: the mod's type comes from its assembly's MelonInfo attribute.
            MelonInfoAttribute info = Assembly.Load("ShellShock").GetCustomAttribute<MelonInfoAttribute>();
            mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            mod.OnInitializeMelon();
            listenerObject.AddComponent<AudioListener>();
            Player.RigManager = rig;
        }

        public void Dispose()
        {
            // A frame at full health turns Main's own flag off before the next test.
            Player.RigManager = rig;
            Frame(100f);
            // The routine list is static, so a routine from this test's mod would otherwise be
            // resumed by the next test's steps.
            MelonCoroutines.StopAll();
            // Destroying each component's GameObject also takes the camera and the heartbeat's
            // object out of the static scene list.
            foreach (Component component in UnityEngine.Object.FindObjectsOfType<Component>())
                UnityEngine.Object.Destroy(component.gameObject);
            Player.RigManager = null;
        }

        /// <summary>
        /// One simulated frame: health is set first, so each kept routine sees the new value when
        /// Step resumes it once.
        /// </summary>
        private void Frame(float health)
        {
            rig.health.curr_Health = health;
            MelonCoroutines.Step();
        }

        private static void AssertNoEffects()
        {
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<AudioLowPassFilter>());
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<AudioSource>());
        }

        [Fact]
        public void LowHealthMufflesAndPlaysOneHeartbeat()
        {
            Frame(40f);

            // The filter is expected on the listener's own GameObject, not on a separate object.
            AudioLowPassFilter filter = Assert.Single(listenerObject.GetComponents<AudioLowPassFilter>());
            Assert.Equal(800f, filter.cutoffFrequency);
            AudioSource heartbeat = Assert.Single(UnityEngine.Object.FindObjectsOfType<AudioSource>());
            Assert.True(heartbeat.isPlaying && heartbeat.loop);
            // A spatialBlend of 0 makes the heartbeat a 2D sound, heard the same wherever the
            // listener is.
            Assert.Equal(0f, heartbeat.spatialBlend);
            // The shipped Heartbeat.wav: one second of 16-bit mono at 44100 Hz.
            Assert.Equal((44100, 44100), (heartbeat.clip.samples, heartbeat.clip.frequency));

            // Further low frames must keep the one filter and the one heartbeat rather than add
            // more.
            Frame(30f);
            Frame(20f);

            Assert.Single(listenerObject.GetComponents<AudioLowPassFilter>());
            Assert.Single(UnityEngine.Object.FindObjectsOfType<AudioSource>());
        }

        [Fact]
        public void RecoveryRemovesTheFilterAndDestroysTheHeartbeat()
        {
            Frame(40f);
            AudioSource heartbeat = UnityEngine.Object.FindObjectOfType<AudioSource>();
            // One point above 40 is enough to turn the effects off once they are on.
            Frame(41f);

            Assert.False(heartbeat.isPlaying);
            Assert.True(heartbeat.gameObject == null);
            AssertNoEffects();
        }

        [Fact]
        public void UnloadRemovesBothEffects()
        {
            Frame(40f);
            mod.OnDeinitializeMelon();

            AssertNoEffects();
        }

        [Fact]
        public void FramesWithNoRigOrNoHealthAreSkipped()
        {
            Player.RigManager = null;
            MelonCoroutines.Step();
            // A rig whose health is still null, as before the rig is fully built.
            Player.RigManager = new RigManager();
            MelonCoroutines.Step();

            AssertNoEffects();
        }

        [Fact]
        public void NoListenerAddsNothing()
        {
            UnityEngine.Object.Destroy(listenerObject);
            // With no AudioListener left in the scene, there is nothing for the filter to go on.
            Frame(40f);

            AssertNoEffects();
        }

        [Fact]
        public void ListenerIsFoundAgainAfterASceneChange()
        {
            Frame(40f);
            // Full health first, so the effects are off before the old listener goes.
            Frame(100f);
            UnityEngine.Object.Destroy(listenerObject);
            GameObject newListenerObject = new GameObject("New camera");
            newListenerObject.AddComponent<AudioListener>();
            // The filter lands on the new listener, so the listener is not held over from the
            // earlier frames.
            Frame(40f);

            Assert.Single(newListenerObject.GetComponents<AudioLowPassFilter>());
        }
    }
}
