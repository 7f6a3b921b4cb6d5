/*
 * Turns a drawn weapon form into a set of game-wide effects, all wired in through Harmony patches
 * that start when the game loads. While a pawn holds the weapon whose def is
 * TensatsuStarblade_Drawn, the per-tick pawn patch pins its mood near zero, ends any mental state
 * and silences music, and the mental-state prefix blocks new breakdowns. Damage dealt with that
 * weapon goes through the PostApplyDamage postfix: it adds or deepens a scar hediff on the hit
 * part, which the Heal prefix then keeps from healing, and it takes one skill level from the
 * attacker. A victim that dies is erased: memories, relations, letters and live messages are
 * stripped, corpses are destroyed, and the delayed tracker repeats the stripping for 600 ticks
 * from the tick hook. Per-pawn cooldown and music state live in static dictionaries keyed by
 * thingIDNumber; cooldowns and sweeps are dropped when another game's TickManager takes over.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RimWorld;
using Verse;
using System.Reflection;
using Verse.AI;
using UnityEngine;
using Verse.Sound;

namespace TensatsuStarblade
{
    /// <summary>
    /// StaticConstructorOnStartup makes the game run this static constructor once at startup after
    /// defs load, and PatchAll applies every [HarmonyPatch] class in this assembly, so all the
    /// patches below depend on it.
    /// </summary>
    [StaticConstructorOnStartup]
    public static class TensatsuStarbladeStartup
    {
        static TensatsuStarbladeStartup()
        {
            var harmony = new Harmony("sea.tensatsustarblade.arayashiki");
            harmony.PatchAll();
        }
    }

    public static class TensatsuUtility
    {
        public const string DrawnWeaponDefName = "TensatsuStarblade_Drawn";
        public const string ScarDefName = "TensatsuScar";

        /// <summary>
        /// Mood level written every tick while the weapon is drawn; need levels run from 0 to 1, so
        /// this holds mood just above empty.
        /// </summary>
        public const float DrawnMoodLevel = 0.01f;

        public static bool IsDrawnWeapon(ThingDef def)
        {
            return def != null && def.defName == DrawnWeaponDefName;
        }

        /// <summary>
        /// Returns false for null or dead pawns and for pawns with no primary weapon, so callers
        /// such as the tick and mental-state patches can pass any pawn without checks of their own.
        /// </summary>
        public static bool PawnHasDrawnWeapon(Pawn pawn)
        {
            if (pawn == null || pawn.Dead) return false;
            if (pawn.equipment == null || pawn.equipment.Primary == null) return false;
            return IsDrawnWeapon(pawn.equipment.Primary.def);
        }

        public static bool PartHasTensatsuScar(Pawn pawn, BodyPartRecord part)
        {
            if (pawn == null || pawn.health == null || part == null) return false;

            // GetNamedSilentFail returns null instead of logging an error when the def is absent,
            // and then no part counts as scarred.
            HediffDef scarDef = DefDatabase<HediffDef>.GetNamedSilentFail(ScarDefName);
            if (scarDef == null) return false;

            return pawn.health.hediffSet.hediffs.Any(h => h.def == scarDef && h.Part == part);
        }

        /// <summary>
        /// Ends the current mental state only if one is active; the pawn tick patch calls it every
        /// tick, so a state that started anyway lasts at most one tick while the weapon is drawn.
        /// </summary>
        public static void ForceRecoverMentalState(Pawn pawn)
        {
            if (pawn == null) return;
            if (!pawn.InMentalState) return;

            if (pawn.MentalState != null)
            {
                pawn.MentalState.RecoverFromState();
            }
        }
    }

    /// <summary>
    /// Stores the absolute game tick at which each pawn may draw again, keyed by thingIDNumber,
    /// for the game whose TickManager set them.
    /// </summary>
    public static class TensatsuCooldownTracker
    {
        private static readonly Dictionary<int, int> nextDrawTickByPawnId =
            new Dictionary<int, int>();

        private static TickManager entriesTickManager;

        /// <summary>
        /// A new or loaded game brings its own TickManager and tick count, so entries set in
        /// another game are dropped before any use.
        /// </summary>
        private static void DropEntriesOfOtherGame()
        {
            if (entriesTickManager == Find.TickManager) return;

            nextDrawTickByPawnId.Clear();
            entriesTickManager = Find.TickManager;
        }

        /// <summary>
        /// Example: a cooldown of 2500 set at tick 1000 stores 3500; at tick 3000 this returns 500,
        /// and from tick 3500 on it returns 0, which is also the result for a pawn with no entry.
        /// </summary>
        public static int TicksLeft(Pawn pawn)
        {
            if (pawn == null) return 0;

            DropEntriesOfOtherGame();
            int nextTick;
            if (!nextDrawTickByPawnId.TryGetValue(pawn.thingIDNumber, out nextTick))
            {
                return 0;
            }

            return Mathf.Max(0, nextTick - Find.TickManager.TicksGame);
        }

        public static void SetCooldown(Pawn pawn, int cooldownTicks)
        {
            // Zero or negative lengths are ignored and leave any existing entry in place instead
            // of clearing it.
            if (pawn == null || cooldownTicks <= 0) return;

            DropEntriesOfOtherGame();
            nextDrawTickByPawnId[pawn.thingIDNumber] =
                Find.TickManager.TicksGame + cooldownTicks;
        }
    }

    /// <summary>
    /// Holds at most one sound sustainer per pawn, started elsewhere and kept alive by Maintain
    /// from the pawn tick patch.
    /// </summary>
    public static class TensatsuMusicTracker
    {
        private static readonly Dictionary<int, Sustainer> sustainerByPawnId =
            new Dictionary<int, Sustainer>();

        public static void Start(Pawn pawn, SoundDef soundDef)
        {
            if (pawn == null || pawn.Map == null || soundDef == null) return;

            // Ending the previous sustainer first keeps a second Start from leaving an older sound
            // playing with no dictionary entry to stop it.
            Stop(pawn);

            // OnCamera plays the sound at the camera rather than at the pawn, and PerTick
            // maintenance means the sustainer ends on its own unless Maintain is called every
            // tick.
            Sustainer sustainer = soundDef.TrySpawnSustainer(SoundInfo.OnCamera(MaintenanceType.PerTick));
            if (sustainer != null)
            {
                sustainerByPawnId[pawn.thingIDNumber] = sustainer;
                sustainer.Maintain();
            }
        }

        public static void Maintain(Pawn pawn)
        {
            if (pawn == null) return;

            Sustainer sustainer;
            if (sustainerByPawnId.TryGetValue(pawn.thingIDNumber, out sustainer))
            {
                sustainer.Maintain();
            }
        }

        /// <summary>
        /// Ends the sound and drops the entry; the tick patch calls this whenever the pawn is dead,
        /// downed or no longer holds the drawn weapon.
        /// </summary>
        public static void Stop(Pawn pawn)
        {
            if (pawn == null) return;

            int pawnId = pawn.thingIDNumber;
            Sustainer sustainer;
            if (sustainerByPawnId.TryGetValue(pawnId, out sustainer))
            {
                sustainer.End();
                sustainerByPawnId.Remove(pawnId);
            }
        }
    }

    public static class TensatsuErasureUtility
    {
        /// <summary>
        /// Order matters: memories and messages are stripped while the pawn and its labels still
        /// exist, the corpse is destroyed next, and the delayed tracker then repeats the stripping
        /// to catch thoughts, letters and messages produced after this call.
        /// </summary>
        public static void EraseDeadPawn(Pawn target)
        {
            if (target == null) return;

            RemoveDeathLikeMemoriesAndMessages(target);
            DestroyCorpseOrPawn(target);
            EraseAfterDelay(target);
        }

        public static void EraseAfterDelay(Pawn target)
        {
            TensatsuDelayedErasureTracker.Register(target);
        }

        /// <summary>
        /// Shared by the immediate erasure and by each delayed sweep, so every step in it must
        /// tolerate running many times on the same target.
        /// </summary>
        public static void RemoveDeathLikeMemoriesAndMessages(Pawn target)
        {
            if (target == null) return;

            RemoveMemoriesOfPawn(target);
            RemoveDeathLikeMemoriesBroad(target);
            RemoveRelationsWithPawn(target);
            RemoveLettersAndMessagesAboutPawn(target);
        }

        /// <summary>
        /// Walks every pawn the game tracks, alive or dead, on maps, in the world and in temporary
        /// holders, and deletes any memory that refers to the target through one of the fields
        /// MemoryMentionsPawn checks.
        /// </summary>
        private static void RemoveMemoriesOfPawn(Pawn target)
        {
            if (target == null) return;

            foreach (Pawn pawn in PawnsFinder.AllMapsWorldAndTemporary_AliveOrDead)
            {
                if (pawn == null) continue;
                if (pawn.needs == null || pawn.needs.mood == null || pawn.needs.mood.thoughts == null || pawn.needs.mood.thoughts.memories == null) continue;

                List<Thought_Memory> memories = pawn.needs.mood.thoughts.memories.Memories;
                if (memories == null) continue;

                // RemoveAll edits the live memory list in place, so the thoughts vanish without
                // any expiry step.
                memories.RemoveAll(delegate (Thought_Memory memory)
                {
                    return MemoryMentionsPawn(memory, target);
                });
            }
        }

        /// <summary>
        /// Unlike RemoveMemoriesOfPawn, this also removes memories whose def name or label reads as
        /// death-related whoever they concern, so mourning thoughts about other pawns are cleared
        /// as well.
        /// </summary>
        private static void RemoveDeathLikeMemoriesBroad(Pawn target)
        {
            if (target == null) return;

            foreach (Pawn pawn in PawnsFinder.AllMapsWorldAndTemporary_AliveOrDead)
            {
                if (pawn == null) continue;
                if (pawn.needs == null || pawn.needs.mood == null || pawn.needs.mood.thoughts == null || pawn.needs.mood.thoughts.memories == null) continue;

                List<Thought_Memory> memories = pawn.needs.mood.thoughts.memories.Memories;
                if (memories == null) continue;

                memories.RemoveAll(delegate (Thought_Memory memory)
                {
                    return IsDeathLikeMemory(memory, target);
                });
            }
        }

        private static bool MemoryMentionsPawn(Thought_Memory memory, Pawn target)
        {
            if (memory == null || target == null) return false;

            // Traverse reads a field by name from the memory's runtime type; a memory type lacking
            // the field yields null, which never equals a non-null target, so each check simply
            // fails for unrelated thought classes.
            if (Traverse.Create(memory).Field("otherPawn").GetValue<Pawn>() == target) return true;
            if (Traverse.Create(memory).Field("victim").GetValue<Pawn>() == target) return true;
            if (Traverse.Create(memory).Field("culprit").GetValue<Pawn>() == target) return true;
            if (Traverse.Create(memory).Field("killedPawn").GetValue<Pawn>() == target) return true;

            return false;
        }

        private static bool IsDeathLikeMemory(Thought_Memory memory, Pawn target)
        {
            if (memory == null) return false;
            if (MemoryMentionsPawn(memory, target)) return true;

            string defName = memory.def != null ? memory.def.defName : "";
            string label = "";
            if (memory.def != null && !memory.def.label.NullOrEmpty())
            {
                label = memory.def.label;
            }

            // Def name and label are joined and lower-cased so one substring test covers both; for
            // example a def named "ColonistDied" becomes "colonistdied ..." and matches "died".
            string combined = (defName + " " + label).ToLowerInvariant();

            if (combined.Contains("death")) return true;
            if (combined.Contains("dead")) return true;
            if (combined.Contains("died")) return true;
            if (combined.Contains("killed")) return true;
            if (combined.Contains("corpse")) return true;
            if (combined.Contains("funeral")) return true;

            // Hangul has no case, so these Korean terms match the same way before and after
            // lower-casing.
            if (combined.Contains("죽음")) return true;
            if (combined.Contains("사망")) return true;
            if (combined.Contains("죽었다")) return true;
            if (combined.Contains("죽임")) return true;
            if (combined.Contains("시체")) return true;
            if (combined.Contains("장례")) return true;
            if (combined.Contains("추모")) return true;

            return false;
        }

        /// <summary>
        /// Relations are stored on both sides: first every other pawn's directRelations entries
        /// pointing at the target are dropped, then the target's own list is emptied, so neither
        /// side still shows the link.
        /// </summary>
        private static void RemoveRelationsWithPawn(Pawn target)
        {
            if (target == null) return;

            foreach (Pawn pawn in PawnsFinder.AllMapsWorldAndTemporary_AliveOrDead)
            {
                if (pawn == null) continue;
                if (pawn.relations == null) continue;

                // directRelations is read by reflection and the returned list is edited in place.
                List<DirectPawnRelation> directRelations = Traverse.Create(pawn.relations).Field("directRelations").GetValue<List<DirectPawnRelation>>();
                if (directRelations == null) continue;

                directRelations.RemoveAll(delegate (DirectPawnRelation relation)
                {
                    return relation != null && relation.otherPawn == target;
                });
            }

            if (target.relations != null)
            {
                List<DirectPawnRelation> ownRelations = Traverse.Create(target.relations).Field("directRelations").GetValue<List<DirectPawnRelation>>();
                if (ownRelations != null)
                {
                    ownRelations.Clear();
                }
            }
        }

        /// <summary>
        /// Both the short label and the capitalised full label are passed, since a letter or
        /// message may name the pawn either way.
        /// </summary>
        private static void RemoveLettersAndMessagesAboutPawn(Pawn target)
        {
            if (target == null) return;

            string shortName = target.LabelShort;
            string fullName = target.LabelCap;

            RemoveLettersContaining(shortName, fullName);
            RemoveMessagesContaining(shortName, fullName);
        }

        private static void RemoveLettersContaining(string shortName, string fullName)
        {
            if (Find.LetterStack == null) return;

            // The letter list is found by field name through AccessTools, and the function quietly
            // does nothing if the field is missing or not an IList.
            FieldInfo lettersField = AccessTools.Field(Find.LetterStack.GetType(), "letters");

            if (lettersField == null) return;

            IList lettersList = lettersField.GetValue(Find.LetterStack) as IList;

            if (lettersList == null) return;

            // Matches are collected first and removed in a second loop, because removing from a
            // List while a foreach is walking it throws an InvalidOperationException.
            List<object> removeList = new List<object>();

            foreach (object letter in lettersList)
            {
                string text = GetObjectText(letter);
                if (ShouldRemoveText(text, shortName, fullName))
                {
                    removeList.Add(letter);
                }
            }

            foreach (object letter in removeList)
            {
                lettersList.Remove(letter);
            }
        }

        private static void RemoveMessagesContaining(string shortName, string fullName)
        {
            FieldInfo liveMessagesField = AccessTools.Field(typeof(Messages), "liveMessages");

            if (liveMessagesField == null) return;

            // liveMessages is a static field, so GetValue takes null instead of an instance.
            IList messagesList = liveMessagesField.GetValue(null) as IList;

            if (messagesList == null) return;

            List<object> removeList = new List<object>();

            foreach (object messageObj in messagesList)
            {
                string text = GetObjectText(messageObj);
                if (ShouldRemoveText(text, shortName, fullName))
                {
                    removeList.Add(messageObj);
                }
            }

            foreach (object messageObj in removeList)
            {
                messagesList.Remove(messageObj);
            }
        }

        /// <summary>
        /// Builds the searchable text from ToString plus the values of any "label" and "text"
        /// fields the object's type has, so letters and messages can be matched without knowing
        /// their exact classes.
        /// </summary>
        private static string GetObjectText(object obj)
        {
            if (obj == null) return "";

            string result = obj.ToString();

            Type objType = obj.GetType();
            FieldInfo labelField = AccessTools.Field(objType, "label");
            FieldInfo textField = AccessTools.Field(objType, "text");

            if (labelField != null)
            {
                object value = labelField.GetValue(obj);
                if (value != null)
                {
                    result += " " + value.ToString();
                }
            }

            if (textField != null)
            {
                object value = textField.GetValue(obj);
                if (value != null)
                {
                    result += " " + value.ToString();
                }
            }

            return result;
        }

        /// <summary>
        /// Text that is null or empty never matches, so an object with nothing readable is kept.
        /// </summary>
        private static bool ShouldRemoveText(string text, string shortName, string fullName)
        {
            if (text.NullOrEmpty()) return false;

            string lower = text.ToLowerInvariant();

            // Name checks run on the original text and are case-sensitive, while the English
            // keyword checks below use the lower-cased copy.
            if (!shortName.NullOrEmpty() && text.Contains(shortName)) return true;
            if (!fullName.NullOrEmpty() && text.Contains(fullName)) return true;

            // Any text with these words is removed even when it names some other pawn, so
            // unrelated death notices disappear too.
            if (text.Contains("사망")) return true;
            if (text.Contains("죽음")) return true;
            if (text.Contains("장례")) return true;
            if (text.Contains("추모")) return true;

            if (lower.Contains("death")) return true;
            if (lower.Contains("died")) return true;
            if (lower.Contains("dead")) return true;
            if (lower.Contains("funeral")) return true;

            return false;
        }

        /// <summary>
        /// Destroys the target's body wherever it is: its own Corpse, any other corpse on any map
        /// holding it as InnerPawn, and the pawn itself if still spawned.
        /// </summary>
        private static void DestroyCorpseOrPawn(Pawn target)
        {
            if (target == null) return;

            // Map and position are taken before anything is destroyed, since the floating text
            // needs a location that no longer exists afterwards; with neither a corpse on a map
            // nor a spawned pawn no text is shown.
            Map targetMap = null;
            Vector3 drawPos = Vector3.zero;

            Corpse corpse = target.Corpse;
            if (corpse != null)
            {
                targetMap = corpse.MapHeld;
                drawPos = corpse.DrawPos;
            }
            else if (target.Spawned)
            {
                targetMap = target.Map;
                drawPos = target.DrawPos;
            }

            if (targetMap != null)
            {
                MoteMaker.ThrowText(drawPos, targetMap, "존재 소멸", 4.5f);
            }

            if (corpse != null && !corpse.Destroyed)
            {
                corpse.Destroy(DestroyMode.Vanish);
            }

            foreach (Map map in Find.Maps)
            {
                if (map == null) continue;
                if (map.listerThings == null) continue;

                List<Thing> corpseThings = map.listerThings.ThingsInGroup(ThingRequestGroup.Corpse);
                if (corpseThings == null) continue;

                // ToList copies the group because destroying a corpse removes it from the lister
                // being iterated.
                foreach (Thing thing in corpseThings.ToList())
                {
                    Corpse testCorpse = thing as Corpse;
                    if (testCorpse == null) continue;
                    if (testCorpse.Destroyed) continue;
                    if (testCorpse.InnerPawn != target) continue;

                    testCorpse.Destroy(DestroyMode.Vanish);
                }
            }

            // Covers a target that is spawned but was not turned into a corpse; DestroyMode.Vanish
            // removes it without leaving remains.
            if (target.Spawned && !target.Destroyed)
            {
                target.Destroy(DestroyMode.Vanish);
            }
        }
    }

    /// <summary>
    /// Keeps erased pawns in a list so their memories, relations, letters and messages are stripped
    /// again every 30 ticks for 600 ticks after the kill.
    /// </summary>
    public static class TensatsuDelayedErasureTracker
    {
        private class ErasureRequest
        {
            public Pawn target;
            public int endTick;
        }

        private static readonly List<ErasureRequest> requests =
            new List<ErasureRequest>();

        private static TickManager requestsTickManager;

        /// <summary>
        /// A new or loaded game brings its own TickManager, so requests for pawns of another game
        /// are dropped before any use.
        /// </summary>
        private static void DropRequestsOfOtherGame()
        {
            if (requestsTickManager == Find.TickManager) return;

            requests.Clear();
            requestsTickManager = Find.TickManager;
        }

        public static void Register(Pawn target)
        {
            if (target == null) return;

            DropRequestsOfOtherGame();
            int now = Find.TickManager.TicksGame;

            // Any earlier request for the same pawn is dropped, so registering again restarts the
            // 600-tick window instead of adding a second entry.
            requests.RemoveAll(delegate (ErasureRequest request)
            {
                return request == null || request.target == target;
            });

            requests.Add(new ErasureRequest
            {
                target = target,
                endTick = now + 600
            });
        }

        /// <summary>
        /// Called once per game tick by the TickManager patch; the empty-list check keeps the usual
        /// case to a single comparison.
        /// </summary>
        public static void Tick()
        {
            if (requests.Count == 0) return;

            DropRequestsOfOtherGame();

            // Sweeps run only on ticks divisible by 30 because each sweep walks every pawn and the
            // letter and message lists.
            if (Find.TickManager.TicksGame % 30 != 0) return;

            int now = Find.TickManager.TicksGame;

            foreach (ErasureRequest request in requests.ToList())
            {
                if (request == null || request.target == null)
                {
                    requests.Remove(request);
                    continue;
                }

                TensatsuErasureUtility.RemoveDeathLikeMemoriesAndMessages(request.target);

                // The sweep runs before this check, so the tick that ends a request still sweeps
                // once; for example, registering at tick 1000 sets endTick 1600, and sweeps run at
                // 1020, 1050 and so on up to 1620, where the request is removed.
                if (now >= request.endTick)
                {
                    requests.Remove(request);
                }
            }
        }
    }

    /// <summary>
    /// Postfix on the game's single-tick step, the only place the delayed erasure tracker is driven
    /// from.
    /// </summary>
    [HarmonyPatch(typeof(TickManager), "DoSingleTick")]
    public static class TickManager_DoSingleTick_TensatsuErasurePatch
    {
        public static void Postfix()
        {
            TensatsuDelayedErasureTracker.Tick();
        }
    }

    /// <summary>
    /// Adds the swap buttons for any pawn whose primary weapon has CompTensatsuSwap, drawn or not,
    /// by appending whatever that comp's GetEquippedGizmos returns to the normal gizmos.
    /// </summary>
    [HarmonyPatch(typeof(Pawn), "GetGizmos")]
    public static class Pawn_GetGizmos_TensatsuPatch
    {
        public static void Postfix(Pawn __instance, ref IEnumerable<Gizmo> __result)
        {
            if (__instance == null) return;
            if (__instance.equipment == null) return;

            ThingWithComps weapon = __instance.equipment.Primary;
            if (weapon == null) return;

            CompTensatsuSwap comp = weapon.TryGetComp<CompTensatsuSwap>();
            if (comp == null) return;

            // Concat keeps the original lazy sequence and adds the comp's gizmos after it instead
            // of replacing the pawn's own buttons.
            __result = __result.Concat(comp.GetEquippedGizmos(__instance));
        }
    }

    /// <summary>
    /// Runs after every pawn tick and applies the drawn-form effects; any pawn that is dead, downed
    /// or not holding the drawn weapon only has its music stopped.
    /// </summary>
    [HarmonyPatch(typeof(Pawn), "Tick")]
    public static class Pawn_Tick_TensatsuMoodPatch
    {
        public static void Postfix(Pawn __instance)
        {
            if (__instance == null) return;

            if (__instance.Dead)
            {
                TensatsuMusicTracker.Stop(__instance);
                return;
            }

            if (__instance.Downed)
            {
                TensatsuMusicTracker.Stop(__instance);
                return;
            }

            if (!TensatsuUtility.PawnHasDrawnWeapon(__instance))
            {
                TensatsuMusicTracker.Stop(__instance);
                return;
            }

            if (__instance.needs != null && __instance.needs.mood != null)
            {
                // Written every tick, so mood changes from thoughts or needs never last longer
                // than one tick while the weapon is drawn.
                __instance.needs.mood.CurLevel = TensatsuUtility.DrawnMoodLevel;
            }

            TensatsuUtility.ForceRecoverMentalState(__instance);

            if (Find.MusicManagerPlay != null)
            {
                // A one-second silence renewed every tick keeps the game's music off for as long
                // as any pawn holds the drawn weapon.
                Find.MusicManagerPlay.ForceSilenceFor(1.0f);
            }

            // Keeps this pawn's PerTick sustainer alive; once the weapon is no longer drawn, Stop
            // runs instead and the sound ends.
            TensatsuMusicTracker.Maintain(__instance);
        }
    }

    /// <summary>
    /// Skips the original method whenever the handler's pawn holds the drawn weapon, so no
    /// breakdown or other mental state can begin.
    /// </summary>
    [HarmonyPatch(typeof(MentalStateHandler), "TryStartMentalState")]
    public static class MentalStateHandler_TryStartMentalState_TensatsuPatch
    {
        public static bool Prefix(MentalStateHandler __instance, ref bool __result)
        {
            // The handler's pawn is read by reflection; a null result simply fails
            // PawnHasDrawnWeapon and lets the original run.
            Pawn pawn = Traverse.Create(__instance).Field("pawn").GetValue<Pawn>();
            if (TensatsuUtility.PawnHasDrawnWeapon(pawn))
            {
                // Setting __result to false and returning false tells Harmony to skip the original
                // and report that no state started.
                __result = false;
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Blocks healing of any injury on a body part that carries the scar hediff, not just the scar
    /// itself, which is how the scar's wounds stay open.
    /// </summary>
    [HarmonyPatch(typeof(Hediff_Injury), "Heal")]
    public static class HediffInjury_Heal_TensatsuPatch
    {
        public static bool Prefix(Hediff_Injury __instance, ref float amount)
        {
            if (__instance == null) return true;
            if (__instance.pawn == null || __instance.Part == null) return true;

            if (!TensatsuUtility.PartHasTensatsuScar(__instance.pawn, __instance.Part))
            {
                return true;
            }

            // amount is zeroed as well as the original being skipped, so nothing else that sees
            // the amount heals the part.
            amount = 0f;
            return false;
        }
    }

    /// <summary>
    /// Runs after damage is applied to any pawn and acts only on hits from the drawn weapon, adding
    /// a scar to the victim, taking a skill level from the attacker and erasing the victim if it
    /// died.
    /// </summary>
    [HarmonyPatch(typeof(Pawn_HealthTracker), "PostApplyDamage")]
    public static class PawnHealth_PostApplyDamage_TensatsuPatch
    {
        public static void Postfix(Pawn_HealthTracker __instance, DamageInfo dinfo, float totalDamageDealt)
        {
            // Zero or negative totals, such as fully blocked hits, cause neither scar nor cost.
            if (totalDamageDealt <= 0f) return;

            // Damage from any other weapon, such as an ordinary sword or club, ends here at once.
            if (dinfo.Weapon == null || !TensatsuUtility.IsDrawnWeapon(dinfo.Weapon)) return;

            Pawn target = Traverse.Create(__instance).Field("pawn").GetValue<Pawn>();
            if (target == null) return;

            Pawn attacker = dinfo.Instigator as Pawn;
            // Hits without a pawn instigator, and hits a pawn deals to itself, are ignored.
            if (attacker == null || attacker == target) return;

            // A victim already dead after the damage gets no scar; the attacker still pays and the
            // body is erased at once.
            if (target.Dead)
            {
                ApplyTensatsuCost(attacker);
                TensatsuErasureUtility.EraseDeadPawn(target);
                return;
            }

            ApplyTensatsuScar(target, dinfo, totalDamageDealt);
            ApplyTensatsuCost(attacker);

            // Checked again after the scar is added, so a pawn that died by that step is erased as
            // well.
            if (target.Dead)
            {
                TensatsuErasureUtility.EraseDeadPawn(target);
            }
        }

        /// <summary>
        /// Scars stack per body part: a second hit on a part that already has one raises its
        /// severity instead of adding another hediff.
        /// </summary>
        private static void ApplyTensatsuScar(Pawn target, DamageInfo dinfo, float totalDamageDealt)
        {
            HediffDef scarDef = DefDatabase<HediffDef>.GetNamedSilentFail(TensatsuUtility.ScarDefName);
            if (scarDef == null) return;

            // Damage without a hit part gets a random part that is not missing, and nothing is
            // added when the pawn has none left.
            BodyPartRecord part = dinfo.HitPart;
            if (part == null)
            {
                part = target.health.hediffSet.GetNotMissingParts().RandomElementWithFallback();
            }

            if (part == null) return;

            Hediff existing = target.health.hediffSet.hediffs.FirstOrDefault(
                h => h.def == scarDef && h.Part == part
            );

            // Example: 10 damage gives 10 / 35 ≈ 0.29; 3 damage gives 0.086, raised to the 0.15
            // floor; 40 damage gives 1.14, cut to the 0.75 ceiling.
            float severityAdd = Mathf.Clamp(totalDamageDealt / 35f, 0.15f, 0.75f);

            if (existing != null)
            {
                existing.Severity += severityAdd;
            }
            else
            {
                Hediff newScar = HediffMaker.MakeHediff(scarDef, target, part);
                newScar.Severity = severityAdd;
                target.health.AddHediff(newScar, part, null, null);
            }

            if (target.Map != null)
            {
                MoteMaker.ThrowText(target.DrawPos, target.Map, "천살 검흔", 3.5f);
            }
        }

        /// <summary>
        /// Charges the attacker one level of a random skill per damaging hit, or only shows a
        /// message when no skill can still drop.
        /// </summary>
        private static void ApplyTensatsuCost(Pawn attacker)
        {
            if (attacker == null || attacker.Dead) return;
            if (attacker.skills == null) return;

            // Only enabled skills above level 0 qualify, so a pick can never fall below zero and
            // disabled skills are never touched.
            List<SkillRecord> possibleSkills = attacker.skills.skills
                .Where(s => s != null && !s.TotallyDisabled && s.Level > 0)
                .ToList();

            if (possibleSkills.Count == 0)
            {
                Messages.Message(
                    attacker.LabelShort + "에게 더 이상 잃을 기억이 없다.",
                    attacker,
                    MessageTypeDefOf.NegativeEvent,
                    false
                );

                if (attacker.Map != null)
                {
                    MoteMaker.ThrowText(
                        attacker.DrawPos,
                        attacker.Map,
                        "더 이상 잃을 기억이 없다",
                        3.5f
                    );
                }

                return;
            }

            DamageRandomSkill(attacker, possibleSkills);
        }

        private static void DamageRandomSkill(Pawn attacker, List<SkillRecord> possibleSkills)
        {
            SkillRecord chosenSkill = possibleSkills.RandomElement();
            int before = chosenSkill.Level;
            // Because candidates start at level 1 or more, the result is always one lower than
            // before, for example 5 becomes 4.
            int after = Mathf.Max(0, before - 1);

            SetSkillLevelExactly(chosenSkill, after);

            Messages.Message(
                attacker.LabelShort + "의 기억이 찢겨나갔다. " + chosenSkill.def.label + " " + before + " → " + after,
                attacker,
                MessageTypeDefOf.NegativeEvent,
                false
            );

            if (attacker.Map != null)
            {
                MoteMaker.ThrowText(
                    attacker.DrawPos,
                    attacker.Map,
                    chosenSkill.def.label + " -1",
                    3.5f
                );
            }
        }

        /// <summary>
        /// Sets a skill level directly instead of through experience, so the loss is immediate and
        /// cannot be regained from XP already earned.
        /// </summary>
        private static void SetSkillLevelExactly(SkillRecord skill, int level)
        {
            if (skill == null) return;

            // Clamps to the game's skill range of 0 to 20 before writing.
            int clamped = Mathf.Clamp(level, 0, 20);

            skill.Level = clamped;
            // The backing field is written by reflection in addition to the property, and
            // experience toward the next level and today's gained experience are reset, so the
            // lowered level starts from zero progress.
            Traverse.Create(skill).Field("levelInt").SetValue(clamped);
            Traverse.Create(skill).Field("xpSinceLastLevel").SetValue(0f);
            Traverse.Create(skill).Field("xpSinceMidnight").SetValue(0f);
        }
    }

    /// <summary>
    /// Settings for the swap comp, filled from the weapon's XML def; targetWeaponDef names the def
    /// to switch to, and the other fields give the button text and icon, a draw flag, a melee skill
    /// requirement, a cooldown in ticks, a mood limit and a draw sound.
    /// </summary>
    public class CompProperties_TensatsuSwap : CompProperties
    {
        public ThingDef targetWeaponDef;
        public string buttonLabel = "형태 전환";
        public string buttonDesc = "무기의 형태를 전환한다.";
        public string iconPath;
        public bool isDrawAction;
        public int requiredMeleeSkill;
        public int cooldownTicks;
        public float requiredMoodMax = 1f;
        public SoundDef drawSoundDef;

        /// <summary>
        /// Setting compClass here means a def only needs to list these properties, and the game
        /// creates a CompTensatsuSwap for the weapon.
        /// </summary>
        public CompProperties_TensatsuSwap()
        {
            compClass = typeof(CompTensatsuSwap);
        }
    }
}
