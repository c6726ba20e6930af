/*
 * Passes sounds to every FlinchActor through Emit, which acts only on the master client or in
 * single-player while a level is active. Three sources feed it a position and radius: game
 * investigate calls, the local player's voice in single-player, and the impulse of a breaking
 * floor.
 */
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

namespace Flinch.Mod
{
    [HarmonyPatch(typeof(EnemyDirector), "SetInvestigate")]
    internal static class WorldHearing
    {
        /// <summary>
        /// PollSoloVoice stays silent until this time; each emission pushes it one second ahead.
        /// </summary>
        private static float nextSoloVoice;
        // Any game-logic sound event is the same signal, passed on with its full radius.
        [HarmonyPostfix]
        private static void Postfix(Vector3 position, float radius, bool pathfindOnly,
            bool __runOriginal)
        {
            // Path-only investigate requests and skipped original calls are not passed on as
            // sounds.
            if (__runOriginal && !pathfindOnly) Emit(position, radius);
        }

        internal static void Emit(Vector3 position, float radius)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer() || !Plugin.ActiveLevel()) return;
            // Destroyed actors still in the list are skipped.
            foreach (FlinchActor other in FlinchActor.Actors)
                if (other) other.Hear(position, radius);
        }

        // A loud local voice clip is the player's speech signal in single-player;
        // multiplayer is excluded above.
        internal static void PollSoloVoice()
        {
            if (SemiFunc.IsMultiplayer() || Time.time < nextSoloVoice) return;
            PlayerAvatar player = PlayerAvatar.instance;
            if (!WorldQueries.Living(player) || !DataDirector.instance) return;
            PlayerVoiceChat chat = Fields.Get<PlayerVoiceChat>(player, "voiceChat");
            if (!chat) chat = PlayerVoiceChat.instance;
            // Nothing is heard while muted, or while the voice mode setting equals 1 and the
            // push-to-talk key is not held.
            if (!chat || !chat.isActiveAndEnabled || Fields.Get<bool>(DataDirector.instance, "toggleMute") ||
                (DataDirector.instance.SettingValueFetch(DataDirector.Setting.VoiceChatMode) == 1 &&
                    !SemiFunc.InputHold(InputKey.Push2Talk))) return;
            float loud = Fields.Get<float>(chat, "clipLoudnessNoTTS");
            bool crawling = Fields.Get<bool>(player, "isCrawling");
            bool crouching = Fields.Get<bool>(player, "isCrouching");
            // The loudness threshold is .025 when standing and .05 when crawling or crouching;
            // crawling also needs its counter above 10.
            if (loud <= (crawling || crouching ? .05f : .025f) || (crawling &&
                Fields.Get<int>(chat, "clipLoudnessCrawlingCounter") <= 10)) return;
            nextSoloVoice = Time.time + 1f;
            Emit(WorldQueries.Eye(player), 5f);
        }
    }

    // A break impulse is one game fact; the particle parent is its emission site.
    [HarmonyPatch(typeof(BreakableFloor), "StateBreak")]
    internal static class CollapsingFloorHearing
    {
        /// <summary>
        /// The state is true only when the original will run and the impulse flag is set on entry.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(bool ___stateImpulse, bool __runOriginal, out bool __state) =>
            __state = __runOriginal & ___stateImpulse;

        [HarmonyPostfix]
        private static void Postfix(BreakableFloor __instance, bool ___stateImpulse, bool __state)
        {
            // A sound is emitted only when the call used up the impulse: the flag was set before
            // the call and cleared after it.
            if (!__state | ___stateImpulse || !__instance.breakParticlesParent) return;
            WorldHearing.Emit(__instance.breakParticlesParent.transform.position, 10f);
        }
    }
}
