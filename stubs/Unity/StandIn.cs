// Stand-in for Unity's player loop, Time, Input, KeyCode, Random and Debug (UnityEngine): a plain
// replacement so the plugin runs here. StandIn is the host's handle on the loop: Frame runs one frame,
// Run runs frames for a stretch of game time, Reset unloads the scene so a level starts clean.
using System;
using System.Collections.Generic;
using UnityEngine.AI;

namespace UnityEngine
{
    public static class StandIn
    {
        // One frame: Start for new behaviours, FixedUpdate (and the physics step) for each fixed step due,
        // Update, coroutines, LateUpdate, OnGUI, then the objects destroyed during the frame go.
        public static void Frame()
        {
            Time.BeginFrame();
            Input.BeginFrame();
            Lifecycle.RunStarts();
            while (Time.fixedValue + Time.fixedDeltaTime <= Time.timeValue + 1e-9)
            {
                Time.BeginFixedStep();
                Lifecycle.RunStarts();
                Lifecycle.FixedUpdate();
                Physics.StepWorld(Time.fixedDeltaTime);
                Time.EndFixedStep();
            }
            Lifecycle.RunStarts();
            Lifecycle.Update();
            Lifecycle.ResumeCoroutines();
            Lifecycle.LateUpdate();
            GUI.Texts.Clear();
            Lifecycle.OnGUI();
            Lifecycle.DestroyQueued();
        }

        public static void Run(float seconds)
        {
            double end = Time.timeValue + seconds;
            while (Time.timeValue < end - 1e-9) Frame();
        }

        // Like a scene load: the scene's objects go, and what DontDestroyOnLoad keeps, the loaded assets
        // and the clock stay.
        public static void Reset()
        {
            Lifecycle.Clear();
            Input.Reset();
            Random.Reset();
            Resources.Reset();
            GUI.Texts.Clear();
            AudioSource.Played.Clear();
            Physics.ResetWorld();
            NavMesh.Clear();
            Shader.CreateBuiltIn();
        }
    }

    // Game time advances by a fixed 1/60 s a frame; inside FixedUpdate, time and deltaTime are the fixed
    // step's.
    public static class Time
    {
        const float FrameLength = 1f / 60f;
        static bool inFixedStep;
        internal static double timeValue, fixedValue;

        public static float time => (float)(inFixedStep ? fixedValue : timeValue);
        public static float deltaTime => inFixedStep ? fixedDeltaTime : frameCount > 0 ? FrameLength : 0;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float unscaledTime => (float)timeValue;
        public static int frameCount { get; private set; }

        internal static void BeginFrame()
        {
            frameCount++;
            timeValue += FrameLength;
        }

        internal static void BeginFixedStep()
        {
            fixedValue += fixedDeltaTime;
            inFixedStep = true;
        }

        internal static void EndFixedStep() => inFixedStep = false;
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    // The host presses a key with Press; the key is down (and held) during the next frame only.
    public static class Input
    {
        static readonly HashSet<KeyCode> pressed = new(), down = new();

        public static void Press(KeyCode key) => pressed.Add(key);

        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKey(KeyCode key) => down.Contains(key);

        internal static void BeginFrame()
        {
            down.Clear();
            down.UnionWith(pressed);
            pressed.Clear();
        }

        internal static void Reset()
        {
            pressed.Clear();
            down.Clear();
        }
    }

    // Seeded anew by StandIn.Reset, so runs repeat.
    public static class Random
    {
        const int Seed = 1;
        static System.Random generator = new(Seed);

        internal static void Reset() => generator = new System.Random(Seed);

        // 0 to 1, both included.
        public static float value => (float)(generator.Next(0, 16777217) / 16777216.0);

        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        public static int Range(int minInclusive, int maxExclusive)
            => maxExclusive > minInclusive ? generator.Next(minInclusive, maxExclusive) : minInclusive;

        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    Vector3 p = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                    if (p.sqrMagnitude <= 1) return p;
                }
            }
        }
    }

    public static class Debug
    {
        public static void LogError(object message) => Console.Error.WriteLine(message);
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
    }
}
