/*
 * Applies the local player's mastery bonuses through Harmony patches on combat, stamina, stealth,
 * taming and breeding. Hits and deaths are also recorded into the player's custom data, which
 * advances mastery progress and special feats. The patches lock player input and the camera while
 * the masteries UI is open, and rewrite the guidebook, welcome and localization text.
 * ApplyDamagePrefix fills lastEnemyHits and bossTrackers for each hit; OnDeathPrefix reads and
 * removes those entries when the creature dies. processedApexDeaths keeps a death from being
 * credited twice. Cooldown stamps are SavedClock values stored as strings in m_customData.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using TameMate.Lineages;
using TameMate.SoldaVia;
using UnityEngine;

namespace TameMate
{
    /// <summary>
    /// 👑 MUTACIONES NÓRDICAS Y REMAPEO DE MAESTRÍAS (v0.7.2)
    /// Intercepta parches de combate de jugador y de daño para aplicar multiplicadores de RPG.
    /// </summary>
    public static class MasteriesGameplayPatches
    {
        // Dictionary for tracking last hit source for enemy deaths
        private class HitRecord {
            /// <summary>
            /// Latest hit taken by one hostile creature. ApplyDamagePrefix overwrites it on every
            /// hit, whoever lands it, and OnDeathPrefix reads it once and removes it. Attacker can
            /// be null, so AttackerZDOID is kept as well and lets the death check still match the
            /// local player by network id.
            /// </summary>
            public Character Attacker;
            public ZDOID AttackerZDOID;
            public bool IsRanged;
            public bool IsSneak;
            /// <summary>
            /// Time.time at the hit, on the session clock rather than SavedClock. OnDeathPrefix
            /// compares it with Time.time at death against a 10 second window, and the dictionary
            /// lives only in memory, so a session clock is enough.
            /// </summary>
            public float Time;
        }

        /// <summary>
        /// Button style for the guidebook index. GuidebookDrawInteractiveIndexPrefix builds it once
        /// on first use, copied from the guidebook's button style or the skin button, and reuses it
        /// every GUI frame after that.
        /// </summary>
        private static UnityEngine.GUIStyle s_guidebookIndexBtnStyle;

        // --- APEX TRACKER --- //
        private static Dictionary<ZDOID, HitRecord> lastEnemyHits = new Dictionary<ZDOID, HitRecord>();
        /// <summary>
        /// Damage totals for each boss, keyed by the boss's ZDOID. ApplyDamagePrefix creates the
        /// entry on the first hit. OnDeathPrefix removes it when a credited Apex kill reaches the
        /// boss check.
        /// </summary>
        private static Dictionary<ZDOID, BossContribution> bossTrackers = new Dictionary<ZDOID, BossContribution>();
        /// <summary>
        /// Ids of enemies whose death has already been credited to Apex Tracker. OnDeathPrefix
        /// returns early for these ids before counting again. The set is emptied in one go once it
        /// holds more than 300 ids, which keeps it bounded.
        /// </summary>
        private static HashSet<ZDOID> processedApexDeaths = new HashSet<ZDOID>();

        private class BossContribution {
            /// <summary>
            /// Sum of every hit on the boss from any attacker, companions included. It serves as
            /// one candidate for the denominator of the player's ranged share.
            /// </summary>
            public float TotalDamage = 0f;
            /// <summary>
            /// Only the local player's hits that were judged ranged are added here.
            /// </summary>
            public float PlayerRangedDamage = 0f;
            /// <summary>
            /// Time.time of the player's last ranged hit. The boss feat at death requires this to
            /// be no more than 60 seconds old.
            /// </summary>
            public float LastPlayerHitTime = 0f;
        }

        /// <summary>
        /// Scans every character and stops at the first one that is tamed, not a player, not dead
        /// and within radius of the local player. A null player yields false. OnDeathPrefix calls
        /// it with 40 m for the boss ranged feat and 30 m for the coordinated hunt.
        /// </summary>
        public static bool HasSurvivingCompanion(Player local, float radius) {
            if (local == null) { return false; }
            List<Character> chars = Character.GetAllCharacters();
            for (int i = 0; i < chars.Count; i++) {
                Character c = chars[i];
                if (c != null && c.IsTamed() && !c.IsPlayer() && !c.IsDead()) {
                    if (Vector3.Distance(c.transform.position, local.transform.position) <= radius) {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The clock of the cooldown stamps saved in the player's custom data: the world's network
        /// time, which goes on across sessions (Time.time restarts at 0 each session).
        /// </summary>
        internal static float SavedClock => ZNet.instance != null ? (float)ZNet.instance.GetTimeSeconds() : Time.time;

        // --- GUIDEBOOK REFLECTION FIELDS --- //
        private static readonly System.Reflection.FieldInfo s_fGuidebookCurrentChapter = AccessTools.Field(typeof(TameMateGuidebook), "currentChapter");
        /// <summary>
        /// Handles to the guidebook's private static fields, looked up by name. AccessTools.Field
        /// yields null when a field is not found, so every use below checks for null first and
        /// reads or writes with a null target.
        /// </summary>
        private static readonly System.Reflection.FieldInfo s_fGuidebookScrollPos = AccessTools.Field(typeof(TameMateGuidebook), "scrollPos");
        private static readonly System.Reflection.FieldInfo s_fGuidebookCurrentLanguage = AccessTools.Field(typeof(TameMateGuidebook), "currentLanguage");
        private static readonly System.Reflection.FieldInfo s_fGuidebookSectionHeaderStyle = AccessTools.Field(typeof(TameMateGuidebook), "sectionHeaderStyle");
        private static readonly System.Reflection.FieldInfo s_fGuidebookBodyStyle = AccessTools.Field(typeof(TameMateGuidebook), "bodyStyle");
        private static readonly System.Reflection.FieldInfo s_fGuidebookButtonStyle = AccessTools.Field(typeof(TameMateGuidebook), "buttonStyle");

        // --- 0. SYSTEM MENU INPUT LOCKDOWN (v0.7.39) --- //

        [HarmonyPostfix]
        [HarmonyPatch(typeof(PlayerController), "TakeInput")]
        public static void PlayerControllerTakeInputPostfix(ref bool __result)
        {
            // Runs after the controller's input check. While the masteries UI is open it reports
            // no input, so movement and attacks ignore the keys used in the menu.
            if (MasteriesUI.IsOpen)
            {
                // Replaces whatever the original computed, so input stays locked even if the game
                // would have accepted it.
                __result = false;
            }
        }

        /// <summary>
        /// Reporting true here makes the controller act as if an inventory-style panel is open
        /// while the masteries UI shows.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(PlayerController), "InInventoryEtc")]
        public static void PlayerControllerInInventoryEtcPostfix(ref bool __result)
        {
            if (MasteriesUI.IsOpen)
            {
                __result = true;
            }
        }

        /// <summary>
        /// Returning false skips Player.TakeInput and leaves __result as false. Harmony still runs
        /// postfixes when a prefix skips the original, so the postfix below sets false again after
        /// every other patch has had its turn.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "TakeInput")]
        public static bool PlayerTakeInputPrefix(ref bool __result)
        {
            if (MasteriesUI.IsOpen)
            {
                // Must be set before returning false, because a skipped original leaves the result
                // at whatever the prefix wrote.
                __result = false;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Second layer of the same lock: whatever the original or other patches returned, the
        /// result is false while the UI is open.
        /// </summary>
        [HarmonyPatch(typeof(Player), "TakeInput")]
        [HarmonyPostfix]
        public static void PlayerTakeInputPostfix(ref bool __result)
        {
            if (MasteriesUI.IsOpen)
            {
                __result = false;
            }
        }

        /// <summary>
        /// Runs after the camera's own mouse-capture logic, which would otherwise relock and hide
        /// the cursor each frame. Unlocking and showing it here keeps the cursor usable in the
        /// masteries UI.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
        public static void GameCameraUpdateMouseCapturePostfix()
        {
            if (MasteriesUI.IsOpen)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
                // The ZCursor calls sit in an empty catch, so a failure there cannot break the
                // camera frame. The Unity cursor is already set above either way.
                try
                {
                    ZCursor.LockState = CursorLockMode.None;
                    ZCursor.Show();
                }
                catch { }
            }
        }

        /// <summary>
        /// Skipping UpdateCamera freezes the view while the masteries UI is open, so mouse movement
        /// over the menu does not turn the camera.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(GameCamera), "UpdateCamera", new Type[] { typeof(float) })]
        public static bool GameCameraUpdateCameraPrefix()
        {
            if (MasteriesUI.IsOpen)
            {
                return false;
            }
            return true;
        }

        // --- 1. BOSS PASSIVES APPLICATION & DEATH SAVING (v0.7.4) --- //

        // ==============================================================
        // BEAST KING & MAESTRÍAS DE COMBATE — Daño, Vida, Soporte
        // ==============================================================

        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        [HarmonyPrefix]
        public static void ApplyDamagePrefix(Character __instance, HitData hit)
        {
            // Runs before every Character.ApplyDamage and edits the hit in place. Every check uses
            // the local player's masteries, whoever owns the attacker or target. The order
            // matters: attack multipliers (Beast King, Storm Beasts, Apex Tracker) come first,
            // then hit recording, then the Feral Bastion reduction, and last the Life Pact test.
            // The lethal check therefore sees damage after all the changes above.
            if (__instance == null || hit == null) return;
            Player local = Player.m_localPlayer;
            // Without a local player no mastery can apply, so the hit is left untouched.
            if (local == null) return;

            // The attacker can be null, for example when GetAttacker finds no character. Each
            // branch that uses it checks for null, and the player test below falls back to the
            // hit's attacker ZDOID.
            Character attacker = hit.GetAttacker();

            // -- BEAST KING: Bestias Aliadas causan +2/+4/+7/+10/+15% daño --
            if (attacker != null && attacker.IsTamed() && MasteriesSystem.HasMastery(local, MasteryId.BeastKing)) {
                // A missing catalog entry gives Locked, which keeps the 1.02 base. The chain gives
                // Locked and Iniciado 1.02, Veterano 1.04, Experto 1.07, Maestro 1.10, and
                // GranMaestro or higher 1.15. Example: at Experto a hit of 50 blunt and 20 pierce
                // becomes 53.5 blunt and 21.4 pierce.
                MasteryDefinition bkDef;
                MasteriesSystem.Catalog.TryGetValue(MasteryId.BeastKing, out bkDef);
                MasteryRank bkRank = bkDef != null ? bkDef.GetRank(local) : MasteryRank.Locked;

                float dmgMult = 1.02f;
                if (bkRank == MasteryRank.Veterano) { dmgMult = 1.04f; }
                else if (bkRank == MasteryRank.Experto) { dmgMult = 1.07f; }
                else if (bkRank == MasteryRank.Maestro) { dmgMult = 1.10f; }
                else if (bkRank >= MasteryRank.GranMaestro) { dmgMult = 1.15f; }

                // Only blunt, slash and pierce are scaled. Fire, frost, lightning, poison, spirit,
                // chop and pickaxe pass through unchanged.
                hit.m_damage.m_blunt *= dmgMult;
                hit.m_damage.m_slash *= dmgMult;
                hit.m_damage.m_pierce *= dmgMult;
            }

            // -- STORMBEASTS: IceBreaker y Shocking en cada golpe (+5 Frost, +3 Poison) --
            if (attacker != null && attacker.IsTamed() && MasteriesSystem.HasMastery(local, MasteryId.StormBeasts)) {
                // The Storm Beasts bonus starts at Maestro; lower ranks add nothing. It is a flat
                // amount per hit whatever the base damage, and it is added after the Beast King
                // multiplier, so that multiplier does not scale it.
                MasteryDefinition sbDef;
                MasteriesSystem.Catalog.TryGetValue(MasteryId.StormBeasts, out sbDef);
                MasteryRank sbRank = sbDef != null ? sbDef.GetRank(local) : MasteryRank.Locked;
                if (sbRank >= MasteryRank.Maestro) {
                    hit.m_damage.m_frost += 5f;
                    hit.m_damage.m_poison += 3f;
                }
            }

            // -- APEX TRACKER: Daño del Jugador --
            bool isPlayerAttacker = (attacker == local) || (hit.m_attacker != ZDOID.None && hit.m_attacker == local.GetZDOID());
            // isPlayerAttacker matches the local player by reference, or by network id when the
            // reference does not match. The ZDOID.None guard keeps an empty id on the hit from
            // matching.
            if (isPlayerAttacker && MasteriesSystem.HasMastery(local, MasteryId.ApexTracker))
            {
                // A hit counts as ranged if it carries the ranged flag or the bow or crossbow
                // skill. Failing that, the weapon in hand decides. Any player hit landed while a
                // bow-type or bow/crossbow-skill weapon is held therefore counts as ranged, even
                // without the ranged flag.
                bool isRanged = hit.m_ranged || hit.m_skill == Skills.SkillType.Bows || hit.m_skill == Skills.SkillType.Crossbows;
                if (!isRanged && local.GetCurrentWeapon() != null && local.GetCurrentWeapon().m_shared != null) {
                    var skill = local.GetCurrentWeapon().m_shared.m_skillType;
                    var itemType = local.GetCurrentWeapon().m_shared.m_itemType;
                    if (skill == Skills.SkillType.Bows || skill == Skills.SkillType.Crossbows || itemType == ItemDrop.ItemData.ItemType.Bow) {
                        isRanged = true;
                    }
                }

                // Sneak means a backstab multiplier above 1 or the player crouch-sneaking at the
                // moment of the hit.
                bool isSneak = hit.m_backstabBonus > 1f || local.IsSneaking();
                if (isRanged || isSneak)
                {
                    // The bonus applies only to ranged or sneak hits. The chain gives Locked and
                    // Iniciado 1.01, Veterano 1.02, Experto 1.03, Maestro 1.05, and GranMaestro or
                    // higher 1.07. Example: a Maestro arrow of 80 pierce becomes 84. A missing
                    // catalog entry skips the bonus entirely instead of using the base rate.
                    MasteryDefinition apexDef;
                    if (MasteriesSystem.Catalog.TryGetValue(MasteryId.ApexTracker, out apexDef)) {
                        MasteryRank apexRank = apexDef.GetRank(local);
                        float apexMult = 1.01f;
                        if (apexRank == MasteryRank.Veterano) { apexMult = 1.02f; }
                        else if (apexRank == MasteryRank.Experto) { apexMult = 1.03f; }
                        else if (apexRank == MasteryRank.Maestro) { apexMult = 1.05f; }
                        else if (apexRank >= MasteryRank.GranMaestro) { apexMult = 1.07f; }

                        hit.m_damage.m_blunt *= apexMult;
                        hit.m_damage.m_slash *= apexMult;
                        hit.m_damage.m_pierce *= apexMult;
                    }
                }
            }

            // -- BEAST SHAMAN: ¡Oídos en Alerta! + rebanada de Estamina automática a las bestias aliadas --
            if (attacker != null && attacker.IsTamed() && !attacker.IsPlayer() &&
                MasteriesSystem.HasMastery(local, MasteryId.BeastShaman) && !__instance.IsTamed() && !__instance.IsPlayer())
            {
                // Timestamps are SavedClock values stored as strings in the player's custom data.
                // The -100 default lets the first hit qualify. At most one recovery happens per 5
                // s, however many companions hit.
                float lastRecovery = local.m_customData.ContainsKey("TM_LastShamanRecovery") ? float.Parse(local.m_customData["TM_LastShamanRecovery"]) : -100f;
                // Example: with a stored stamp of 100.0, a companion hit at 104.9 gives 4.9 and is
                // ignored, while a hit at 105.0 gives 5.0 and triggers. The stamp is written
                // before the rank lookup, so the cooldown starts even when the recovery is small.
                if (SavedClock - lastRecovery >= 5f)
                {
                    local.m_customData["TM_LastShamanRecovery"] = SavedClock.ToString();
                    
                    MasteryDefinition shamanDef;
                    MasteriesSystem.Catalog.TryGetValue(MasteryId.BeastShaman, out shamanDef);
                    MasteryRank shamanRank = shamanDef != null ? shamanDef.GetRank(local) : MasteryRank.Locked;

                    // Recovery by rank: Locked and Iniciado give 1 stamina; Veterano 2; Experto 3
                    // plus 1 Eitr; Maestro 4 plus 2; GranMaestro or higher 5 plus 3. AddEitr is
                    // only called when the Eitr amount is positive.
                    float staRecovery = 1f;
                    float eitrRecovery = 0f;
                    if (shamanRank == MasteryRank.Veterano) {
                        staRecovery = 2f;
                    } else if (shamanRank == MasteryRank.Experto) {
                        staRecovery = 3f;
                        eitrRecovery = 1f;
                    } else if (shamanRank == MasteryRank.Maestro) {
                        staRecovery = 4f;
                        eitrRecovery = 2f;
                    } else if (shamanRank >= MasteryRank.GranMaestro) {
                        staRecovery = 5f;
                        eitrRecovery = 3f;
                    }

                    local.AddStamina(staRecovery);
                    if (eitrRecovery > 0) {
                        local.AddEitr(eitrRecovery);
                    }
                }
            }

            // -- Hit Tracking for Kill Accreditation & Boss Contribution (ApexTracker) --
            if (__instance.IsBoss())
            {
                // Boss tracking runs for every attacker whether or not the player has Apex
                // Tracker, so TotalDamage includes companion and environmental damage.
                // GetTotalDamage here already includes the multipliers applied earlier in this
                // prefix.
                ZDOID targetId = __instance.GetZDOID();
                if (!bossTrackers.TryGetValue(targetId, out var tracker))
                {
                    tracker = new BossContribution();
                    bossTrackers[targetId] = tracker;
                }
                tracker.TotalDamage += hit.GetTotalDamage();

                // isPlayerAttacker was set before the Apex block, so it is valid here even when
                // the player lacks that mastery.
                if (isPlayerAttacker)
                {
                    // Same ranged test as in the Apex block, recomputed because that variable is
                    // scoped there. Only ranged player damage is added to PlayerRangedDamage and
                    // moves LastPlayerHitTime.
                    bool isRanged = hit.m_ranged || hit.m_skill == Skills.SkillType.Bows || hit.m_skill == Skills.SkillType.Crossbows;
                    if (!isRanged && local.GetCurrentWeapon() != null && local.GetCurrentWeapon().m_shared != null) {
                        var skill = local.GetCurrentWeapon().m_shared.m_skillType;
                        var itemType = local.GetCurrentWeapon().m_shared.m_itemType;
                        if (skill == Skills.SkillType.Bows || skill == Skills.SkillType.Crossbows || itemType == ItemDrop.ItemData.ItemType.Bow) {
                            isRanged = true;
                        }
                    }

                    if (isRanged)
                    {
                        tracker.PlayerRangedDamage += hit.GetTotalDamage();
                        tracker.LastPlayerHitTime = Time.time;
                    }
                }
            }

            // Track hits on hostile enemies (not tamed, not player)
            if (!__instance.IsTamed() && !__instance.IsPlayer())
            {
                // Every non-tamed, non-player target gets a record, overwritten by each hit
                // whoever lands it. Example: a player arrow at t=10 followed by a wolf bite at
                // t=12 leaves the wolf as the recorded hitter, so at death the record path fails
                // and OnDeathPrefix falls back to the game's last hit.
                ZDOID enemyId = __instance.GetZDOID();
                if (!lastEnemyHits.TryGetValue(enemyId, out var record))
                {
                    record = new HitRecord();
                    lastEnemyHits[enemyId] = record;
                }
                
                record.Attacker = attacker;
                // The network id is stored alongside the reference, so the player can still be
                // matched at death through the id.
                record.AttackerZDOID = hit.m_attacker;

                // The held-weapon fallback applies only when the local player is the attacker. A
                // companion's hit keeps just the flags the hit itself carries.
                bool isRanged = hit.m_ranged || hit.m_skill == Skills.SkillType.Bows || hit.m_skill == Skills.SkillType.Crossbows;
                if (!isRanged)
                {
                    if (isPlayerAttacker && local.GetCurrentWeapon() != null && local.GetCurrentWeapon().m_shared != null) {
                        var skill = local.GetCurrentWeapon().m_shared.m_skillType;
                        var itemType = local.GetCurrentWeapon().m_shared.m_itemType;
                        if (skill == Skills.SkillType.Bows || skill == Skills.SkillType.Crossbows || itemType == ItemDrop.ItemData.ItemType.Bow) {
                            isRanged = true;
                        }
                    }
                }

                record.IsRanged = isRanged;
                // The sneak flag reads the local player's sneaking state even when the hitter is
                // someone else. The record path at death only uses this flag once it has confirmed
                // the hitter is the player.
                record.IsSneak = hit.m_backstabBonus > 1f || local.IsSneaking();
                // Session time of this hit; death must follow within 10 seconds for the record to
                // be used.
                record.Time = Time.time;

                // Grand Cavalier: the player's hits on enemies while mounted.
                if (isPlayerAttacker && local.IsAttached() && MasteriesSystem.Catalog.TryGetValue(MasteryId.GrandCavalier, out var gcDef)) {
                    // Counts the player's hits on hostile creatures while attached (mounted). It
                    // only needs the Grand Cavalier catalog entry, not the mastery itself. From
                    // the tenth hit on, SetSpecialFeat is called again on every further hit.
                    int gcHits = MasteryDefinition.GetCustomInt(local, "TM_GC_MountedHits") + 1;
                    local.m_customData["TM_GC_MountedHits"] = gcHits.ToString();
                    if (gcHits >= 10) gcDef.SetSpecialFeat(local, "mounted_10_hits");
                }
            }

            // -- FERAL BASTION (Defensa Feral - Victim) & DAMAGE TRACKING --
            if (__instance.IsTamed()) {
                // Progress is counted for any tamed target hit, using the catalog entry regardless
                // of whether the player holds Feral Bastion. The damage is truncated to an int
                // (12.7 adds 12) and is taken before the reduction below, so progress counts the
                // unreduced amount.
                MasteryDefinition feralDef;
                if (MasteriesSystem.Catalog.TryGetValue(MasteryId.FeralBastion, out feralDef)) {
                    // Track surviving hits taken by biome level
                    feralDef.AddProgress(local, (int)hit.GetTotalDamage());

                    // Track 2/3 star stars survived
                    if (attacker != null && attacker.GetLevel() >= 2) {
                        // Level 2 and up means a starred attacker, since level 1 has no star. Any
                        // such hit on a tamed creature sets the feat.
                        feralDef.SetSpecialFeat(local, "survive_1star");
                    }

                    // Track resistance in 3 different biomes
                    Heightmap.Biome currentBiome = EnvMan.instance != null ? EnvMan.instance.GetCurrentBiome() : Heightmap.Biome.None;
                    // The biome comes from EnvMan, so it is the environment around the player, not
                    // where the tamed creature stands. Each biome name is counted once through its
                    // own key. Example: hits in three different biomes raise the count to 3 and
                    // set the feat.
                    string fbBiomeKey = "TM_FB_Biome_" + currentBiome.ToString();
                    if (!local.m_customData.ContainsKey(fbBiomeKey)) {
                        local.m_customData[fbBiomeKey] = "true";
                        int fbBiomeCount = local.m_customData.ContainsKey("TM_FB_BiomeCount") ? int.Parse(local.m_customData["TM_FB_BiomeCount"]) : 0;
                        fbBiomeCount += 1;
                        local.m_customData["TM_FB_BiomeCount"] = fbBiomeCount.ToString();
                        if (fbBiomeCount >= 3) {
                            feralDef.SetSpecialFeat(local, "resist_3_biomes");
                        }
                    }

                    // Track boss protection
                    if (attacker != null && attacker.IsBoss()) {
                        // Any boss hit sets the first feat. Distinct bosses are counted by
                        // GameObject name, and unlike the Apex boss key this name is used as is,
                        // without removing the "(Clone)" suffix. Two distinct names set the second
                        // feat.
                        feralDef.SetSpecialFeat(local, "boss_protect_survive");
                        string bossKey = "TM_FB_Boss_" + attacker.gameObject.name;
                        if (!local.m_customData.ContainsKey(bossKey)) {
                            local.m_customData[bossKey] = "true";
                            int fbBossCount = local.m_customData.ContainsKey("TM_FB_BossCount") ? int.Parse(local.m_customData["TM_FB_BossCount"]) : 0;
                            fbBossCount += 1;
                            local.m_customData["TM_FB_BossCount"] = fbBossCount.ToString();
                            if (fbBossCount >= 2) {
                                feralDef.SetSpecialFeat(local, "boss_protect_survive_2");
                            }
                        }
                    }
                }

                // Apply damage reduction tiers defensively
                if (MasteriesSystem.HasMastery(local, MasteryId.FeralBastion))
                {
                    // Reduction by rank: Locked and Iniciado 1.0, so no cut; Veterano 0.98;
                    // Experto 0.97; Maestro 0.95; GranMaestro or higher 0.93.
                    MasteryDefinition fbDef;
                    MasteriesSystem.Catalog.TryGetValue(MasteryId.FeralBastion, out fbDef);
                    MasteryRank fbRank = fbDef != null ? fbDef.GetRank(local) : MasteryRank.Locked;

                    float resistMult = 1.0f;
                    if (fbRank == MasteryRank.Veterano) resistMult = 0.98f;
                    else if (fbRank == MasteryRank.Experto) resistMult = 0.97f;
                    else if (fbRank == MasteryRank.Maestro) resistMult = 0.95f;
                    else if (fbRank >= MasteryRank.GranMaestro) resistMult = 0.93f;

                    // Gran Maestro 15% extra DR under 30% health
                    if (fbRank >= MasteryRank.GranMaestro && (__instance.GetHealth() / __instance.GetMaxHealth()) < 0.30f)
                    {
                        // Example: at GranMaestro with health at 25% of max, the factor becomes
                        // 0.93 × 0.85 = 0.7905, so 100 slash lands as 79.05. The ratio uses health
                        // before this hit.
                        resistMult *= 0.85f;
                    }

                    // Blunt, slash, pierce, fire, frost and poison are reduced. Lightning, spirit,
                    // chop and pickaxe keep their full value.
                    hit.m_damage.m_blunt *= resistMult;
                    hit.m_damage.m_slash *= resistMult;
                    hit.m_damage.m_pierce *= resistMult;
                    hit.m_damage.m_fire *= resistMult;
                    hit.m_damage.m_frost *= resistMult;
                    hit.m_damage.m_poison *= resistMult;
                }
            }

            // -- BEAST SHAMAN: Pacto de Vida — anula el golpe letal a compañeros cercanos o al jugador --
            bool isTamedCompanionNearby = __instance != null && __instance.IsTamed() && !__instance.IsPlayer() &&
                                          Vector3.Distance(__instance.transform.position, local.transform.position) <= 30f;
            // The pact covers the local player or a tamed non-player creature within 30 m of them.
            // Other players are not included.
            bool isPlayerTargeted = __instance == local;

            if (isTamedCompanionNearby || isPlayerTargeted)
            {
                if (MasteriesSystem.HasMastery(local, MasteryId.BeastShaman))
                {
                    MasteryDefinition shDef;
                    if (MasteriesSystem.Catalog.TryGetValue(MasteryId.BeastShaman, out shDef))
                    {
                        MasteryRank shRank = shDef.GetRank(local);
                        if (shRank >= MasteryRank.Maestro)
                        {
                            // The cooldown is 600 seconds at GranMaestro or higher and 900 seconds
                            // at Maestro. Ranks below Maestro never reach this point.
                            float cooldownSec = shRank >= MasteryRank.GranMaestro ? 10f * 60f : 15f * 60f; // 10 or 15 minutes cooldown
                            float currentHp = __instance.GetHealth();
                            float incomingDmg = hit.GetTotalDamage();

                            // The lethal test compares current health with the total damage after
                            // every change above in this prefix. Example: 40 health against 45
                            // incoming gives -5, which counts as lethal; 40 against 39 does not
                            // trigger.
                            if (currentHp - incomingDmg <= 0f)
                            {
                                // The -2000 default is larger than either cooldown, so the first
                                // fatal blow always triggers.
                                float lastTriggerTime = local.m_customData.ContainsKey("TM_LastPactTime") ? float.Parse(local.m_customData["TM_LastPactTime"]) : -2000f;
                                // A single key holds the stamp for the player and for every
                                // companion, so one trigger puts the pact on cooldown for all of
                                // them. SavedClock continues across sessions, so the cooldown
                                // survives a relog.
                                if (SavedClock - lastTriggerTime >= cooldownSec)
                                {
                                    local.m_customData["TM_LastPactTime"] = SavedClock.ToString();
                                    // Marks that the pact has fired at least once; this code only
                                    // writes the flag.
                                    local.m_customData["TM_Shaman_PactTriggered"] = "true";

                                    // Nullify damage and set health to 30%
                                    hit.m_damage.m_blunt = 0f;
                                    // Every damage type listed is zeroed, so the blow deals
                                    // nothing through these fields once ApplyDamage runs.
                                    hit.m_damage.m_slash = 0f;
                                    hit.m_damage.m_pierce = 0f;
                                    hit.m_damage.m_chop = 0f;
                                    hit.m_damage.m_pickaxe = 0f;
                                    hit.m_damage.m_fire = 0f;
                                    hit.m_damage.m_frost = 0f;
                                    hit.m_damage.m_lightning = 0f;
                                    hit.m_damage.m_poison = 0f;
                                    hit.m_damage.m_spirit = 0f;

                                    // Health is set directly, not healed. Example: 200 max health
                                    // gives 60. For 20 max health 30% is 6, which the 10 floor
                                    // raises to 10; the floor wins whenever 30% of max is below
                                    // 10.
                                    float tauMaxHealth = Mathf.Max(10f, __instance.GetMaxHealth() * 0.30f);
                                    __instance.SetHealth(tauMaxHealth);

                                    // The message sits in an empty catch, so a hover-name or HUD
                                    // failure cannot undo a pact that has already been applied.
                                    try
                                    {
                                        if (ModLanguage.IsEnglish)
                                        {
                                            // The English text uses one format with "your life"
                                            // for the player; the Spanish text has a separate
                                            // sentence for each case.
                                            string name = isPlayerTargeted ? "your life" : __instance.GetHoverName();
                                            local.Message(MessageHud.MessageType.Center, $"<color=#00FFFF>The Shaman's Life Pact has saved {name} from death!</color>");
                                        }
                                        else
                                        {
                                            if (isPlayerTargeted)
                                            {
                                                local.Message(MessageHud.MessageType.Center, "<color=#00FFFF>¡El Pacto de Vida del Chamán te ha salvado de la muerte!</color>");
                                            }
                                            else
                                            {
                                                local.Message(MessageHud.MessageType.Center, $"<color=#00FFFF>¡El Pacto de Vida del Chamán ha salvado a {__instance.GetHoverName()} de la muerte!</color>");
                                            }
                                        }
                                    }
                                    catch {}
                                }
                            }
                        }
                    }
                }
            }
        }

        [HarmonyPatch(typeof(Character), "OnDeath")]
        [HarmonyPrefix]
        public static void OnDeathPrefix(Character __instance, HitData ___m_lastHit)
        {
            // Runs before Character.OnDeath for every death, including tamed creatures and
            // players. ___m_lastHit is the dying character's last hit field, supplied by Harmony.
            // The order is companion heal and Beast King, Storm Beasts, Grand Cavalier, then Apex
            // Tracker. The early return inside Apex is the last section, so it never skips the
            // others.
            if (__instance == null) return;
            Player local = Player.m_localPlayer;
            if (local == null) return;

            // Scan nearby tamed companions; Beast King heals them when an enemy dies
            bool nearbyTamedAlive = false;
            // Marks a companion present when any tamed character is within 25 m of the player. The
            // test does not check IsDead, and the same scan runs the Beast King heal.
            List<Character> chars = Character.GetAllCharacters();
            for (int i = 0; i < chars.Count; i++)
            {
                Character c = chars[i];
                if (c != null && c.IsTamed() && Vector3.Distance(c.transform.position, local.transform.position) <= 25f)
                {
                    nearbyTamedAlive = true;

                    // -- BEAST KING: Regeneración de bestias aliadas (+1/+2/+3/+4% HP desde Veterano) cada vez que muere un enemigo (máx cada 15s) --
                    if (MasteriesSystem.HasMastery(local, MasteryId.BeastKing)) {
                        // The 15 second heal cooldown shares one key for all companions. The stamp
                        // is written when the first companion is healed, so later companions in
                        // the same scan fail the check on the next pass and only one companion
                        // heals per death.
                        float bkLastHeal = local.m_customData.ContainsKey("TM_LastBKHealTime") ? float.Parse(local.m_customData["TM_LastBKHealTime"]) : -100f;
                        if (SavedClock - bkLastHeal >= 15f) {
                            MasteryDefinition bkDef;
                            MasteriesSystem.Catalog.TryGetValue(MasteryId.BeastKing, out bkDef);
                            MasteryRank bkRank = bkDef != null ? bkDef.GetRank(local) : MasteryRank.Locked;

                            // Heal by rank, as a fraction of max health: GranMaestro 4%, Maestro
                            // 3%, Experto 2%, Veterano 1%. Iniciado and Locked get 0, which writes
                            // no stamp and heals nothing. Example: a companion with 300 max health
                            // at GranMaestro heals 12.
                            float healPct = 0f;
                            if (bkRank >= MasteryRank.GranMaestro) healPct = 0.04f;
                            else if (bkRank >= MasteryRank.Maestro) healPct = 0.03f;
                            else if (bkRank >= MasteryRank.Experto) healPct = 0.02f;
                            else if (bkRank >= MasteryRank.Veterano) healPct = 0.01f;

                            if (healPct > 0f) {
                                local.m_customData["TM_LastBKHealTime"] = SavedClock.ToString();
                                float healAmt = c.GetMaxHealth() * healPct;
                                c.Heal(healAmt, true);
                            }
                        }
                    }
                }
            }

            // Track BeastKing kills
            if (nearbyTamedAlive && !__instance.IsTamed()) {
                // Counts any dying character that is not tamed while a companion is near, with no
                // check of who dealt the killing blow. Only the catalog entry is required, not the
                // equipped mastery.
                if (MasteriesSystem.Catalog.TryGetValue(MasteryId.BeastKing, out var bkDef)) {
                    bkDef.AddProgress(local, 1);

                    if (__instance.GetLevel() >= 2) {
                        // Starred kills are level 2 and up, kept in a running counter; the feat is
                        // set from the fifteenth on.
                        int count = local.m_customData.ContainsKey("TM_BK_StarKills") ? int.Parse(local.m_customData["TM_BK_StarKills"]) : 0;
                        count += 1;
                        local.m_customData["TM_BK_StarKills"] = count.ToString();
                        if (count >= 15) {
                            bkDef.SetSpecialFeat(local, "15_star_enemies");
                        }
                    }

                    // As with Feral Bastion, each biome from EnvMan is counted once per key, and
                    // the third distinct biome sets the feat.
                    Heightmap.Biome currentBiome = EnvMan.instance != null ? EnvMan.instance.GetCurrentBiome() : Heightmap.Biome.None;
                    string bkBiomeKey = "TM_BK_Biome_" + currentBiome.ToString();
                    if (!local.m_customData.ContainsKey(bkBiomeKey)) {
                        local.m_customData[bkBiomeKey] = "true";
                        int biomeCount = local.m_customData.ContainsKey("TM_BK_BiomeCount") ? int.Parse(local.m_customData["TM_BK_BiomeCount"]) : 0;
                        biomeCount += 1;
                        local.m_customData["TM_BK_BiomeCount"] = biomeCount.ToString();
                        if (biomeCount >= 3) {
                            bkDef.SetSpecialFeat(local, "3_biomes");
                        }
                    }

                    // Any boss death near a companion sets the first feat. Distinct boss
                    // GameObject names are counted separately, and the third name sets the later
                    // feat.
                    if (__instance.IsBoss()) {
                        bkDef.SetSpecialFeat(local, "boss_survival_1");
                        string bossKey = "TM_BK_Boss_" + __instance.gameObject.name;
                        if (!local.m_customData.ContainsKey(bossKey)) {
                            local.m_customData[bossKey] = "true";
                            int bossCount = local.m_customData.ContainsKey("TM_BK_BossCount") ? int.Parse(local.m_customData["TM_BK_BossCount"]) : 0;
                            bossCount += 1;
                            local.m_customData["TM_BK_BossCount"] = bossCount.ToString();
                            if (bossCount >= 3) {
                                bkDef.SetSpecialFeat(local, "boss_survival_3");
                            }
                        }
                    }
                }
            }

            // Track StormBeasts kills in storm/rain
            if (nearbyTamedAlive && !__instance.IsTamed())
            {
                // Freezing or wet environments count as storm or rain. Kills in other weather add
                // no Storm Beasts progress.
                bool isStormOrRain = (EnvMan.instance != null && (EnvMan.IsFreezing() || EnvMan.IsWet()));
                if (isStormOrRain && MasteriesSystem.Catalog.TryGetValue(MasteryId.StormBeasts, out var sbDef)) {
                    sbDef.AddProgress(local, 1);

                    // Each weather kind counts once. Advanced (1★+) foes and bosses killed in it
                    // give the later feats.
                    string sbWeatherKey = "TM_SB_Weather_" + (EnvMan.instance.GetCurrentEnvironment() != null ? EnvMan.instance.GetCurrentEnvironment().m_name : "");
                    // The weather key is the current environment's name, or an empty suffix when
                    // there is none. Each name is counted once, and the second distinct weather
                    // sets the feat.
                    if (!local.m_customData.ContainsKey(sbWeatherKey)) {
                        local.m_customData[sbWeatherKey] = "true";
                        int weatherCount = MasteryDefinition.GetCustomInt(local, "TM_SB_WeatherCount") + 1;
                        local.m_customData["TM_SB_WeatherCount"] = weatherCount.ToString();
                        if (weatherCount >= 2) sbDef.SetSpecialFeat(local, "weather_2_types");
                    }
                    // Starred (level 2 and up) and boss kills in this weather set their feats
                    // directly, with no counter.
                    if (__instance.GetLevel() >= 2) sbDef.SetSpecialFeat(local, "storm_danger_kills");
                    if (__instance.IsBoss()) sbDef.SetSpecialFeat(local, "storm_boss_feat");
                }
            }

            // Track GrandCavalier kills landed by the player while mounted
            Character gcKiller = ___m_lastHit != null ? ___m_lastHit.GetAttacker() : null;
            // The killer must be the character on the game's last hit, must be the local player,
            // and must be mounted at the moment of death. Only the catalog entry is needed.
            if (gcKiller == local && local.IsAttached() && !__instance.IsTamed() && MasteriesSystem.Catalog.TryGetValue(MasteryId.GrandCavalier, out var gcDef)) {
                int gcKills = MasteryDefinition.GetCustomInt(local, "TM_GC_MountedKills") + 1;
                local.m_customData["TM_GC_MountedKills"] = gcKills.ToString();
                if (gcKills >= 10) gcDef.SetSpecialFeat(local, "mounted_10_kills");
                // Elite means level 3 or higher, as for taming.
                if (__instance.GetLevel() >= 3) gcDef.SetSpecialFeat(local, "mounted_elite_kill");
                // Each of these is a one-off feat set directly, with no counter.
                if (__instance.IsBoss()) gcDef.SetSpecialFeat(local, "mounted_boss_kill");
            }

            // -- APEX TRACKER PROGRESION --
            if (!__instance.IsTamed() && !__instance.IsPlayer())
            {
                // An id of ZDOID.None skips both the duplicate check and the record lookup; only
                // the last-hit fallback can still credit it.
                ZDOID id = __instance.GetZDOID();
                // The return ends the whole prefix, but every other tracking section has already
                // run above.
                if (id != ZDOID.None && processedApexDeaths.Contains(id)) return;
                
                HitRecord record = null;
                bool apexTriggered = false;
                bool isRangedKill = false;
                bool isSneakKill = false;

                // Check damage dictionary first
                if (id != ZDOID.None && lastEnemyHits.TryGetValue(id, out record))
                {
                    // The record path credits the kill only if the player was the last recorded
                    // hitter within 10 seconds and that hit was ranged or sneak. Example: an arrow
                    // at t=100 and death at t=108 is credited; death at t=111 is not. The record
                    // is removed either way.
                    bool hitIsPlayer = (record.Attacker == local) || (record.AttackerZDOID != ZDOID.None && record.AttackerZDOID == local.GetZDOID());
                    if (hitIsPlayer && (Time.time - record.Time <= 10.0f))
                    {
                        if (record.IsRanged || record.IsSneak)
                        {
                            apexTriggered = true;
                            isRangedKill = record.IsRanged;
                            isSneakKill = record.IsSneak;
                        }
                    }
                    lastEnemyHits.Remove(id);
                }

                // Fallback to vanilla m_lastHit
                if (!apexTriggered && ___m_lastHit != null)
                {
                    // The fallback applies the same player, ranged and sneak tests to the game's
                    // own last hit. Here the held weapon and sneaking state are read at death time
                    // instead of at hit time.
                    HitData lastHit = ___m_lastHit;
                    Character attacker = lastHit.GetAttacker();
                    bool isPlayerAttacker = (attacker == local) || (lastHit.m_attacker != ZDOID.None && lastHit.m_attacker == local.GetZDOID());

                    if (isPlayerAttacker)
                    {
                        bool isRanged = lastHit.m_ranged || lastHit.m_skill == Skills.SkillType.Bows || lastHit.m_skill == Skills.SkillType.Crossbows;
                        if (!isRanged && local.GetCurrentWeapon() != null && local.GetCurrentWeapon().m_shared != null) {
                            var skill = local.GetCurrentWeapon().m_shared.m_skillType;
                            var itemType = local.GetCurrentWeapon().m_shared.m_itemType;
                            if (skill == Skills.SkillType.Bows || skill == Skills.SkillType.Crossbows || itemType == ItemDrop.ItemData.ItemType.Bow) {
                                isRanged = true;
                            }
                        }

                        bool isSneak = lastHit.m_backstabBonus > 1f || local.IsSneaking();

                        if (isRanged || isSneak)
                        {
                            apexTriggered = true;
                            isRangedKill = isRanged;
                            isSneakKill = isSneak;
                        }
                    }
                }

                if (apexTriggered)
                {
                    // Prevent double execution for boss death stat hooks
                    if (id != ZDOID.None) {
                        // Only credited deaths with a real id are stored. The clear happens before
                        // the add, so the set holds at most 301 ids before it is emptied.
                        if (processedApexDeaths.Count > 300) processedApexDeaths.Clear();
                        processedApexDeaths.Add(id);
                    }

                    if (MasteriesSystem.Catalog.TryGetValue(MasteryId.ApexTracker, out var apexDef))
                    {
                        // One progress point per credited kill. Ranged kills also advance their
                        // own counter, which sets the projectile feat from the fifteenth.
                        apexDef.AddProgress(local, 1);

                        if (isRangedKill) {
                            int pCount = local.m_customData.ContainsKey("TM_Apex_ProjectileKills") ? int.Parse(local.m_customData["TM_Apex_ProjectileKills"]) : 0;
                            pCount += 1;
                            local.m_customData["TM_Apex_ProjectileKills"] = pCount.ToString();
                            if (pCount >= 15) {
                                apexDef.SetSpecialFeat(local, "apex_15_projectiles");
                            }
                        }

                        // Starred credited kills (level 2 and up) feed a separate counter, which
                        // sets its feat from the twentieth.
                        if (__instance.GetLevel() >= 2) {
                            int sCount = local.m_customData.ContainsKey("TM_Apex_StarKills") ? int.Parse(local.m_customData["TM_Apex_StarKills"]) : 0;
                            sCount += 1;
                            local.m_customData["TM_Apex_StarKills"] = sCount.ToString();
                            if (sCount >= 20) {
                                apexDef.SetSpecialFeat(local, "apex_20_stars");
                            }
                        }

                        // Each biome from EnvMan is counted once, and the third distinct biome
                        // sets the Apex biome feat.
                        Heightmap.Biome curBComp = EnvMan.instance != null ? EnvMan.instance.GetCurrentBiome() : Heightmap.Biome.None;
                        string biomeKey = "TM_Apex_Biome_" + curBComp.ToString();
                        if (!local.m_customData.ContainsKey(biomeKey)) {
                            local.m_customData[biomeKey] = "true";
                            int bCount = local.m_customData.ContainsKey("TM_Apex_BiomeCount") ? int.Parse(local.m_customData["TM_Apex_BiomeCount"]) : 0;
                            bCount += 1;
                            local.m_customData["TM_Apex_BiomeCount"] = bCount.ToString();
                            if (bCount >= 3) {
                                apexDef.SetSpecialFeat(local, "apex_3_biomes");
                            }
                        }

                        // Boss contribution assistance for Gran Maestro
                        if (__instance.IsBoss() && bossTrackers.TryGetValue(id, out var tracker)) {
                            // The denominator is the larger of max health and recorded damage, and
                            // at least 1, so damage beyond the health bar lowers the player's
                            // share. Example: max 5000, recorded 6000, ranged player damage 1300
                            // gives 1300/6000 ≈ 0.217, which passes the 0.20 bar. The last ranged
                            // hit must also be within 60 s, with a companion alive within 40 m.
                            float totalRecThreshold = Mathf.Max(1.0f, Mathf.Max(__instance.GetMaxHealth(), tracker.TotalDamage));
                            float propRanged = tracker.PlayerRangedDamage / totalRecThreshold;
                            if (propRanged >= 0.20f && (Time.time - tracker.LastPlayerHitTime <= 60f) && HasSurvivingCompanion(local, 40f)) {
                                // Removing "(Clone)" lets spawned copies of the same boss share
                                // one key, so each boss species counts once. The first distinct
                                // boss sets the first feat and the second sets the next.
                                string cleanBossName = __instance.gameObject.name.Replace("(Clone)", "");
                                string bKey = "TM_Apex_Boss_" + cleanBossName;
                                if (!local.m_customData.ContainsKey(bKey)) {
                                    local.m_customData[bKey] = "true";
                                    int bbCount = local.m_customData.ContainsKey("TM_Apex_BossCount") ? int.Parse(local.m_customData["TM_Apex_BossCount"]) : 0;
                                    bbCount += 1;
                                    local.m_customData["TM_Apex_BossCount"] = bbCount.ToString();
                                    if (bbCount >= 1) {
                                        apexDef.SetSpecialFeat(local, "apex_boss_ranged_1");
                                    }
                                    if (bbCount >= 2) {
                                        apexDef.SetSpecialFeat(local, "apex_boss_ranged_2");
                                    }
                                }
                            }
                            // The entry is removed whether or not the share, time and companion
                            // conditions passed.
                            bossTrackers.Remove(id);
                        }

                        // Coordinated Hunt
                        if (__instance.GetLevel() >= 3 || __instance.IsBoss()) {
                            // Elite (level 3 and up) or boss kills credited to Apex count as a
                            // coordinated hunt when a companion is alive within 30 m of the
                            // player.
                            if (HasSurvivingCompanion(local, 30f)) {
                                local.m_customData["TM_Apex_CoordinatedHunt"] = "true";
                                apexDef.SetSpecialFeat(local, "apex_coordinated_hunt");
                            }
                        }

                        // The rank check runs after all progress and feats for this kill, so a
                        // rank-up reflects it immediately. The log's 75 and 15 are fixed numbers
                        // in the text only.
                        apexDef.CheckRankUp(local);
                        MasteriesSystem.Log.LogInfo($"[TameMate Apex] Baja registrada: foe={(__instance.gameObject != null ? __instance.gameObject.name : "unknown")}, nivel={__instance.GetLevel()}, proyectil={isRangedKill}, sigilo={isSneakKill}, progreso={apexDef.GetProgress(local)}/75, remates_proyectil={MasteryDefinition.GetCustomInt(local, "TM_Apex_ProjectileKills")}/15");
                    }
                }
            }
        }

        // --- 2. STORM BEASTS STAGGER IMMUNITY PATCH (v0.7.2) --- //

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "AddStaggerDamage")]
        public static bool AddStaggerDamagePrefix(Character __instance)
        {
            // Returning false skips AddStaggerDamage, so no stagger builds up. This applies to
            // every tamed creature, not only the player's, as soon as the local player holds Storm
            // Beasts at any rank.
            if (__instance == null || !__instance.IsTamed()) return true;
            Player local = Player.m_localPlayer;
            
            // StormBeasts: Immune to staggering
            if (local != null) {
                bool hasStormBeasts = MasteriesSystem.HasMastery(local, MasteryId.StormBeasts);
                if (hasStormBeasts) {
                    return false; // Block stagger
                }
            }
            return true;
        }

        // --- 3. GRAND CAVALIER & APEX TRACKER PASIVAS --- //

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "UseStamina")]
        public static void PlayerUseStaminaPrefix(Player __instance, ref float v)
        {
            // Only the local player, and only while attached (mounted), gets the reduction.
            if (__instance == null || __instance != Player.m_localPlayer) return;

            // Grand Cavalier is only active while mounted
            if (__instance.IsAttached())
            {
                // Grand Cavalier: Reduce stamina costs
                if (MasteriesSystem.HasMastery(__instance, MasteryId.GrandCavalier)) {
                    MasteryDefinition gcDef;
                    MasteriesSystem.Catalog.TryGetValue(MasteryId.GrandCavalier, out gcDef);
                    MasteryRank gcRank = gcDef != null ? gcDef.GetRank(__instance) : MasteryRank.Locked;
                    // Cost factor by rank: Locked and Iniciado 0.95, Veterano 0.90, Experto 0.85,
                    // Maestro 0.80, GranMaestro or higher 0.75. Example: a 20 stamina cost at
                    // Experto becomes 17.
                    float reduction = 0.95f;
                    if (gcRank == MasteryRank.Veterano) reduction = 0.90f;
                    else if (gcRank == MasteryRank.Experto) reduction = 0.85f;
                    else if (gcRank == MasteryRank.Maestro) reduction = 0.80f;
                    else if (gcRank >= MasteryRank.GranMaestro) reduction = 0.75f;

                    v *= reduction;
                }
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "IsEncumbered")]
        public static void IsEncumberedPostfix(Player __instance, ref bool __result)
        {
            // From Experto up, a mounted local player is never encumbered whatever the carried
            // weight. Lower ranks keep the original result.
            if (__instance == null || __instance != Player.m_localPlayer) return;

            if (__instance.IsAttached() && MasteriesSystem.HasMastery(__instance, MasteryId.GrandCavalier))
            {
                MasteryDefinition gcDef;
                MasteriesSystem.Catalog.TryGetValue(MasteryId.GrandCavalier, out gcDef);
                MasteryRank gcRank = gcDef != null ? gcDef.GetRank(__instance) : MasteryRank.Locked;
                if (gcRank >= MasteryRank.Experto) {
                    __result = false; // Prevent sprint penalty while carrying heavy stuff mounted!
                }
            }
        }

        [HarmonyPatch(typeof(Tameable), "DecreaseRemainingTime")]
        [HarmonyPrefix]
        public static void DecreaseRemainingTimePrefix(Tameable __instance, ref float time)
        {
            // Scales the amount taken off the taming timer for every Tameable in the world,
            // regardless of distance to the player.
            Player local = Player.m_localPlayer;
            if (local != null) {
                // MasterTamer: Taming progresses 3% faster base, up to 12% at Gran Maestro
                if (MasteriesSystem.HasMastery(local, MasteryId.MasterTamer)) {
                    MasteryDefinition mtDef;
                    MasteriesSystem.Catalog.TryGetValue(MasteryId.MasterTamer, out mtDef);
                    MasteryRank mtRank = mtDef != null ? mtDef.GetRank(local) : MasteryRank.Locked;

                    // Factor by rank: 1.03 base, then 1.05, 1.07, 1.10 and 1.12. Example: at
                    // Maestro a 1 second tick removes 1.10 seconds, so a tame finishes in about
                    // 91% of the usual time (1/1.10).
                    float mult = 1.03f;
                    if (mtRank == MasteryRank.Veterano) mult = 1.05f;
                    else if (mtRank == MasteryRank.Experto) mult = 1.07f;
                    else if (mtRank == MasteryRank.Maestro) mult = 1.10f;
                    else if (mtRank >= MasteryRank.GranMaestro) mult = 1.12f;

                    time *= mult;
                }
            }
        }

        // --- 4. MASTER TAMER TIER HANDLER INHERITANCE (v0.7.1) --- //
        [HarmonyPatch(typeof(Tameable), "Tame")]
        [HarmonyPostfix]
        public static void TameableTamePostfix(Tameable __instance)
        {
            // The character and the local player are passed on as they are, even if either is
            // null; RegisterTamedCreature handles those cases.
            if (__instance == null) return;
            // Register the freshly tamed creature for mastery tracking
            var character = __instance.GetComponent<Character>();
            MasteriesSystem.RegisterTamedCreature(character, Player.m_localPlayer);
        }

        // ==============================================================
        // GLOBAL FEEDING TRACKER FOR BEAST SHAMAN MASTERY PROGRESSION (v0.7.13)
        // ==============================================================
        [HarmonyPatch(typeof(Tameable), "OnConsumedItem")]
        [HarmonyPostfix]
        public static void TameableOnConsumedItemPostfix(Tameable __instance, ItemDrop item)
        {
            // Feeding counts only for a tamed creature within 25 m of the local player.
            if (__instance == null) return;
            Player local = Player.m_localPlayer;
            if (local == null) return;

            Character character = __instance.GetComponent<Character>();
            if (character != null && character.IsTamed() && Vector3.Distance(__instance.transform.position, local.transform.position) <= 25f)
            {
                // Each creature has its own 8 second cooldown, keyed by its ZDOID text, so feeding
                // two different companions back to back gives 2 points. These keys build up in the
                // player's custom data, one per fed creature.
                string cooldownKey = "TM_LastFed_" + character.GetZDOID().ToString();
                float lastFeedTime = local.m_customData.ContainsKey(cooldownKey) ? float.Parse(local.m_customData[cooldownKey]) : -100f;
                if (SavedClock - lastFeedTime >= 8f)
                {
                    local.m_customData[cooldownKey] = SavedClock.ToString();
                    if (MasteriesSystem.Catalog.TryGetValue(MasteryId.BeastShaman, out var shamanDef))
                    {
                        shamanDef.AddProgress(local, 1);
                    }
                }
            }
        }

        // ==============================================================
        // LOGIN COHERENCE VALIDATION (v0.7.1)
        // ==============================================================
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        public static void PlayerOnSpawnedPostfix(Player __instance)
        {
            // Runs only for the local player's own spawn; other players' spawns are ignored.
            if (__instance != null && __instance == Player.m_localPlayer)
            {
                MasteriesSystem.ValidatePlayerCoherence(__instance);
            }
        }

        // ==============================================================
        // ALPHA BLOODLINE: Greater fertility, chance to spawn bonus level-up offspring (v0.7.14)
        // ==============================================================
        [HarmonyPatch(typeof(Procreation), "Procreate")]
        [HarmonyPostfix]
        public static void ProcreatePostfix(Procreation __instance)
        {
            // Runs after every Procreate call, but only matters for a tamed parent within 30 m of
            // the local player.
            Player local = Player.m_localPlayer;
            if (local == null || __instance == null) return;

            Character parent = __instance.GetComponent<Character>();
            if (parent == null || !parent.IsTamed()) return;

            // Check proximity (30m)
            if (Vector3.Distance(__instance.transform.position, local.transform.position) > 30f) return;

            // Check if local player owns the parent (or has Master Tamer progress)
            bool ownershipMatch = false;
            // The parent qualifies if this client owns its network object or the player has any
            // Master Tamer progress; without either, the patch stops here.
            ZNetView nView = parent.GetComponent<ZNetView>();
            if (nView != null && nView.IsValid() && nView.IsOwner()) {
                ownershipMatch = true;
            }
            
            MasteryDefinition cabalgatusDef;
            MasteriesSystem.Catalog.TryGetValue(MasteryId.MasterTamer, out cabalgatusDef);
            int cabLvl = cabalgatusDef != null ? cabalgatusDef.GetProgress(local) : 0;
            
            if (!ownershipMatch && cabLvl == 0) return;

            // Mejora exclusiva a crías confirmadas: debe ser la cría receptiva actual.
            List<Character> newlySpawned = PriorityFixesIntegration.GetConfirmedNewbornsForCurrentProcreate(__instance);
            if (newlySpawned == null || newlySpawned.Count == 0) return;

            // Increment progression count for Maestro rank progress
            if (MasteriesSystem.Catalog.TryGetValue(MasteryId.AlphaBloodline, out var alphaDef))
            {
                // One point per procreation event, however many newborns it produced.
                alphaDef.AddProgress(local, 1);

                // Each bred species counts once; a newborn with 2 stars (level 3) is the lineage feat.
                string abSpeciesKey = "TM_AB_Species_" + global::Utils.GetPrefabName(parent.gameObject).Replace("(Clone)", "");
                // The species key is the parent's prefab name without "(Clone)". Each species
                // counts once; the second sets one feat and the third another.
                if (!local.m_customData.ContainsKey(abSpeciesKey)) {
                    local.m_customData[abSpeciesKey] = "true";
                    int speciesCount = MasteryDefinition.GetCustomInt(local, "TM_AB_SpeciesCount") + 1;
                    local.m_customData["TM_AB_SpeciesCount"] = speciesCount.ToString();
                    if (speciesCount >= 2) alphaDef.SetSpecialFeat(local, "breed_2_species");
                    if (speciesCount >= 3) alphaDef.SetSpecialFeat(local, "breed_3_species");
                }
                // Any confirmed newborn at level 3 or above sets the lineage feat.
                if (newlySpawned.Exists(b => b != null && b.GetLevel() >= 3)) alphaDef.SetSpecialFeat(local, "breed_2star_lineage");
            }

            // The level bonus needs the mastery itself, not just the catalog entry.
            if (MasteriesSystem.HasMastery(local, MasteryId.AlphaBloodline))
            {
                for (int i = 0; i < newlySpawned.Count; i++)
                {
                    Character baby = newlySpawned[i];
                    if (baby != null && baby != parent && !baby.IsDead() && baby.GetLevel() < 3)
                    {
                        // Each newborn below level 3 gets a 50% roll, and the loop stops at the
                        // first success, so at most one newborn is promoted. Example: with two
                        // newborns, a first roll of 0.7 fails and a second of 0.3 raises that
                        // newborn from level 1 to 2.
                        if (UnityEngine.Random.value < 0.50f)
                        {
                            int bonusLvl = baby.GetLevel() + 1;
                            baby.SetLevel(bonusLvl);
                            return; // Promote first discovered confirmed newborn
                        }
                    }
                }
            }
        }

        #region Apex Tracker Stealth Buffs
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "GetStealthFactor")]
        public static void PlayerGetStealthFactorPostfix(Player __instance, ref float __result)
        {
            // Applies only to the local player's stealth factor.
            if (__instance == null || __instance != Player.m_localPlayer) return;

            // APEX TRACKER: Mejora del 3% al 15% de sigilo global
            if (MasteriesSystem.HasMastery(__instance, MasteryId.ApexTracker))
            {
                if (MasteriesSystem.Catalog.TryGetValue(MasteryId.ApexTracker, out var apexDef))
                {
                    MasteryRank apRank = apexDef.GetRank(__instance);
                    // Stealth bonus by rank: Iniciado 3%, Veterano 5%, Experto 8%, Maestro 10%,
                    // GranMaestro 15%. Locked gives 0 and changes nothing.
                    float bonusStealth = 0f;
                    if (apRank >= MasteryRank.GranMaestro) bonusStealth = 0.15f; // 15% Gran Maestro
                    else if (apRank >= MasteryRank.Maestro) bonusStealth = 0.10f; // 10% Maestro
                    else if (apRank >= MasteryRank.Experto) bonusStealth = 0.08f; // 8% Experto
                    else if (apRank >= MasteryRank.Veterano) bonusStealth = 0.05f; // 5% Veterano
                    else if (apRank >= MasteryRank.Iniciado) bonusStealth = 0.03f; // 3% Iniciado

                    // Example: a factor of 0.6 at Experto becomes 0.6 × 0.92 = 0.552. The clamp
                    // keeps the result within 0 to 1.
                    if (bonusStealth > 0f)
                    {
                        // Reducimos el factor de detección multiplicativamente
                        __result = Mathf.Clamp01(__result * (1.0f - bonusStealth));
                    }
                }
            }
        }
        #endregion

        #region Apex Tracker Noise Buffs
        [HarmonyPatch(typeof(Character), "GetNoiseRange")]
        [HarmonyPostfix]
        public static void CharacterGetNoiseRangePostfix(Character __instance, ref float __result)
        {
            // The cast leaves non-player characters out, and the comparison limits the change to
            // the local player.
            Player pChar = __instance as Player;
            if (pChar == null || pChar != Player.m_localPlayer) return;

            // APEX TRACKER: Reducción de ruido/pisadas en el jugador (hasta 15% de reducción)
            if (MasteriesSystem.HasMastery(pChar, MasteryId.ApexTracker))
            {
                if (MasteriesSystem.Catalog.TryGetValue(MasteryId.ApexTracker, out var apexDef))
                {
                    MasteryRank apRank = apexDef.GetRank(pChar);
                    // Same rank table as stealth, but the noise range is not clamped. Example: 20
                    // m at GranMaestro becomes 17 m.
                    float noiseFactor = 0f;
                    if (apRank >= MasteryRank.GranMaestro) noiseFactor = 0.15f;
                    else if (apRank >= MasteryRank.Maestro) noiseFactor = 0.10f;
                    else if (apRank >= MasteryRank.Experto) noiseFactor = 0.08f;
                    else if (apRank >= MasteryRank.Veterano) noiseFactor = 0.05f;
                    else if (apRank >= MasteryRank.Iniciado) noiseFactor = 0.03f;

                    if (noiseFactor > 0f)
                    {
                        __result *= (1.0f - noiseFactor);
                    }
                }
            }
        }
        #endregion

        #region Beast Shaman Speed & Ration Bonus
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "GetRunSpeedFactor")]
        public static void CharacterGetRunSpeedFactorPostfix(Character __instance, ref float __result)
        {
            // A tamed non-player creature within 25 m of the local player runs 5% faster once the
            // player's Beast Shaman reaches Veterano. The jog patch below uses the same
            // conditions.
            if (__instance == null || !__instance.IsTamed() || __instance.IsPlayer()) return;
            Player local = Player.m_localPlayer;
            if (local != null && MasteriesSystem.HasMastery(local, MasteryId.BeastShaman) && 
                Vector3.Distance(__instance.transform.position, local.transform.position) <= 25f)
            {
                if (MasteriesSystem.Catalog.TryGetValue(MasteryId.BeastShaman, out var shamanDef))
                {
                    if (shamanDef.GetRank(local) >= MasteryRank.Veterano)
                    {
                        __result *= 1.05f; // 5% Run Speed bonus for tamed beasts
                    }
                }
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "GetJogSpeedFactor")]
        public static void CharacterGetJogSpeedFactorPostfix(Character __instance, ref float __result)
        {
            // Same conditions and 5% factor as the run speed patch above, applied to jogging.
            if (__instance == null || !__instance.IsTamed() || __instance.IsPlayer()) return;
            Player local = Player.m_localPlayer;
            if (local != null && MasteriesSystem.HasMastery(local, MasteryId.BeastShaman) && 
                Vector3.Distance(__instance.transform.position, local.transform.position) <= 25f)
            {
                if (MasteriesSystem.Catalog.TryGetValue(MasteryId.BeastShaman, out var shamanDef))
                {
                    if (shamanDef.GetRank(local) >= MasteryRank.Veterano)
                    {
                        __result *= 1.05f; // 5% Jog Speed bonus for tamed beasts
                    }
                }
            }
        }

        [HarmonyPatch(typeof(ItemStand), "GetHoverText")]
        [HarmonyPostfix]
        public static void ItemStandGetHoverTextPostfix(ItemStand __instance, ref string __result)
        {
            // The hint is shown only when the player holds Beast Shaman.
            Player local = Player.m_localPlayer;
            if (local == null || !MasteriesSystem.HasMastery(local, MasteryId.BeastShaman)) return;

            if (MasteriesSystem.Catalog.TryGetValue(MasteryId.BeastShaman, out var shamanDef))
            {
                MasteryRank current = shamanDef.GetRank(local);
                if (current < MasteryRank.GranMaestro)
                {
                    // The rank is an ordered enum, so +1 gives the next rank. The hint appears
                    // when that next rank is Veterano through Maestro, which means current ranks
                    // Iniciado to Experto.
                    MasteryRank next = current + 1;
                    if (next >= MasteryRank.Veterano && next <= MasteryRank.Maestro)
                    {
                        __result += "\n<color=#FFD700>[Shift + E] Realizar Ritual Chamánico</color>";
                    }
                }
            }
        }

        [HarmonyPatch(typeof(ItemStand), "Interact")]
        [HarmonyPrefix]
        public static bool ItemStandInteractPrefix(ItemStand __instance, Humanoid user, bool hold, bool alt)
        {
            // Only the local player's interaction with the stand is handled; anyone else falls
            // through to the stand's normal behaviour.
            Player userPlayer = user as Player;
            if (userPlayer == null || userPlayer != Player.m_localPlayer) return true;

            // Either Shift key turns the interaction into a ritual attempt.
            bool isShiftDown = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            if (isShiftDown)
            {
                if (MasteriesSystem.HasMastery(userPlayer, MasteryId.BeastShaman) && MasteriesSystem.Catalog.TryGetValue(MasteryId.BeastShaman, out var shamanDef))
                {
                    MasteryRank current = shamanDef.GetRank(userPlayer);
                    // Unlike the hover hint, every rank below GranMaestro reaches the ritual call;
                    // TryPerformShamanRitual decides the outcome.
                    if (current < MasteryRank.GranMaestro)
                    {
                        MasteryRank next = current + 1;
                        string resultMsg;
                        bool success = MasteriesSystem.TryPerformShamanRitual(userPlayer, next, out resultMsg);
                        // Success shows in the screen centre and failure in the top-left.
                        // Returning false skips the stand's own interaction in both cases.
                        userPlayer.Message(success ? MessageHud.MessageType.Center : MessageHud.MessageType.TopLeft, resultMsg);
                        return false; // Intercept native loot when shifting for progression ritual
                    }
                }
            }
            return true;
        }

        #endregion

        [HarmonyPrefix]
        [HarmonyPatch(typeof(MessageHud), "ShowMessage")]
        public static void MessageHudShowMessagePrefix(ref string text)
        {
            // Runs before every HUD message but only edits the TameMate welcome text, matched in
            // either language without regard to case.
            if (text == null) return;

            if (text.IndexOf("Bienvenido a TameMate", System.StringComparison.OrdinalIgnoreCase) >= 0 || 
                text.IndexOf("Welcome to TameMate", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Each older version label becomes the current one. Replace is exact, so text
                // without these labels is left as it is.
                text = text.Replace("0.7.45", "0.8.5")
                           .Replace("0.7.0", "0.8.5")
                           .Replace("0.7.33", "0.8.5")
                           .Replace("0.7.39", "0.8.5")
                           .Replace("0.7.44", "0.8.5")
                           .Replace("0.7.56", "0.8.5");

                // The hotkey sentence is swapped only when F10 is not mentioned yet, so a message
                // that already lists the hotkeys is not changed twice. Only these exact phrases
                // are replaced.
                if (text.IndexOf("F10", System.StringComparison.OrdinalIgnoreCase) < 0)
                {
                    text = text.Replace("para seleccionar tu Dificultad Global o consultar la Guía del Códice.", 
                                        "para Dificultad, <color=#55FF88>[F10]</color> para Arquetipos RPG o <color=#55FF88>[F7]</color> para Maestrías.")
                               .Replace("to select your Global Difficulty or consult the Codex Guide.", 
                                        "for Difficulty, <color=#55FF88>[F10]</color> for RPG Archetypes or <color=#55FF88>[F7]</color> for Masteries.");
                }
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Localization), "Localize", new System.Type[] { typeof(string) })]
        public static void LocalizationLocalizePostfix(ref string __result)
        {
            // Only results mentioning the old TameMate label in either capitalisation are touched.
            // The matching is case-insensitive but Replace is exact, so only the spellings listed
            // below change.
            if (__result == null) return;
            if (__result.IndexOf("TameMate 0.7.", System.StringComparison.OrdinalIgnoreCase) >= 0 || 
                __result.IndexOf("TAMEMATE 0.7.", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                __result = __result.Replace("TameMate 0.7.45", "TameMate 0.8.5")
                                   .Replace("TameMate 0.7.0", "TameMate 0.8.5")
                                   .Replace("TameMate 0.7.33", "TameMate 0.8.5")
                                   .Replace("TameMate 0.7.39", "TameMate 0.8.5")
                                   .Replace("TAMEMATE 0.7.0", "TAMEMATE 0.8.5")
                                   .Replace("TAMEMATE 0.7.39", "TAMEMATE 0.8.5")
                                   .Replace("TAMEMATE 0.7.45", "TAMEMATE 0.8.5");
            }
        }

        [HarmonyPatch(typeof(ModLanguage), "Text")]
        [HarmonyPostfix]
        public static void ModLanguageTextPostfix(ref string __result)
        {
            // Every string from ModLanguage.Text passes through here. Each older version label
            // found is rewritten to the current one, one check at a time.
            if (__result == null) return;
            if (__result.IndexOf("0.7.45", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                __result = __result.Replace("0.7.45", "0.8.5");
            }
            if (__result.IndexOf("0.7.39", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                __result = __result.Replace("0.7.39", "0.8.5");
            }
            if (__result.IndexOf("0.7.0", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                __result = __result.Replace("0.7.0", "0.8.5");
            }
            if (__result.IndexOf("0.7.33", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                __result = __result.Replace("0.7.33", "0.8.5");
            }
            if (__result.IndexOf("v0.7.45", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                __result = __result.Replace("v0.7.45", "v0.8.5");
            }
            if (__result.IndexOf("v0.6.8", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                __result = __result.Replace("v0.6.8", "v0.8.5");
            }
            if (__result.IndexOf("v0.5.9", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                __result = __result.Replace("v0.5.9", "v0.8.5");
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(TameMateGuidebook), "get_FullGuideSpanishText")]
        public static void GuidebookFullSpanishTextPostfix(ref string __result)
        {
            // The full Spanish guide text gets the old version label replaced after the getter
            // builds it.
            if (__result == null) return;
            __result = __result.Replace("0.7.45", "0.8.5").Replace("v0.7.45", "v0.8.5");
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(TameMateGuidebook), "get_FullGuideEnglishText")]
        public static void GuidebookFullEnglishTextPostfix(ref string __result)
        {
            // The English guide getter gets the same replacement.
            if (__result == null) return;
            __result = __result.Replace("0.7.45", "0.8.5").Replace("v0.7.45", "v0.8.5");
        }

        public static void RavenAdviceTriggerAdvicePrefix(ref string key, ref string topic, ref string text, ref string label)
        {
            // Fires for the welcome key, or for any topic mentioning the old label. The topic and
            // text are then replaced with the mod's welcome card in the language ModLanguage
            // currently selects.
            if (key == "tamemate_welcome" || (topic != null && topic.IndexOf("0.7.45", System.StringComparison.OrdinalIgnoreCase) >= 0))
            {
                bool isEs = !ModLanguage.IsEnglish;
                topic = isEs ? "<color=#FFD700>⚔ TameMate 0.8.4 · Community Hotfix & Cataclysm Integration</color>" : "<color=#FFD700>⚔ TameMate 0.8.4 · Community Hotfix & Cataclysm Integration</color>";
                text = isEs 
                    ? "¡Saludos, noble guerrero! Has despertado bajo el manto de Odín con el don de vincularte con las bestias del décimo mundo.\n\n" +
                      "• Pulsa <color=#55FF88>[F11]</color> en cualquier momento para ajustar la <color=#FFD700>Dificultad Personalizada</color> (Fácil, Normal, Difícil, Supreme), consultar la Guía del Códice y calibrar estrellas SLS.\n" +
                      "• Pulsa <color=#55FF88>[F10]</color> para abrir el <color=#FFD700>Códice del Personaje</color> (Adaptive RPG Archetypes) e inspeccionar tu afinidad, especializaciones híbridas y desglose de combate.\n" +
                      "• Pulsa <color=#55FF88>[F7]</color> para acceder al <color=#FFD700>Códice de Maestrías Nórdicas</color>, equipar sendas rúnicas y realizar rituales chamánicos.\n" +
                      "• Rueda <color=#55FF88>[U]</color>: tus compañeros en postura <color=#55FF88>Defensiva</color> escoltan en cuña sin estorbar y solo atacan si tú o ellos son agredidos, o si tú golpeas a un enemigo.\n" +
                      "• <color=#55FF88>[F9]</color>: rescata compañeros caídos en tu tumba con protección divina.\n\n" +
                      "• Consagra pasivas con trofeos: consulta Jefes en F11. El trofeo oceánico se usa desde inventario."
                    : "Greetings, noble warrior! You have awoken under Odin's mantle with the gift of bonding with the beasts of the tenth realm.\n\n" +
                      "• Press <color=#55FF88>[F11]</color> at any time to adjust <color=#FFD700>Custom Difficulty</color> (Easy, Normal, Hard, Supreme), browse the Codex Guide, and calibrate SLS stars.\n" +
                      "• Press <color=#55FF88>[F10]</color> to open the <color=#FFD700>Character Codex</color> (Adaptive RPG Archetypes) and inspect your affinity, hybrid specializations, and combat breakdown.\n" +
                      "• Press <color=#55FF88>[F7]</color> for the <color=#FFD700>Norse Masteries Codex</color>, equipping runic paths and conducting shamanic rituals.\n" +
                      "• Wheel <color=#55FF88>[U]</color>: your companions in <color=#55FF88>Defensive</color> posture escort in wedge formation without crowding and only attack if you or they are hit, or if you strike first.\n" +
                      "• <color=#55FF88>[F9]</color>: rescue fallen companions at your tombstone with divine shielding.\n\n" +
                      "• Consecrate boss passives with trophies: check Bosses in F11. The soldavia is used from inventory.";
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(TameMateGuidebook), "OnGUI")]
        public static void GuidebookOnGUIPrefix()
        {
            // Before the guidebook draws, its language field is set to match ModLanguage, with 1
            // for English and 0 for Spanish. Convert.ToInt32 reads the stored value whether it is
            // an int or an enum, and any reflection failure is swallowed.
            if (s_fGuidebookCurrentLanguage != null)
            {
                int expectedLang = ModLanguage.IsEnglish ? 1 : 0;
                try
                {
                    int currentLang = System.Convert.ToInt32(s_fGuidebookCurrentLanguage.GetValue(null));
                    if (currentLang != expectedLang)
                    {
                        s_fGuidebookCurrentLanguage.SetValue(null, expectedLang);
                    }
                }
                catch { }
            }
        }

        [HarmonyPatch(typeof(TameMateGuidebook), "OnGUI")]
        [HarmonyPostfix]
        public static void GuidebookOnGUIPostfix()
        {
            // Two-way language synchronization with the guidebook's language selection
            if (s_fGuidebookCurrentLanguage != null)
            {
                // After drawing, a language the guidebook switched to during the frame is pushed
                // back into ModLanguage. Together with the prefix, ModLanguage wins at the start
                // of a frame and the guidebook's own change wins at its end.
                try
                {
                    int currentLang = System.Convert.ToInt32(s_fGuidebookCurrentLanguage.GetValue(null));
                    bool expectedEnglish = (currentLang == 1);
                    if (ModLanguage.IsEnglish != expectedEnglish)
                    {
                        ModLanguage.Select(expectedEnglish ? 1 : 0);
                    }
                }
                catch { }
            }
        }

        [HarmonyPatch(typeof(TameMateGuidebook), "DrawInteractiveIndex")]
        [HarmonyPrefix]
        public static bool GuidebookDrawInteractiveIndexPrefix(Color oldBg)
        {
            // Replaces the guidebook's index drawing entirely. Its styles are read through
            // reflection, and the skin label is used whenever one is missing.
            bool isEnglish = ModLanguage.IsEnglish;
            GUIStyle sectionStyle = s_fGuidebookSectionHeaderStyle != null ? s_fGuidebookSectionHeaderStyle.GetValue(null) as GUIStyle : null;
            if (sectionStyle == null) sectionStyle = GUI.skin.label;
            GUIStyle bodyStyle = s_fGuidebookBodyStyle != null ? s_fGuidebookBodyStyle.GetValue(null) as GUIStyle : null;
            if (bodyStyle == null) bodyStyle = GUI.skin.label;

            string indexTitle = isEnglish ? "📋 INTERACTIVE CODEX INDEX (CLICK ANY TOPIC TO OPEN CHAPTER)" : "📋 ÍNDICE INTERACTIVO DEL CÓDICE (HAZ CLIC PARA ABRIR EL CAPÍTULO)";
            string indexDesc = isEnglish
                ? "Click any chapter button below with your left mouse button (or press keys <b>2 to 8</b>):"
                : "Selecciona cualquiera de los capítulos inferiores con el clic izquierdo del ratón (o pulsa las teclas <b>2 al 8</b>):";

            GUILayout.Label(indexTitle, sectionStyle);
            GUILayout.Space(6f);
            GUILayout.Label(indexDesc, bodyStyle);
            GUILayout.Space(10f);

            string[] chapterButtons = isEnglish
                ? new string[]
                {
                    "1. ⚡ Hotkeys & Mount Controls — 'U' Wheel, Saddlebags (U → 8), Foraging & Mining",
                    "2. 🐺 Universal Taming & Combat Dueling — Food or Combat Submission (<30% HP)",
                    "3. 🎺 Whistle Wheel & Tactical Commands ('U') — Orders, Stances & Squads 1-8",
                    "4. ⚔️ Quick Hotbar Equipping (1-8) & Mounted Mining — Weapons, Tools & Armor",
                    "5. 🎒 Universal Saddlebags & Storage — 6 to 32 Slots, U → 8 & Death Protection",
                    "6. 🧬 The 11 Biome Tiers, Ascension Elixirs & Undead — Permanent Evolution",
                    "7. 👑 Passive Boss Powers & Norse Masteries (F7) — Blessings, Altar & Ranks I-V"
                }
                : new string[]
                {
                    "1. ⚡ Teclas Rápidas y Controles de Montura — Rueda 'U', Alforjas (U → 8), Recolección y Minería",
                    "2. 🐺 Domesticación Universal y Duelos de Honor — Comida o Sumisión en Combate (<30% HP)",
                    "3. 🎺 Rueda de Silbidos y Comandos Tácticos ('U') — Órdenes, Conductas y Grupos 1-8",
                    "4. ⚔️ Equipamiento por Barra Rápida (1-8) y Minería Montada — Armas, Herramientas y Armaduras",
                    "5. 🎒 Alforjas e Inventario Universal — 6 a 32 Casillas, U → 8 y Protección en Muerte",
                    "6. 🧬 Jerarquía de los 11 Tiers, Elixires y No-Muertos — Evolución Permanente",
                    "7. 👑 Poderes de Jefes y Maestrías Nórdicas (F7) — Bendiciones, Altar y Rangos I-V"
                };

            // Built once and kept for later frames. Only the style is cached, while the button
            // texts are chosen per frame by language.
            if (s_guidebookIndexBtnStyle == null)
            {
                GUIStyle baseBtn = s_fGuidebookButtonStyle != null ? s_fGuidebookButtonStyle.GetValue(null) as GUIStyle : null;
                if (baseBtn == null) baseBtn = GUI.skin.button;
                s_guidebookIndexBtnStyle = new GUIStyle(baseBtn)
                {
                    wordWrap = true,
                    fontSize = 12,
                    alignment = TextAnchor.MiddleLeft,
                    padding = new RectOffset(12, 12, 4, 4)
                };
            }

            for (int i = 0; i < chapterButtons.Length; i++)
            {
                // Chapters are numbered from 1, matching cases 1 to 7 of the chapter builders
                // below.
                int chapterNum = i + 1;
                // Set before each button; the colour passed in is restored after the loop.
                GUI.backgroundColor = new Color(0.16f, 0.24f, 0.32f, 0.95f);

                if (GUILayout.Button(chapterButtons[i], s_guidebookIndexBtnStyle, GUILayout.Height(42f)))
                {
                    if (s_fGuidebookCurrentChapter != null)
                    {
                        // A click selects that chapter and resets the scroll to the top, so the
                        // new chapter opens at its beginning.
                        s_fGuidebookCurrentChapter.SetValue(null, chapterNum);
                    }
                    if (s_fGuidebookScrollPos != null)
                    {
                        s_fGuidebookScrollPos.SetValue(null, Vector2.zero);
                    }
                }
                GUILayout.Space(5f);
            }

            GUI.backgroundColor = oldBg;
            // Returning false stops the guidebook's own index from also drawing under this one.
            return false; // skip original index drawing
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(TameMateGuidebook), "GetChapterSpanish")]
        public static void GuidebookSpanishPostfix(int chapter, ref string title, ref string content)
        {
            // Runs after the Spanish chapter is built and edits its content in place. The exact
            // legacy sentences are swapped for new ones, then extra sections are appended per
            // chapter.
            if (content == null) return;

            // Standardization: replace legacy Shift + Crouch + E documentation with U → 8 globally in all chapters
            content = content.Replace("<b>[ Mayús + E ] (o Agacharse + E)</b> : Abre las Alforjas e inventario universal del compañero apuntado.", "<b>[ U → 8 ]</b> : Abre las Alforjas e inventario universal del compañero apuntado.\n<b>[ Mayús + E ]</b> : Renombrado nativo de la criatura (o menú de Rituales Chamánicos frente a ItemStand). (Agacharse+E no abre alforjas).");
            content = content.Replace("Abre sus alforjas con <b>Mayús + E</b> y deposita armaduras o armas.", "Abre sus alforjas con <b>U → 8</b> y deposita armaduras o armas.");
            content = content.Replace("• <b>Apertura Inmediata:</b> Apunta al compañero y presiona <b>Mayús + E</b> (o agáchate + E).", "• <b>Apertura de Alforjas:</b> Abre la rueda táctica con <b>[ U ]</b> y selecciona <b>8: Alforjas</b> (o pulsa 8 mientras la rueda esté abierta). (Mayús+E se reserva para renombrar criaturas o rituales; Agacharse+E no abre alforjas).");

            // Each appended section is guarded by a marker phrase it contains, so repeated calls
            // on the same content never add it twice.
            if (chapter == 1)
            {
                // Chapter 1 gains the hotkey list only when F11 is not mentioned yet.
                if (content.IndexOf("F11", System.StringComparison.OrdinalIgnoreCase) < 0)
                {
                    content += "\n\n<b>🎮 Control y Códices de TameMate 0.8.4:</b>\n" +
                               "• <b>[ F11 ]</b> : <b>Códice de Dificultad y Experiencia:</b> Abre el panel de gobernanza multicanal para ajustar dificultad (Fácil, Normal, Difícil, Supreme), topes de estrellas por bioma (SLS) y multiplicadores de combate/recursos.\n" +
                               "• <b>[ F10 ]</b> : <b>Códice del Personaje (Adaptive RPG):</b> Inspecciona tu afinidad de combate, desglose de atributos multidimensionales y especializaciones híbridas.\n" +
                               "• <b>[ F7 ]</b> : <b>Códice de Maestrías Nórdicas:</b> Abre el menú de 8 sendas rúnicas (5 rangos progresivos) y equipa hasta 2 medallones en tu HUD.\n" +
                               "• <b>[ F8 ]</b> : <b>Preparación para Jefes:</b> Analiza las debilidades del jefe de bioma y el nivel recomendado de tus bestias.\n" +
                               "• <b>[ F9 ]</b> : <b>Rescate de Compañeros en Tumba:</b> Rescata a tus compañeros seguidores tras reaparecer en tu lecho, con salvaguarda estricta de corrales (las bestias en Stay nunca son teletransportadas).\n" +
                               "• <b>[ U ]</b> : <b>Rueda de Órdenes y Silbidos:</b> Emite comandos rápidos con números del 1 al 8 sin gastar pociones ni cambiar armas de la barra rápida.\n" +
                               "• <b>[ U → 8 ]</b> : Abre las alforjas del compañero apuntado.\n" +
                               "• <b>[ Shift + E ]</b> : Renombrado nativo del compañero apuntado, o accede al <b>Menú de Rituales Chamánicos</b> frente a un soporte de trofeos (ItemStand).\n" +
                               "• <b>[ Alt + E ]</b> : Desequipar todo el equipo del compañero humanoide apuntado devolviéndolo a tu inventario.\n" +
                               "• <b>[ F ]</b> : Montar o desmontar monturas terrestres o aladas.";
                }
            }
            else if (chapter == 2)
            {
                // Chapter 2 can get two independent additions, each with its own marker phrase.
                if (content.IndexOf("Fauna Silvestre", System.StringComparison.OrdinalIgnoreCase) < 0)
                {
                    content += "\n\n<b>3. Fauna Silvestre Pequeña (0.8.4):</b>\n" +
                               "Los ciervos y liebres se domestican desarmado a puño limpio (noqueo no letal de sumisión) o alimentándolos con frutas y vegetales. Obedecen órdenes de Seguir y Quedarse y llevan alforjas, pero son demasiado delicados para montarse.";
                }
                if (content.IndexOf("Persistencia Genética", System.StringComparison.OrdinalIgnoreCase) < 0)
                {
                    content += "\n\n<b>🧬 Persistencia Genética y Mutaciones de Crías (0.8.4):</b>\n" +
                               "• <b>Identidad Evolutiva Fija:</b> Toda criatura capturada o domesticada mantiene permanentemente su Tier alcanzado (Alpha, Apex, Frostborn, etc.) y su salud máxima proporcional. Ninguna criatura muta o asciende de forma retroactiva ni involuntaria en tus corrales.\n" +
                               "• <b>Genética Exclusiva en Descendientes (C-02):</b> Las mutaciones espontáneas de tier y estrellas ocurren exclusivamente en las crías recién nacidas de tu corral o potenciadas durante la Luna de Sangre.";
                }
            }
            else if (chapter == 5)
            {
                // Chapter 5 gains the passive resource text only when its marker phrase is absent.
                if (content.IndexOf("Generación Pasiva", System.StringComparison.OrdinalIgnoreCase) < 0)
                {
                    content += "\n\n<b>📦 Generación Pasiva de Recursos en Alforjas (0.8.4):</b>\n" +
                               "Cada compañero y jefe domesticado genera de forma autónoma 1 recurso específico del mundo en sus alforjas cada 5 minutos (hasta un tope de 20 unidades). La producción escala con las estrellas (+50% a 1 estrella, 2 unidades a 2 estrellas y en jefes). No se generan menas metálicas para preservar la exploración minera con EpicMMO.";
                }
            }
            else if (chapter == 6)
            {
                // Chapter 6 gains the star distribution text under the same kind of guard.
                if (content.IndexOf("Distribución Progresiva de Estrellas", System.StringComparison.OrdinalIgnoreCase) < 0)
                {
                    content += "\n\n<b>⭐ Distribución Progresiva de Estrellas SLS (0.8.4):</b>\n" +
                               "La tasa de aparición de estrellas sigue una progresión exponencial decreciente rigurosa y normalizada (MinLevel: 1, Exponential). Cada bioma respeta su tope natural de estrellas según el preset seleccionado en F11, eliminando aglomeraciones artificiales de élites en zonas iniciales.";
                }
            }
            else if (chapter == 7)
            {
                // Chapter 7 gains the full masteries section unless its title phrase is already
                // present.
                if (content.IndexOf("Códice de Maestrías Nórdicas", System.StringComparison.OrdinalIgnoreCase) < 0)
                {
                    content += "\n\n<b>👑 Códice de Maestrías Nórdicas (v0.8.4):</b>\n" +
                               "Pulsa <b>[ F7 ]</b> para acceder al Códice de Maestrías. A diferencia de simples logros, las Maestrías representan la comunión y experiencia viva entre el guerrero y sus bestias a lo largo de <b>5 Rangos Progresivos</b>:\n" +
                               "• <b>Rango I (Iniciado):</b> Desbloqueo inicial mediante hazañas de iniciación.\n" +
                               "• <b>Rango II (Veterano):</b> Pruebas de destreza con enemigos de 1★+ y volumen de combate o crianza.\n" +
                               "• <b>Rango III (Experto):</b> Dominio en al menos 3 biomas distintos de Valheim.\n" +
                               "• <b>Rango IV (Maestro):</b> Derrota de Jefes con bestias sobrevivientes y desbloqueo de poderes culminantes.\n" +
                               "• <b>Rango V (Gran Maestro):</b> La cúspide vikinga: derrota de múltiples jefes y linajes supremos.\n\n" +
                               "<b>Sendas Destacadas:</b>\n" +
                               "🏹 <b>Rastreador Apex (Jugador):</b> Especializado en arcos, ballestas y sigilo. 75 bajas y 15 remates a distancia (Iniciado: +1% daño a distancia, +3% sigilo) → 200 bajas y 20 de 1★ (Veterano: +2% daño, +5% sigilo) → 400 bajas en 3 biomas (Experto: +3% daño, +8% sigilo, alerta temprana) → 650 bajas y derrota de Jefe a distancia (≥20% daño) con compañero vivo (Maestro: +5% daño, +10% sigilo, <b>Radar de Presas</b> en mapa a 30m) → 1,000 bajas, 2 jefes cazados a distancia y cacería coordinada con bestia (Gran Maestro: +7% daño, +15% sigilo, <b>Radar Mejorado a 50m</b> con marcado de élites ★).\n" +
                               "🔥 <b>Chamán Espiritual (Jugador):</b> Vínculo espiritual y apoyo mutuo. 15 alimentaciones a compañeros (Iniciado: impactos de bestias recuperan 1 estamina, CD: 5s) → 35 alimentaciones y Ofrenda con 3 trofeos distintos (Veterano: 2 estamina, apoyo feral +5% velocidad a bestias) → 65 alimentaciones y Consagración con trofeo avanzado (Experto: 3 estamina, 1 Eitr) → 100 alimentaciones y Ritual de Protección con trofeo de jefe (Maestro: 4 estamina, 2 Eitr, <b>Pacto de Vida</b> que anula golpe letal al compañero o jugador dejándolo a 30% HP con CD de 15m) → 150 alimentaciones, salvar con Pacto de Vida y Comunión Suprema junto a bestia sana (Gran Maestro: 5 estamina, 3 Eitr, Pacto recarga en 10m y <b>Aura de Sanación</b> continua de 1 HP/s para bestias cercanas).\n\n" +
                               "<b>Interacción y HUD:</b>\n" +
                               "• Equipa hasta <b>2 Maestrías simultáneas</b> en el Códice (F7).\n" +
                               "• Realiza los Rituales Chamánicos directamente desde el panel de F7 o pulsando <b>Shift + E</b> frente a un soporte de trofeos (ItemStand).\n" +
                               "• Mantén <b>Mayús + Clic Izquierdo</b> sobre los medallones en pantalla para moverlos libremente por el HUD.\n\n" +
                               "🛡️ <b>Adaptive RPG Archetypes (F10):</b> Abre el Códice del Personaje con [F10] para consultar tus arquetipos dinámicos (Guerrero, Cazador, Conjurador, Guardián, Pícaro) y especializaciones híbridas (Paladín, Señor de las Bestias, Asesino Sombrío, etc.), con lectura universal de armas y habilidades de Valheim nativo, EpicMMO y EpicLoot.";
                }
            }
        }

        [HarmonyPatch(typeof(TameMateGuidebook), "GetChapterEnglish")]
        [HarmonyPrefix]
        public static bool GuidebookEnglishPrefix(int chapter, ref string title, ref string content)
        {
            // Every case, default included, sets the title and content and returns false. The
            // original English chapter builder never runs, and chapters outside 1 to 7 get a
            // placeholder.
            switch (chapter)
            {
                case 1:
                    title = "1. ⚡ Hotkeys & Mount Controls";
                    content = "<b>[ U ]</b> : Opens the Runic Command Wheel. (While open, press numbers 1 to 8 to issue tactical commands directly without consuming potions or switching hotbar weapons).\n" +
                              "• <b>[ U → 8 ]</b> : <b>Open Universal Saddlebags:</b> Opens the saddlebags and shared inventory of the targeted follower companion. (Shift+E is reserved for creature renaming or Shamanic Rituals; Crouch+E is non-functional).\n" +
                              "• <b>[ Keys 1 to 8 aiming at humanoid ]</b> : Directly equips the weapon, pickaxe, shield, or armor from that hotbar slot onto your humanoid companion.\n" +
                              "• <b>[ Alt + E ]</b> : Unequips all gear from your targeted humanoid companion and returns it to your inventory.\n" +
                              "• <b>[ F ]</b> : Mount or dismount any compatible land or winged creature.\n" +
                              "• <b>[ Left Click mounted ]</b> : Primary attack. If your humanoid companion wields a pickaxe or axe, normal attacks will mine mineral veins or chop trees while mounted!\n" +
                              "• <b>[ Right Click mounted ]</b> : Smooth foraging. Directly gathers berries (raspberries, blueberries), stones, wood, dandelions, and mushrooms from the ground without dismounting.\n" +
                              "• <b>[ Space ] (mounted)</b> : Jump using the companion's stamina reserve.\n" +
                              "• <b>[ Space / C ] (flying)</b> : Ascend and descend on winged mounts.\n\n" +
                              "<b>🎮 TameMate 0.8.4 Codices & Menus:</b>\n" +
                              "• <b>[ F11 ]</b> : <b>Difficulty & Experience Codex:</b> Multichannel governance panel to customize difficulty (Easy, Normal, Hard, Supreme), biome star caps (SLS), and combat/resource multipliers.\n" +
                              "• <b>[ F10 ]</b> : <b>Character Codex (Adaptive RPG):</b> Inspect combat affinities, hybrid specializations, and 12-dimensional capability matrix.\n" +
                              "• <b>[ F7 ]</b> : <b>Norse Masteries Codex:</b> Access 8 runic paths (5 progressive ranks) and equip up to 2 active medallions on your HUD.\n" +
                              "• <b>[ F8 ]</b> : <b>Boss Encounter Preparation:</b> Tactical analysis of biome boss weaknesses and recommended companion tier ratings.\n" +
                              "• <b>[ F9 ]</b> : <b>Tombstone Companion Rescue:</b> Rescues your follower companions after respawning at your bed, with strict corral safeguards (companions on Stay are never teleported).";
                    return false;

                case 2:
                    title = "2. 🐺 Universal Taming & Combat Dueling";
                    content = "TameMate allows you to tame compatible creatures in Valheim with transparent, reliable rules and zero accidental tames:\n\n" +
                              "<b>1. Visual Taming Badges on Preview (Hover):</b>\n" +
                              "• <b>🔒 [TAMING LOCKED]:</b> Requires defeating the biome boss or reaching the required progression level before submission is possible.\n" +
                              "• <b>🌾 [PEACEFUL FOOD TAMING]:</b> Small farm wildlife (Boars, Necks, Deer, Hens). Tamed peacefully with favorite foods in pens, on the ground, in corral chests, or by bare-fist submission knockout. When struck with weapons or by your army, they die instantly for clean resource farming.\n" +
                              "• <b>⚔️ [TROPHY REQUIRED]:</b> To challenge and subdue strong beasts (Trolls, Wolves, Lox, Abominations, higher tiers), you must carry a Trophy of their species in your inventory as proof of supremacy.\n" +
                              "• <b>⚔️ [COMBAT DUEL AUTHORIZED]:</b> Trophy in inventory. Engage in melee combat and reduce the creature's health below <b>35%</b> (25% for bosses) without killing it: it will submit to your might and swear immediate loyalty!\n\n" +
                              "<b>2. Clean Farming Without Accidental Taming:</b>\n" +
                              "If you do not carry the creature's trophy, or if your army fights wild fauna, they battle to the death so you can farm meat, hides, and trophies cleanly. Passive proximity taming has been completely eliminated: no beast will ever tame merely by running or walking near it.\n\n" +
                              "<b>3. Small Peaceful Wildlife:</b>\n" +
                              "Deer and hares are subdued unarmed with bare fists (non-lethal submission knockout) or fed fruits and vegetables. They obey Follow and Stay commands and carry saddlebags, but are too delicate to be ridden.\n\n" +
                              "<b>🧬 Genetic Persistence & Offspring Mutations:</b>\n" +
                              "• <b>Fixed Evolutionary Identity:</b> Every captured or tamed creature permanently retains its achieved Tier (Alpha, Apex, Frostborn, etc.) and max health. No creature retroactively or involuntarily mutates or ascends in your corrals.\n" +
                              "• <b>Descendant-Only Genetics:</b> Spontaneous tier and star mutations occur exclusively in newborn offspring within your pens, or empowered during the Blood Moon.";
                    return false;

                case 3:
                    title = "3. 🎺 Whistle Wheel & Tactical Commands ('U')";
                    content = "Press <b>[ U ]</b> aiming at a creature or at the ground to direct your pack:\n\n" +
                              "• <b>Direct Selection 1 to 8 (Hotbar Protection):</b> While the tactical wheel is open, press number keys 1 to 8 to trigger orders instantly. TameMate shields the hotbar so you never accidentally consume food, potions, or switch weapons while commanding.\n" +
                              "• <b>Tactical Orders:</b> Follow, Stay, Move There, Attack, Protect, Go Home, Patrol, and <b>Gather ('Reunir')</b>.\n" +
                              "• <b>🚪 Cave & Dungeon Rescue ('Gather'):</b> If companions are left behind or trapped inside caves or sunken crypts, select <b>'Gather'</b> (or issue the regroup whistle): the mod teleports them to your side at the surface.\n" +
                              "• <b>🛡️ Strict Defensive Escort (Zero-GC):</b> Companions escort in wedge formation behind you respecting personal space, never chase enemies by proximity or consume idle CPU, and only engage when you or the pack is struck, or when you land a blow on a foe.\n" +
                              "• <b>Formations:</b> Free, Wedge (V), Line, Circle, with customizable follow distances (Close 3m, Medium 7m, Far 12m).\n" +
                              "• <b>Squads & RPG Attributes:</b> Assign companions to squads 1 through 8 and invest progression points into Health, Stamina, Damage, Defense, Speed, and Food.";
                    return false;

                case 4:
                    title = "4. ⚔️ Quick Hotbar Equipping & Mounted Mining";
                    content = "<b>Equipping Humanoid Companions:</b>\n" +
                              "• <b>Direct Hotbar Equipping (Keys 1-8):</b> Aim at a humanoid companion (e.g. Dvergr, Goblin, Troll) and press keys 1 to 8 to instantly equip weapons, tools, shields, or armor from that hotbar slot.\n" +
                              "• <b>Level Requirements:</b> Advanced weapons and armor require the companion to meet their RPG level requirement before equipping.\n" +
                              "• <b>Unequip All:</b> Press <b>[ Alt + E ]</b> while aiming at the companion to unequip all gear and return it to your inventory.\n\n" +
                              "<b>Mounted Harvesting & Mining:</b>\n" +
                              "• <b>Mounted Foraging (Right Click):</b> Your humanoid companion gathers berries, stones, mushrooms, dandelions, and branches directly from the ground into your inventory without dismounting.\n" +
                              "• <b>Mounted Mining (Left Click):</b> With a pickaxe or axe equipped, normal attacks hit copper, tin veins, or trees to mine minerals and harvest lumber without dismounting.";
                    return false;

                case 5:
                    title = "5. 🎒 Universal Saddlebags & Storage";
                    content = "<b>Every tamed creature</b> possesses native saddlebag storage:\n\n" +
                              "• <b>Opening Saddlebags:</b> Open the tactical wheel with <b>[ U ]</b> and select <b>8: Saddlebags</b> (or press 8 while the wheel is open). Aim at the follower companion to access its inventory.\n" +
                              "  <i>(Note: Shift+E is reserved for creature renaming or Shamanic Rituals at ItemStand; Crouch+E does not open saddlebags).</i>\n\n" +
                              "• <b>📦 Passive Resource Generation:</b> Each tamed companion and boss autonomously produces 1 world-specific resource in its saddlebags every 5 minutes (up to a 20-unit cap). Yield scales with stars (+50% at 1★, 2 units at 2★ and on bosses). Metal ores are excluded to preserve EpicMMO mining progression.\n\n" +
                              "• <b>Dynamic Slot Capacity by Creature Size:</b>\n" +
                              "  - <i>Small (Boar, Neck, Wolf, Hare):</i> 6 slots (3x2).\n" +
                              "  - <i>Medium (Asksvin, Deer, Young Bear):</i> 12 slots (4x3).\n" +
                              "  - <i>Large (Lox, Horses):</i> 24 slots (6x4).\n" +
                              "  - <i>Colossus (Troll, Abomination, Titans):</i> 32 slots (8x4, a walking chest!).\n\n" +
                              "• <b>💀 Death & Reanimation Protection:</b> If a companion falls in combat and is reanimated as loyal Undead, its saddlebag inventory is safely cloned to its new body without losing a single item. If unable to hold a container, drops safely as a protected crate at your feet (DropOnDeath).";
                    return false;

                case 6:
                    title = "6. 🧬 The 11 Biome Tiers, Ascension Elixirs & Undead";
                    content = "Creatures possess 11 power tiers determining their visual aura and combat statistics:\n\n" +
                              "<b>Hierarchy:</b> Feral → Alpha → Apex → Frostborn → Primal → Astral → Infernal → Ancestral → Supreme → Cataclysmic → Undead.\n\n" +
                              "<b>Evolution Elixirs & Blood Moon:</b>\n" +
                              "• Craft Ascension Elixirs at the workbench or cauldron to permanently ascend your creatures.\n" +
                              "• Every 5 days the crimson sky of the Blood Moon doubles spontaneous offspring mutations in your pens.\n\n" +
                              "<b>💀 Undead Rebalance:</b>\n" +
                              "• Balanced spawn rates across presets (3% Easy, 5% Normal, 7% Hard, 10% Supreme).\n" +
                              "• Undead legitimately retain their natural level and stars without artificial stat inflation, tuned with +45% health for balanced challenge.\n\n" +
                              "<b>Loyal Persistent Undead:</b>\n" +
                              "• Permanently retain their necrotic spectral form, 100% faction loyalty, 15% life steal on hit, and complete immunity to poison and frost.\n\n" +
                              "<b>⭐ Progressive Star Distribution (SLS):</b>\n" +
                              "• Star spawn rates follow an exponential drop-off curve. Each biome adheres to its natural star cap configured in F11, eliminating artificial elite swarms in early zones.";
                    return false;

                case 7:
                    title = "7. 👑 Passive Boss Powers, Deep North Lord & Norse Masteries";
                    content = "Vanquishing Bosses in Valheim, Monstrum, and BiomeLords grants permanent passive blessings and <b>ascends biome difficulty tiers</b>:\n\n" +
                              "• <b>Meadows:</b> Eikthyr (Lv 1) → Asmodeus (Lv 2) → Neck Lord (Lv 3).\n" +
                              "• <b>Black Forest:</b> The Elder (Lv 1) → Svalt (Lv 2) → Greydwarf Lord (Lv 3).\n" +
                              "• <b>Swamp:</b> Bonemass (Lv 1) → Vrykolathas (Lv 2) → Draugr Lord (Lv 3).\n" +
                              "• <b>Mountain:</b> Moder (Lv 1) → Brutalis (Lv 2) → Fenring Lord (Lv 3).\n" +
                              "• <b>Plains:</b> Yagluth (Lv 1) → Sythrak (Lv 2) → Lox Lord (Lv 3).\n" +
                              "• <b>Mistlands, Ashlands & Deep North:</b> The Queen, Fader, and Deep North Lords ascend at Lv 1 and 2.\n\n" +
                              "🌊 <b>Ocean Boss (Jörmungandr):</b> Craft the SoldaVia at a Level 1 workbench: 15 Stone, 4 Chitin, 1 Surtling Core, 2 Serpent Trophies. Reusable, summon at sea with no trophy cost. Trophy floats and can be used directly from inventory or hotbar to upgrade Abyssal Dominion.\n\n" +
                              "<b>👑 Norse Masteries Codex (v0.8.4):</b>\n" +
                              "Press <b>[ F7 ]</b> to access the Masteries Codex across <b>5 Progressive Ranks</b>:\n" +
                              "• <b>Rank I (Initiate):</b> Foundational feat unlocks.\n" +
                              "• <b>Rank II (Veteran):</b> Mastery tests against 1★+ foes.\n" +
                              "• <b>Rank III (Expert):</b> Lead companions across at least 3 distinct biomes.\n" +
                              "• <b>Rank IV (Master):</b> Vanquish biome bosses with surviving companions to unlock capstone powers.\n" +
                              "• <b>Rank V (Grand Master):</b> Multiple boss conquests and legendary lineages.\n\n" +
                              "<b>Featured Paths:</b>\n" +
                              "🏹 <b>Apex Tracker:</b> Bows, crossbows, stealth, and <b>Prey Radar</b> at 30m / 50m with elite ★ markers.\n" +
                              "🔥 <b>Beast Shaman:</b> Companion feeding, spirit bond, continuous <b>Healing Aura</b>, and <b>Life Pact</b> saving companion or player from fatal blow at 30% HP.\n\n" +
                              "<b>HUD & Interaction:</b>\n" +
                              "• Equip up to <b>2 active Masteries</b> in F7.\n" +
                              "• Hold <b>Shift + Left Click</b> on screen medallions to drag and position them on your HUD.\n" +
                              "• Press <b>Shift + E</b> in front of an ItemStand to access Shamanic Rituals directly.";
                    return false;

                default:
                    title = "📜 TAMEMATE CODEX";
                    content = "Select a chapter above to explore the guide.";
                    return false;
            }
        }

        /// <summary>
        /// Walks OnGUI's instructions and rewrites only the two exact title literals to the new
        /// titles. Every other instruction passes through unchanged, and if neither literal is
        /// present the method is left as it was.
        /// </summary>
        [HarmonyTranspiler]
        [HarmonyPatch(typeof(TameMateGuidebook), "OnGUI")]
        public static IEnumerable<CodeInstruction> GuidebookOnGUITranspiler(IEnumerable<CodeInstruction> instructions)
        {
            foreach (var instruction in instructions)
            {
                var strOp = instruction.operand as string;
                // Only string-loading instructions can hold the titles, so other opcodes are
                // skipped without checking their operand.
                if (instruction.opcode == System.Reflection.Emit.OpCodes.Ldstr && strOp != null)
                {
                    if (strOp == "📜 TAMEMATE CODEX v0.7.45 · GUIDE & SETTINGS")
                    {
                        instruction.operand = "📜 TAMEMATE CODEX v0.8.4 · GUIDE & SETTINGS";
                    }
                    else if (strOp == "📜 CÓDICE DE TAMEMATE v0.7.45 · GUÍA Y CONFIGURACIÓN")
                    {
                        instruction.operand = "📜 CÓDICE DE TAMEMATE v0.8.4 · GUÍA Y CONFIGURACIÓN";
                    }
                }
                yield return instruction;
            }
        }
    }
}
