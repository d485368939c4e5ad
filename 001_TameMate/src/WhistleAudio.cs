/*
 * Plays synthesized whistles. Emit sends the player's position and the whistle kind over a routed
 * RPC, and each receiver plays the sound only if its local player is within 90 units. With no
 * routed RPC instance, the whistle plays locally only. The handler is re-registered whenever a new
 * routed RPC instance appears, checked every half second. Each kind's clip is generated once and
 * cached in a static dictionary.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TameMate
{
    /// <summary>Sintetiza un silbido audible y lo proyecta a todos cerca por RPC.</summary>
    internal sealed class WhistleAudio : MonoBehaviour
    {
        private const string RpcName = "TM_Whistle";
        private const int SampleRate = 44100;
        private static WhistleAudio instance;
        private static readonly Dictionary<WhistleKind, AudioClip> Clips = new Dictionary<WhistleKind, AudioClip>();
        /// <summary>
        /// Records which ZRoutedRpc instance holds the handler, so the handler is registered once
        /// per instance and again when the instance is replaced.
        /// </summary>
        private ZRoutedRpc registeredRpc;
        private float nextRegistrationCheck;

        private void Awake()
        {
            instance = this;
            RegisterIfReady();
        }

        private void Update()
        {
            if (Time.unscaledTime < nextRegistrationCheck) return;
            nextRegistrationCheck = Time.unscaledTime + 0.5f;
            RegisterIfReady();
        }

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        internal static void Emit(WhistleKind kind)
        {
            if (instance == null || !(bool)Player.m_localPlayer) return;
            instance.RegisterIfReady();
            SkillsEngine.RaisePackMastery(Player.m_localPlayer, 0.4f);
            // The sound starts 1.6 units above the player's feet.
            Vector3 position = Player.m_localPlayer.transform.position + Vector3.up * 1.6f;
            if (ZRoutedRpc.instance != null)
            {
                // Receiver 0L addresses every peer. Distance filtering happens on each receiver in
                // OnWhistle.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcName, position, (int)kind);
            }
            else
            {
                instance.Play(position, kind);
            }
        }

        private void RegisterIfReady()
        {
            if (ZRoutedRpc.instance == null || registeredRpc == ZRoutedRpc.instance) return;
            registeredRpc = ZRoutedRpc.instance;
            registeredRpc.Register<Vector3, int>(RpcName, OnWhistle);
        }

        private void OnWhistle(long sender, Vector3 position, int kind)
        {
            if (!(bool)Player.m_localPlayer) return;
            const float radius = 90f; // un silbido real; sin radios globales.
            // Compares squared distances against 8100 (90²) to avoid a square root.
            if (Vector3.SqrMagnitude(Player.m_localPlayer.transform.position - position) > radius * radius) return;
            // An out-of-range kind is clamped to Generic or Unequip instead of being used as-is.
            Play(position, (WhistleKind)Mathf.Clamp(kind, 0, (int)WhistleKind.Unequip));
        }

        private void Play(Vector3 position, WhistleKind kind)
        {
            if (!Clips.TryGetValue(kind, out AudioClip clip))
            {
                clip = CreateClip(kind);
                Clips[kind] = clip;
            }
            AudioSource.PlayClipAtPoint(clip, position, 0.85f);
        }

        private static AudioClip CreateClip(WhistleKind kind)
        {
            float duration = kind == WhistleKind.Regroup ? 1.05f : kind == WhistleKind.Attack ? 0.72f : 0.82f;
            // A Regroup clip of 1.05 s is ceil(1.05 × 44100) = 46305 samples.
            int length = Mathf.CeilToInt(duration * SampleRate);
            float[] data = new float[length];
            double phase = 0.0;
            for (int i = 0; i < length; i++)
            {
                float time = i / (float)SampleRate;
                float normalized = time / duration;
                float freq = Frequency(kind, normalized);
                // Frequency is added into a running phase rather than computing sin(2πft), so the
                // waveform stays continuous while the pitch sweeps.
                phase += 2.0 * Math.PI * freq / SampleRate;
                // Fades in over 35 ms and out over the last 90 ms, so the clip has no clicks at
                // either end.
                float envelope = Mathf.Clamp01(time / 0.035f) * Mathf.Clamp01((duration - time) / 0.09f);
                float vibrato = 0.9f + Mathf.Sin(time * 47f) * 0.04f;
                // Adds a faintly detuned overtone at 0.15 strength. The peak is about 1.15 × 0.94
                // × 0.42 ≈ 0.45, well under clipping.
                data[i] = (float)(Math.Sin(phase) + Math.Sin(phase * 2.01) * 0.15) * envelope * vibrato * 0.42f;
            }
            AudioClip clip = AudioClip.Create("TameMate_Whistle_" + kind, length, 1, SampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }

        private static float Frequency(WhistleKind kind, float t)
        {
            switch (kind)
            {
                case WhistleKind.Follow: return Mathf.Lerp(1050f, 1900f, t);
                case WhistleKind.Stay: return Mathf.Lerp(1750f, 900f, t);
                case WhistleKind.Move: return 1050f + Mathf.Sin(t * Mathf.PI) * 650f;
                // Two high bursts (t < 0.42 and 0.55 to 0.9) are separated and ended by low 850 Hz
                // stretches.
                case WhistleKind.Attack: return t < 0.42f || (t > 0.55f && t < 0.9f) ? 2050f : 850f;
                case WhistleKind.Regroup: return 1250f + Mathf.Sin(t * Mathf.PI * 6f) * 430f;
                // One short drop that ends low: a sharp "halt".
                case WhistleKind.Stop: return t < 0.5f ? 1900f : 700f;
                // Confirm rises in two steps; Equip sweeps up and Unequip down, both with a light trill.
                case WhistleKind.Confirm: return t < 0.5f ? 1200f : 1800f;
                case WhistleKind.Equip: return Mathf.Lerp(900f, 1600f, t) + Mathf.Sin(t * Mathf.PI * 4f) * 120f;
                case WhistleKind.Unequip: return Mathf.Lerp(1600f, 900f, t) + Mathf.Sin(t * Mathf.PI * 4f) * 120f;
                // Generic and any unlisted kind wobble 180 Hz around 1350 Hz, one cycle per clip.
                default: return 1350f + Mathf.Sin(t * Mathf.PI * 2f) * 180f;
            }
        }
    }
}
