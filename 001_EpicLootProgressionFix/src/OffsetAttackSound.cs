/*
 * Reroutes EpicLoot's offset-attack hit sound so that only one cue plays at a time. The transpiler
 * swaps the single PlayClipAtPoint call for Play. Play builds a temporary 3D AudioSource in the
 * game's SFX mixer group and remembers it in activeSound. The FinishCue coroutine, run on the
 * plugin's own instance, removes it afterwards.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(EpicLoot.MagicItemEffects.OffSetAttack), nameof(EpicLoot.MagicItemEffects.OffSetAttack.ReduceIncomingHit))]
internal static class OffsetAttackSound
{
    /// <summary>
    /// Latest cue. Unity's overloaded null check treats it as null once FinishCue has destroyed its
    /// object, which lets Play start a new one.
    /// </summary>
    private static AudioSource? activeSound;

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        return Transpilers.CallInstead(instructions,
            instruction => instruction.Calls(AccessTools.Method(typeof(AudioSource), nameof(AudioSource.PlayClipAtPoint), [typeof(AudioClip), typeof(Vector3)])),
            AccessTools.Method(typeof(OffsetAttackSound), nameof(Play)), 1, "EpicLoot's OffSet Attack sound call changed.");
    }

    private static void Play(AudioClip clip, Vector3 position)
    {
        // Returning while the previous cue still plays keeps rapid blocked hits from stacking
        // copies of the sound.
        if (clip == null || AudioMan.instance == null || activeSound != null && activeSound.isPlaying)
        {
            return;
        }

        UnityEngine.Audio.AudioMixerGroup? group = AudioMan.instance.m_masterMixer.FindMatchingGroups("SFX")
            .First(static group => group.name == "SFX");
        GameObject objectInstance = new("EpicLoot OffSet attack sound");
        objectInstance.transform.position = position;
        activeSound = objectInstance.AddComponent<AudioSource>();
        activeSound.playOnAwake = false;
        activeSound.outputAudioMixerGroup = group;
        activeSound.clip = clip;
        activeSound.spatialBlend = 1f;
        activeSound.volume = Plugin.OffsetAttackVolume.Value;
        activeSound.Play();
        // A static class cannot host a coroutine, so the plugin's MonoBehaviour runs the cleanup.
        // The extra 0.1 s lets the clip finish before its object is destroyed.
        Chainloader.PluginInfos["valheim.epiclootprogressionfix"].Instance.StartCoroutine(FinishCue(objectInstance, clip.length + .1f));
    }

    private static System.Collections.IEnumerator FinishCue(GameObject sound, float duration)
    {
        // Realtime waiting keeps the delay independent of the game's time scale.
        yield return new WaitForSecondsRealtime(duration);
        if (sound != null) Object.Destroy(sound);
    }
}
