/*
 * Spares the forge's idol requirement by chance and plays a short synthesized bell when an idol is
 * preserved. The Harmony prefix runs before the player consumes resources, checks that the call
 * belongs to the active forge context, and may hand the game a copy of the requirements array with
 * the idol entry removed. It then sets ForgeContext.IdolSpared. The sound class builds its clip
 * once, reuses a single AudioSource tied to one player, and Cleanup resets all three static fields
 * so the next Play rebuilds them.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValtaRia
{
    /// <summary>
    /// Generates one short UI cue and plays it only when an existing idol is spared. The sound is therefore
    /// self-contained and never added to the game's native upgrade sound.
    /// </summary>
    internal static class ForgeIdolSound
    {
        /// <summary>
        /// Built lazily on the first Play and kept until Cleanup destroys it.
        /// </summary>
        private static AudioClip _clip;
        private static AudioSource _source;
        /// <summary>
        /// Player whose GameObject carries _source. A different player causes the source to be
        /// recreated on that player.
        /// </summary>
        private static Player _owner;

        internal static void Play(Player player)
        {
            if (player == null) return;
            try
            {
                if (_clip == null) _clip = CreateClip();
                // A different player gets its own AudioSource component; the previous player's is
                // destroyed.
                if (_source == null || _owner != player)
                {
                    if (_source != null) UnityEngine.Object.Destroy(_source);
                    _source = player.gameObject.AddComponent<AudioSource>();
                    _owner = player;
                    _source.playOnAwake = false;
                    _source.loop = false;
                    // A spatial blend of 0 makes the source fully 2D, so the cue sounds the same
                    // wherever the player is.
                    _source.spatialBlend = 0f;
                    _source.volume = 0.42f;
                    // Routes the cue through the game's GUI mixer group when the audio manager
                    // exists; otherwise the default output is kept.
                    if (AudioMan.instance != null)
                        _source.outputAudioMixerGroup = AudioMan.instance.m_guiMixer;
                }
                // PlayOneShot lets overlapping cues layer on the same source instead of cutting
                // each other off.
                _source.PlayOneShot(_clip);
            }
            catch (Exception ex)
            {
                // Any failure, including a missing SetData overload, is logged as a warning, so
                // the forge action continues without sound.
                UnityEngine.Debug.LogWarning("Goodtential: idol preservation sound failed: " + ex.Message);
            }
        }

        private static AudioClip CreateClip()
        {
            int sampleRate = 44100;
            // 14994 samples at 44100 Hz is about 0.34 s, just past the end of the second tone
            // (0.11 + 0.22 = 0.33 s).
            int samples = 14994;
            AudioClip clip = AudioClip.Create("Goodtential - Idol Preserved", samples, 1, sampleRate, false);
            float[] data = new float[samples];
            for (int i = 0; i < samples; i++)
            {
                double t = i / (double)sampleRate;
                // Brief, pale double bell: a preserved sigil rather than a warning or combat sound.
                double first = Tone(t, 0.0, 0.18, 659.25);
                double second = Tone(t, 0.11, 0.22, 987.77);
                // Each tone peaks at 1.2 at most (a sine plus 0.2 of its octave), so the mix stays
                // within 0.66 × 1.2 ≈ 0.79, inside the [-1, 1] sample range.
                data[i] = (float)(0.36 * first + 0.30 * second);
            }

            // Looks up the SetData overload taking a float array and an offset by reflection, and
            // throws when it is absent.
            MethodInfo setData = typeof(AudioClip).GetMethod("SetData", new[] { typeof(float[]), typeof(int) });
            if (setData == null) throw new MissingMethodException("AudioClip.SetData(float[], int)");
            setData.Invoke(clip, new object[] { data, 0 });
            return clip;
        }

        /// <summary>
        /// Returns silence outside [start, start + duration). Inside that window the tone fades in
        /// over 12 ms and fades out over the last 65 ms.
        /// </summary>
        private static double Tone(double time, double start, double duration, double frequency)
        {
            double elapsed = time - start;
            if (elapsed < 0.0 || elapsed >= duration) return 0.0;
            double attack = Math.Min(1.0, elapsed / 0.012);
            double release = Math.Min(1.0, (duration - elapsed) / 0.065);
            double strike = Math.Sin(2.0 * Math.PI * frequency * elapsed) + 0.20 * Math.Sin(2.0 * Math.PI * frequency * 2.0 * elapsed);
            return attack * release * strike;
        }

        /// <summary>
        /// Destroys the source and clip and clears all three fields, so the next Play creates both
        /// again.
        /// </summary>
        internal static void Cleanup()
        {
            if (_source != null) UnityEngine.Object.Destroy(_source);
            if (_clip != null) UnityEngine.Object.Destroy(_clip);
            _source = null;
            _owner = null;
            _clip = null;
        }
    }

    /// <summary>
    /// Conditional sparing of the native idol when the forge's recipe resources are consumed. Only the idol
    /// entry is removed from the requirements; every other material is still paid.
    /// </summary>
    [HarmonyPatch(typeof(Player), "ConsumeResources")]
    internal static class ForgeIdolSparingPatch
    {
        /// <summary>
        /// Acts only when the array passed in is the very same array as the active forge recipe's
        /// resources. Consume calls made for other reasons, or by other players, pass through
        /// untouched.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(Player __instance, ref Piece.Requirement[] requirements)
        {
            if (!ForgeContext.Active || __instance != ForgeContext.Player || ForgeContext.Recipe == null ||
                requirements != ForgeContext.Recipe.m_resources || ForgeContext.UpgraderResource == null || requirements == null)
                return;

            int idolIndex = -1;
            // Finds the first upgrader requirement whose item data is the context's idol, compared
            // by reference.
            for (int i = 0; i < requirements.Length; i++)
            {
                Piece.Requirement candidate = requirements[i];
                if (candidate != null && candidate.m_upgraderResource && candidate.m_resItem != null &&
                    candidate.m_resItem.m_itemData == ForgeContext.UpgraderResource)
                {
                    idolIndex = i;
                    break;
                }
            }
            // Random.value is compared with the keep chance, so a chance of 0.25 spares the idol
            // on about a quarter of qualifying calls. ForceConsumeIdol skips sparing entirely.
            if (idolIndex < 0 || ForgeContext.ForceConsumeIdol || UnityEngine.Random.value >= ForgeContext.IdolKeepChance) return;

            // Copies around the idol entry. For example, with four requirements and the idol at
            // index 1, element 0 is copied first, then the two entries after the idol move into
            // indexes 1 and 2.
            Piece.Requirement[] kept = new Piece.Requirement[requirements.Length - 1];
            if (idolIndex > 0) Array.Copy(requirements, 0, kept, 0, idolIndex);
            int tail = requirements.Length - idolIndex - 1;
            if (tail > 0) Array.Copy(requirements, idolIndex + 1, kept, idolIndex, tail);
            // Replacing the ref parameter changes only what the consume call receives. The
            // recipe's own resources array is left intact for later crafts.
            requirements = kept;
            ForgeContext.IdolSpared = true;
        }
    }
}
