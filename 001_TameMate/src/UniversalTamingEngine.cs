/*
 * Makes wild non-player creatures tameable and lets a player subdue them in combat. Awake
 * postfixes on Character, MonsterAI and AnimalAI call EnsureTameable, which adds a Tameable
 * component when one is missing and, once per instance id, merges a diet into the MonsterAI
 * consume list. TrySubdueOrTrackDamage judges a single hit: it either finishes taming at once when
 * health falls under a threshold or attaches a CombatTamingTracker. The tracker ticks at 4 Hz,
 * adds up duel time and later calls CompleteCombatTaming. The static s_activeTrackers map links
 * instance ids to trackers, and entries leave it through the tracker's OnDestroy or through
 * CompleteCombatTaming.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using TameMate.SoldaVia;
using UnityEngine;

namespace TameMate
{
    /// <summary>
    /// Universal Taming Engine
    /// Implementa el duelo de domesticación por combate directo y dietas personalizadas.
    /// </summary>
    internal static class UniversalTamingEngine
    {
        /// <summary>
        /// Time.time of the last missing-trophy message. It is one static value for all creatures,
        /// so that warning appears at most once every 6 seconds across the whole game, not once per
        /// creature.
        /// </summary>
        private static float s_lastTrophyWarningTime;

        /// <summary>
        /// Agrega un componente Tameable dinámico a bestias salvajes si aún no lo poseen,
        /// y asigna su dieta específica en MonsterAI.
        /// </summary>
        internal static void EnsureTameable(BaseAI ai, Character c)
        {
            if (BiomeLordsPolicy.IsBlocked(c)) return;
            // Runs only for living non-players, and only while universal taming is enabled in
            // config.
            if (c == null || c.IsPlayer() || !TameMateConfig.UniversalTamingEnabled.Value) return;

            // The instance id keys s_initializedTameables, so each creature gets its diet assigned
            // only once.
            int cid = c.GetInstanceID();
            // The Character Awake patch passes GetBaseAI, which may be null. With a null ai and an
            // id that is already initialised there is nothing left to do. A null ai with a new id
            // still goes on to add the Tameable.
            if (ai == null && s_initializedTameables.Contains(cid)) return;

            string cleanName = SupremeTierEngine.GetCleanName(c);

            bool hasTrollRide = CompatibilityAudit.HasRideOnTroll;
            if (hasTrollRide)
            {
                // When CompatibilityAudit.HasRideOnTroll is set, creatures whose clean name
                // contains "troll", and creatures that ExternalMountBridge supports, are left with
                // no Tameable and no diet.
                if (cleanName.IndexOf("troll", StringComparison.OrdinalIgnoreCase) >= 0 || ExternalMountBridge.Supports(c))
                {
                    return; // Delegate completely to RideOnTroll-V2
                }
            }

            try
            {
                // Add Tameable component dynamically if missing
                Tameable t = c.GetComponent<Tameable>();
                // The component is added only when absent, so creatures that already carry a
                // Tameable keep their own timing and settings.
                if (t == null)
                {
                    t = c.gameObject.AddComponent<Tameable>();
                    t.m_commandable = true;
                    // Taming time is the configured minutes in seconds, with a floor of 60 s. For
                    // example, 0.5 minutes gives 30 s, raised to 60 s; 5 minutes gives 300 s.
                    t.m_tamingTime = Mathf.Max(60f, TameMateConfig.TamingMinutes.Value * 60f);
                    t.m_fedDuration = 300f;
                }

                // AnimalAI and other non-MonsterAI cases cast to null here. They end up with a
                // Tameable but no diet.
                MonsterAI mai = ai as MonsterAI;
                if (mai != null)
                {
                    // Limit initialized set size to prevent memory leaks across long sessions
                    if (s_initializedTameables.Count > 1024)
                        s_initializedTameables.Clear();

                    // HashSet.Add returns false for an id already present, so between clears the
                    // diet is assigned at most once per id.
                    if (s_initializedTameables.Add(cid))
                    {
                        AssignDiet(mai, cleanName);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged as a warning and swallowed, so the Awake postfix that
                // called this does not throw.
                Plugin.Log?.LogWarning($"Error en EnsureTameable para {c.name}: {ex.Message}");
            }
        }

        internal static void OnCharacterDestroyed(int id)
        {
            // Called from CombatTamingTracker.OnDestroy, so the map does not keep entries for
            // trackers that are gone.
            s_activeTrackers.Remove(id);
        }

        /// <summary>
        /// Adds or updates the CombatTamingTracker on a hostile creature that is being attacked.
        /// </summary>
        internal static void NotifyOrEnsureCombatTracker(Character c)
        {
            if (c == null || c.IsPlayer() || c.IsTamed() || !TameMateConfig.UniversalTamingEnabled.Value) return;
            // Creatures that are already dead get no tracker.
            if (c.GetHealth() <= 0f) return;

            // Undead-tier creatures and skeleton, ghost and wraith species are excluded.
            // CombatTamingTracker repeats these checks in Awake and Update.
            if (SpecialTiers.RemovedUndeadGate(c) || SupremeTierEngine.GetTier(c) == CreatureTier.Undead) return;

            string cleanName = SupremeTierEngine.GetCleanName(c);
            string clean = cleanName.ToLowerInvariant();
            if (SpecialTiers.BlockNaturalSpecies(clean, "skeleton", c) ||
                SpecialTiers.BlockNaturalSpecies(clean, "ghost", c) ||
                SpecialTiers.BlockNaturalSpecies(clean, "wraith", c)) return;

            int cid = c.GetInstanceID();
            // An existing tracker only has its activity time refreshed. A destroyed tracker
            // compares equal to null through Unity's overloaded operator, so its stale entry is
            // removed and a new tracker is built below.
            if (s_activeTrackers.TryGetValue(cid, out CombatTamingTracker existing))
            {
                if (existing != null)
                {
                    existing.NotifyCombatActivity();
                    return;
                }
                else
                {
                    s_activeTrackers.Remove(cid);
                }
            }

            // This troll check comes after the tracker lookup, so a tracker that already exists is
            // still refreshed even for creatures handled elsewhere.
            bool hasTrollRide = CompatibilityAudit.HasRideOnTroll;
            if (hasTrollRide)
            {
                if (cleanName.IndexOf("troll", StringComparison.OrdinalIgnoreCase) >= 0 || ExternalMountBridge.Supports(c))
                {
                    return; // Delegate to RideOnTroll-V2 combat logic
                }
            }

            // AddComponent runs the tracker's Awake immediately. If Awake destroys the tracker for
            // an undead creature, the destruction happens later, the entry stored here is still
            // written, and the tracker's OnDestroy then removes it.
            var tracker = c.gameObject.AddComponent<CombatTamingTracker>();
            tracker.NotifyCombatActivity();
            s_activeTrackers[cid] = tracker;
        }

        /// <summary>
        /// Returns the dynamic trophy prefab name of a creature by querying its CharacterDrop drops,
        /// or falling back to heuristic string matching.
        /// </summary>
        internal static string GetCreatureTrophy(Character c)
        {
            // The prefab name of the first drop whose name contains "trophy" wins. Failing that,
            // substring checks on the clean name are tried in order.
            if (c == null) return null;

            // 1. Try dynamic search in CharacterDrop prefab
            try
            {
                // Any exception during the drop scan is swallowed, and lookup falls through to the
                // name heuristics.
                var drop = c.GetComponent<CharacterDrop>();
                if (drop != null && drop.m_drops != null)
                {
                    foreach (var d in drop.m_drops)
                    {
                        if (d != null && d.m_prefab != null)
                        {
                            string prefabName = d.m_prefab.name;
                            if (prefabName.IndexOf("trophy", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                return prefabName;
                            }
                        }
                    }
                }
            }
            catch { }

            // 2. Heuristic name match fallback
            string clean = SupremeTierEngine.GetCleanName(c).ToLowerInvariant();
            // Order matters in this chain. Longer names are tested before their prefixes:
            // goblinbrute before goblin, greydwarfbrute before greydwarf, seekerbrute before
            // seeker, draugrelite before draugr. For example, "goblinshaman" stops at the shaman
            // check and never reaches the generic goblin result.
            if (clean.Contains("troll")) return "TrophyFrostTroll";
            if (clean.Contains("lox")) return "TrophyLox";
            if (clean.Contains("wolf") || clean.Contains("lobo")) return "TrophyWolf";
            if (clean.Contains("abomination")) return "TrophyAbomination";
            if (clean.Contains("serpent") || clean.Contains("serpiente")) return "TrophySerpent";
            if (clean.Contains("fenring")) return "TrophyFenring";
            if (clean.Contains("goblinbrute") || clean.Contains("berserker")) return "TrophyGoblinBrute";
            if (clean.Contains("goblinshaman")) return "TrophyGoblinShaman";
            if (clean.Contains("goblin")) return "TrophyGoblin";
            if (clean.Contains("greydwarfbrute")) return "TrophyGreydwarfBrute";
            if (clean.Contains("greydwarfshaman")) return "TrophyGreydwarfShaman";
            if (clean.Contains("greydwarf")) return "TrophyGreydwarf";
            if (clean.Contains("seekerbrute")) return "TrophySeekerBrute";
            if (clean.Contains("seeker")) return "TrophySeeker";
            if (clean.Contains("draugrelite")) return "TrophyDraugrElite";
            if (clean.Contains("draugr")) return "TrophyDraugr";
            if (clean.Contains("skeleton")) return "TrophySkeleton";
            if (clean.Contains("surtling")) return "TrophySurtling";
            if (clean.Contains("boar")) return "TrophyBoar";
            if (clean.Contains("neck")) return "TrophyNeck";
            if (clean.Contains("deer")) return "TrophyDeer";
            if (clean.Contains("hare")) return "TrophyHare";

            return null;
        }

        internal static bool PlayerHasTrophyForCreature(Player player, Character c, out string trophyName)
        {
            // Relies entirely on RevisionRuntime.HasTrophy, both for the result and for the trophy
            // name it reports.
            return RevisionRuntime.HasTrophy(player, c, out trophyName);
        }

        /// <summary>
        /// Returns true only when this hit completed the taming. Every false result means no taming
        /// happened, though a tracker may have been started or refreshed.
        /// </summary>
        internal static bool TrySubdueOrTrackDamage(Character victim, Player player, HitData hit)
        {
            if (RevisionRuntime.SkipSubdue(victim)) return false;
            if (BiomeLordsPolicy.IsBlocked(victim)) return false;
            if (victim == null || victim.IsDead() || victim.IsTamed() || player == null) return false;

            if (SpecialTiers.RemovedUndeadGate(victim) || SupremeTierEngine.GetTier(victim) == CreatureTier.Undead) return false;

            if (!TameMateConfig.UniversalTamingEnabled.Value) return false;

            if (!TamingRequirements.CanTame(player, victim, out _)) return false;

            // Health ratios are taken before and after this hit's total damage. For example, hp
            // 40, max 100 and dmg 10 give ratio 0.4 and afterRatio 0.3. A null hit counts as 0
            // damage.
            float hp = victim.GetHealth();
            float maxHp = victim.GetMaxHealth();
            float dmg = hit != null ? hit.GetTotalDamage() : 0f;
            float afterHp = hp - dmg;
            float ratio = hp / maxHp;
            float afterRatio = afterHp / maxHp;

            // A creature is peaceful when its max health is 60 or less, or when TamingRequirements
            // flags it as peaceful-tame-only.
            bool peaceful = maxHp <= 60f || TamingRequirements.IsPeacefulTameOnly(victim);

            // A hit that would kill a peaceful creature never tames it.
            if (peaceful && afterHp <= 0f) return false;

            if (peaceful)
            {
                // Peaceful creatures accept only a purely blunt hit: blunt above 0 with no slash
                // and no pierce. A null hit is rejected.
                if (hit == null || !(hit.m_damage.m_blunt > 0f && hit.m_damage.m_slash <= 0f && hit.m_damage.m_pierce <= 0f))
                    return false;
            }

            // Trofeo Obligatorio para criaturas ordinarias
            if (!peaceful)
            {
                // Non-peaceful creatures require the matching trophy. Without it, the player gets
                // a centre and a HUD message, rate-limited by s_lastTrophyWarningTime.
                if (!PlayerHasTrophyForCreature(player, victim, out string trophyName))
                {
                    if (Time.time > s_lastTrophyWarningTime + 6f)
                    {
                        s_lastTrophyWarningTime = Time.time;
                        player.Message(MessageHud.MessageType.Center, $"⚔️ Para someter a {victim.GetHoverName()} debes portar su Trofeo en tu inventario.");
                        player.Message(MessageHud.MessageType.HUD, $"🔒 Falta trofeo de {victim.GetHoverName()} en inventario para domarlo.");
                    }
                    return false;
                }
            }

            // The subdue threshold comes from config and falls back to 0.35 when the config entry
            // is missing.
            float subduedThreshold = TameMateConfig.CombatSubdueHealthThreshold != null
                ? TameMateConfig.CombatSubdueHealthThreshold.Value : 0.35f;

            bool bossOrTier10 = victim.IsBoss() || (int)SupremeTierEngine.GetTier(victim) >= 10;
            // Bosses and creatures of tier 10 or above are capped at 0.25. A configured 0.4
            // becomes 0.25, while 0.2 stays 0.2. All other creatures take whatever
            // RevisionPolicy.CombatThreshold returns for 0.35 and the configured value.
            float effectiveThreshold = bossOrTier10 ? Mathf.Min(0.25f, subduedThreshold) : RevisionPolicy.CombatThreshold(0.35f, subduedThreshold);

            // The threshold counts as reached if either the current ratio or the post-hit ratio is
            // at or below it.
            bool hpThresholdReached = ratio <= effectiveThreshold || afterRatio <= effectiveThreshold;
            // A lethal hit on a non-peaceful creature also subdues it, provided the creature was
            // at or below 65% beforehand. For example, hp 60 of 100 taking 70 gives afterHp -10
            // and ratio 0.6, so the creature is tamed instead.
            bool peacefulKnockout = !peaceful && afterHp <= 0f && ratio <= 0.65f;

            if (hpThresholdReached || peacefulKnockout)
            {
                // Before taming, health is set to the larger of 25% of max and 15. A max of 200
                // gives 50; a max of 40 gives 15.
                victim.SetHealth(Mathf.Max(maxHp * 0.25f, 15f));
                CompleteCombatTaming(victim, player);
                return true;
            }

            // When the creature is below neither threshold, the hit only starts or refreshes
            // combat tracking.
            NotifyOrEnsureCombatTracker(victim);
            return false;
        }

        internal static void CompleteCombatTaming(Character character, Player player)
        {
            // The gates run in this order: RevisionRuntime.Attempt, the biome-lord block, then the
            // null and already-tamed checks. Failing any of them leaves the creature untouched.
            if (!RevisionRuntime.Attempt(character, player)) return;
            if (BiomeLordsPolicy.IsBlocked(character)) return;
            if (character == null || character.IsTamed() || player == null) return;

            var znv = character.GetComponent<ZNetView>();
            // Ownership is claimed first, so the tamed flag and the ZDO writes below are made by
            // the owning client.
            if (znv != null && znv.IsValid() && !znv.IsOwner()) znv.ClaimOwnership();

            character.SetTamed(true);
            character.m_faction = Character.Faction.Players;
            CompanionNet.ClearCombat(character);

            // The ZDO stores the companion state: owner id, Follow order, command active, a
            // recover-until time of 0, and Defensive stance.
            var z = CompanionState.Zdo(character);
            if (z != null)
            {
                z.Set(CompanionState.OwnerKey, player.GetPlayerID());
                z.Set(CompanionState.OrderKey, (int)CompanionOrder.Follow);
                z.Set(CompanionState.CommandActiveKey, 1);
                z.Set(CompanionState.RecoverUntilKey, 0L);
                z.Set(CompanionState.StanceKey, (int)CompanionStance.Defensive);
            }

            var t = character.GetComponent<Tameable>();
            if (t != null)
            {
                // A fresh tame is fed for 1800 s, compared with the 300 s given by EnsureTameable.
                t.m_fedDuration = 1800f;
                t.m_commandable = true;
                if (t.m_sootheEffect != null)
                    t.m_sootheEffect.Create(character.GetCenterPoint(), Quaternion.identity);
            }

            var ai = character.GetComponent<MonsterAI>();
            if (ai != null)
            {
                // The AI is switched to tame mode, then told to follow the taming player.
                ai.MakeTame();
                ai.SetFollowTarget(player.gameObject);
            }

            CompanionSaddlebags.Ensure(character);
            WhistleAudio.Emit(WhistleKind.Regroup);
            // The taming player's pack mastery skill rises by 5 as part of the reward.
            SkillsEngine.RaisePackMastery(player, 5f);
            EpicMMOBridge.AwardTamingExp(player, character);

            // The hover cache is invalidated so hover text reflects the new tamed state.
            TameHoverPatch.InvalidateCache();
            player.Message(MessageHud.MessageType.Center, $"¡<color=#FFD700>{character.GetHoverName()}</color> cede ante tu resistencia y temple vikingo!");
            player.Message(MessageHud.MessageType.HUD, $"🐺 ¡{character.GetHoverName()} jura lealtad como tu compañero!");

            TameMateRavenAdvice.OnCreatureTamed(player, character);

            int cid = character.GetInstanceID();
            // Unity's bool conversion skips trackers that are already destroyed. The map entry is
            // removed in every case, including when the tracker's own CompleteTaming is the
            // caller.
            if (s_activeTrackers.TryGetValue(cid, out var tracker))
            {
                if (tracker) UnityEngine.Object.Destroy(tracker);
                s_activeTrackers.Remove(cid);
            }
        }

        // ── Diet Assignment ───────────────────────────────────────────────

        private static readonly string[] HerbivoreDiet = new[] { "Raspberries", "Blueberries", "Cloudberry", "Carrot", "Turnip", "Dandelion", "Mushroom", "Onion", "SmokePuff", "Fiddlehead", "Vineberry" };
        /// <summary>
        /// Each diet array holds item prefab names. ResolveDietItems looks them up in ObjectDB and
        /// skips any name that is not found.
        /// </summary>
        private static readonly string[] CarnivoreDiet = new[] { "RawMeat", "FishRaw", "DeerMeat", "NeckTail", "BoarMeat", "WolfMeat", "LoxMeat", "MeatRotten", "AskMeat", "BugMeat", "HareMeat" };
        private static readonly string[] GiantDiet = new[] { "RawMeat", "CookedMeat", "FishRaw", "DeerMeat", "LoxMeat", "Blueberries", "FineWood", "RoundLog", "AskMeat", "SmokePuff" };
        private static readonly string[] MineralDiet = new[] { "Stone", "Obsidian", "Crystal", "Flint" };
        private static readonly string[] FieryDiet = new[] { "Coal", "SurtlingCore", "Resin" };
        private static readonly string[] UndeadDiet = new[] { "BoneFragments", "TM_UndeadMarrow", "TM_UndeadEctoplasm", "Guck" };
        private static readonly string[] ArcaneDiet = new[] { "SeekerMeat", "RoyalJelly", "Eitr", "Magecap" };
        private static readonly string[] OmnivoreDiet = new[] { "RawMeat", "FishRaw", "Honey", "Blueberries", "Raspberries", "Mushroom", "Carrot", "SmokePuff", "Vineberry", "AskMeat", "BugMeat", "HareMeat" };

        /// <summary>
        /// Caches each diet type's resolved ItemDrop list, built on the first request for that type
        /// and reused afterwards.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<ItemDrop>> CachedDiets = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<ItemDrop>>();

        private static void AssignDiet(MonsterAI ai, string prefabName)
        {
            if (ObjectDB.instance == null || ai == null) return;

            // Omnivore is the default, and the first matching branch wins. For example,
            // "stonegolem" is Mineral, "tick" is Arcane, and a name that matches nothing stays
            // Omnivore.
            string dietType = "Omnivore";
            string lower = prefabName.ToLowerInvariant();

            if (lower.Contains("golem") || lower.Contains("stone")) dietType = "Mineral";
            else if (lower.Contains("surtling") || lower.Contains("fire") || lower.Contains("flame") || lower.Contains("ash")) dietType = "Fiery";
            else if (lower.Contains("skeleton") || lower.Contains("draugr") || lower.Contains("ghost") || lower.Contains("wraith") || lower.Contains("undead")) dietType = "Undead";
            else if (lower.Contains("seeker") || lower.Contains("gjall") || lower.Contains("tick") || lower.Contains("eitr")) dietType = "Arcane";
            else if (lower.Contains("deer") || lower.Contains("hare") || lower.Contains("chicken") || lower.Contains("stag")) dietType = "Herbivore";
            else if (lower.Contains("troll") || lower.Contains("giant") || lower.Contains("abomination") || lower.Contains("morgen")) dietType = "Giant";
            else if (lower.Contains("wolf") || lower.Contains("fenring") || lower.Contains("serpent") || lower.Contains("valkyrie") || lower.Contains("prowler") || lower.Contains("bonemaw")) dietType = "Carnivore";
            else if (lower.Contains("bear") || lower.Contains("neck") || lower.Contains("boar") || lower.Contains("fuling") || lower.Contains("greydwarf") || lower.Contains("asksvin")) dietType = "Omnivore";

            if (!CachedDiets.TryGetValue(dietType, out var foodItems))
            {
                foodItems = ResolveDietItems(dietType);
                CachedDiets[dietType] = foodItems;
            }

            // An empty resolved list leaves the consume list and the ranges unchanged.
            if (foodItems.Count > 0)
            {
                // New foods are merged into any existing consume list. Foods already present are
                // not added twice, and foods already listed are kept.
                if (ai.m_consumeItems == null) ai.m_consumeItems = new System.Collections.Generic.List<ItemDrop>();
                foreach (var food in foodItems)
                {
                    if (food != null && !ai.m_consumeItems.Contains(food))
                        ai.m_consumeItems.Add(food);
                }

                // Both ranges are only ever raised, to at least 18 for searching and 3 for
                // consuming; larger existing values are kept.
                ai.m_consumeSearchRange = Mathf.Max(ai.m_consumeSearchRange, 18f);
                ai.m_consumeRange = Mathf.Max(ai.m_consumeRange, 3f);
            }
        }

        private static System.Collections.Generic.List<ItemDrop> ResolveDietItems(string dietType)
        {
            var list = new System.Collections.Generic.List<ItemDrop>();
            if (ObjectDB.instance == null) return list;

            string[] names;
            // Any unrecognised diet string falls back to the omnivore list.
            switch (dietType)
            {
                case "Herbivore": names = HerbivoreDiet; break;
                case "Carnivore": names = CarnivoreDiet; break;
                case "Giant": names = GiantDiet; break;
                case "Mineral": names = MineralDiet; break;
                case "Fiery": names = FieryDiet; break;
                case "Undead": names = UndeadDiet; break;
                case "Arcane": names = ArcaneDiet; break;
                default: names = OmnivoreDiet; break;
            }

            foreach (string itemName in names)
            {
                // Names with no prefab, and prefabs without an ItemDrop, are left out of the
                // result.
                var prefab = ObjectDB.instance.GetItemPrefab(itemName);
                if (prefab != null)
                {
                    var id = prefab.GetComponent<ItemDrop>();
                    if (id != null) list.Add(id);
                }
            }
            return list;
        }

        /// <summary>
        /// Maps a Character instance id to its active tracker. Entries are added by
        /// NotifyOrEnsureCombatTracker and removed by OnCharacterDestroyed and
        /// CompleteCombatTaming.
        /// </summary>
        internal static readonly System.Collections.Generic.Dictionary<int, CombatTamingTracker> s_activeTrackers = new System.Collections.Generic.Dictionary<int, CombatTamingTracker>(64);

        /// <summary>
        /// Instance ids whose diet has already been assigned; cleared wholesale once it grows past
        /// 1024 entries.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<int> s_initializedTameables = new System.Collections.Generic.HashSet<int>();
    }

    /// <summary>
    /// Componente MonoBehaviour temporal que monitorea el aggro y la salud de una criatura salvaje.
    /// Mientras dura el duelo cuerpo a cuerpo acumula tiempo de combate; al debilitarla
    /// por debajo del umbral de salud configurado, la somete.
    /// </summary>
    internal sealed class CombatTamingTracker : MonoBehaviour
    {
        /// <summary>
        /// These components are looked up once in Awake and may be null when the GameObject lacks
        /// them.
        /// </summary>
        private Character character;
        private MonsterAI monsterAI;
        private BaseAI baseAI;
        private ZNetView nview;

        /// <summary>
        /// Accumulated duel time in seconds. It grows by the tick delta while the fight is engaged
        /// and decays while it is not.
        /// </summary>
        private float timer;
        private float nextFeedback;
        private float nextRequirementWarning;

        /// <summary>
        /// Time.time of the most recent combat notification or hit. It drives the 5, 10 and 15
        /// second windows in Update.
        /// </summary>
        private float lastCombatActivity;
        private float nextTickTime;
        private float lastTickTime;
        /// <summary>
        /// The CanTame result and its fail reason are cached and refreshed at most every 2 s.
        /// </summary>
        private string cachedFailReason = "";
        private float nextReqCheckTime;
        private bool cachedCanTame;
        internal float Timer => timer;

        private void Awake()
        {
            character = GetComponent<Character>();
            monsterAI = GetComponent<MonsterAI>();
            baseAI = GetComponent<BaseAI>();
            nview = GetComponent<ZNetView>();
            lastTickTime = Time.time;
            // The first tick is offset by a random 0.05–0.25 s, so trackers added in the same
            // frame do not all tick together.
            nextTickTime = Time.time + UnityEngine.Random.Range(0.05f, 0.25f);

            if (character != null)
            {
                if (SpecialTiers.RemovedUndeadGate(character) || SupremeTierEngine.GetTier(character) == CreatureTier.Undead)
                {
                    // Destroying the tracker here still triggers OnDestroy, which removes its
                    // entry from s_activeTrackers.
                    Destroy(this);
                    return;
                }
                string clean = SupremeTierEngine.GetCleanName(character).ToLowerInvariant();
                if (SpecialTiers.BlockNaturalSpecies(clean, "skeleton", character) ||
                    SpecialTiers.BlockNaturalSpecies(clean, "ghost", character) ||
                    SpecialTiers.BlockNaturalSpecies(clean, "wraith", character))
                {
                    Destroy(this);
                    return;
                }
            }

            SupremeTierEngine.GetTier(character);
        }

        private void OnDestroy()
        {
            // Removal is skipped when no Character was found in Awake.
            if (character != null)
            {
                UniversalTamingEngine.OnCharacterDestroyed(character.GetInstanceID());
            }
        }

        internal void NotifyCombatActivity()
        {
            lastCombatActivity = Time.time;
        }

        // ── REAL-TIME PLAYER DAMAGE DETECTION ──
        internal void OnCombatDamageDealt(Player player)
        {
            // The activity time is updated first, even when the checks below return early.
            lastCombatActivity = Time.time;

            if (character == null || character.IsDead() || character.IsTamed()) return;

            if (SpecialTiers.RemovedUndeadGate(character) || SupremeTierEngine.GetTier(character) == CreatureTier.Undead) return;

            // The warning shares nextRequirementWarning with Update, so messages from both paths
            // together stay at least 10 s apart.
            if (!TamingRequirements.CanTame(player, character, out string failReason))
            {
                if (!string.IsNullOrEmpty(failReason) && Time.time > nextRequirementWarning)
                {
                    nextRequirementWarning = Time.time + 10f;
                    player.Message(MessageHud.MessageType.Center, $"🔒 {character.GetHoverName()}: Doma Bloqueada\n{failReason}");
                    player.Message(MessageHud.MessageType.HUD, $"🔒 {failReason}");
                }
                return;
            }

            float subduedThreshold = TameMateConfig.CombatSubdueHealthThreshold != null
                ? TameMateConfig.CombatSubdueHealthThreshold.Value : 0.35f;

            bool bossOrTier10 = character.IsBoss() || (int)SupremeTierEngine.GetTier(character) >= 10;
            float effectiveThreshold = bossOrTier10 ? Mathf.Min(0.25f, subduedThreshold) : RevisionPolicy.CombatThreshold(0.35f, subduedThreshold);

            // Non-peaceful creatures still need their trophy, as in the duel tick.
            if (character.GetHealthPercentage() <= effectiveThreshold &&
                (character.GetMaxHealth() <= 60f || TamingRequirements.IsPeacefulTameOnly(character) ||
                 UniversalTamingEngine.PlayerHasTrophyForCreature(player, character, out _)))
            {
                // Unlike Update, this path needs no minimum duel time. A damaging hit that leaves
                // the creature under the threshold, with a trophy or a peaceful creature, tames it
                // at once.
                CompleteTaming(player);
            }
        }

        private void Update()
        {
            float now = Time.time;
            // Between ticks Update returns immediately. The real logic runs about every 0.25 s.
            if (now < nextTickTime) return;

            // The delta is clamped to 0.05–0.5 s, so a 2 s frame hitch advances the timer by only
            // 0.5 s.
            float deltaTime = Mathf.Clamp(now - lastTickTime, 0.05f, 0.5f);
            lastTickTime = now;
            nextTickTime = now + 0.25f; // Tick logic at 4Hz

            // The tracker removes itself once the creature is dead, tamed or undead.
            if (character == null || character.IsDead() || character.IsTamed() ||
                SpecialTiers.RemovedUndeadGate(character) ||
                SupremeTierEngine.GetTier(character) == CreatureTier.Undead)
            {
                Destroy(this);
                return;
            }

            // Local ownership assignment
            if (nview != null && nview.IsValid() && !nview.IsOwner() && Player.m_localPlayer != null)
            {
                // A non-owner local client claims the creature when it targets the local player or
                // is within 20 m, so the nearby client owns it during the duel.
                if ((baseAI != null && baseAI.GetTargetCreature() == Player.m_localPlayer) ||
                    Vector3.Distance(character.transform.position, Player.m_localPlayer.transform.position) <= 20f)
                {
                    nview.ClaimOwnership();
                }
            }

            // inAttack means activity within the last 15 s. An idle creature with no timer and no
            // attack of its own skips the rest of the tick.
            bool inAttack = (now - lastCombatActivity <= 15f);
            if (!inAttack && timer <= 0.01f && !character.InAttack())
            {
                return;
            }

            // The local player is preferred while within 22 m. Otherwise the closest player within
            // 22 m is used.
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || Vector3.Distance(character.transform.position, player.transform.position) > 22f)
            {
                player = Player.GetClosestPlayer(character.transform.position, 22f);
            }

            if (player == null || player.IsDead())
            {
                // With no usable player, the timer decays at 1 per second, but only after 10 s
                // without activity.
                if (now - lastCombatActivity > 10f)
                {
                    timer = Mathf.Max(0f, timer - deltaTime * 1.0f);
                }
                return;
            }

            // Engagement requires the player within 9 m, an alerted AI, and either the player as
            // target or recent or ongoing attacks.
            bool withinRange = Vector3.Distance(character.transform.position, player.transform.position) <= 9f;
            bool isAlerted = (baseAI != null && baseAI.IsAlerted()) || (monsterAI != null && monsterAI.IsAlerted());
            bool hasTarget = (monsterAI != null && monsterAI.GetTargetCreature() == player) ||
                             (baseAI != null && baseAI.GetTargetCreature() == player);

            bool activelyFighting = inAttack ||
                                    (now - lastCombatActivity <= 10f) ||
                                    (character.InAttack() && withinRange) ||
                                    (player.InAttack() && withinRange);

            if (!withinRange || !isAlerted || !(hasTarget || activelyFighting))
            {
                // When not engaged, the timer decays at 1.5 per second after 5 s without activity.
                // For example, a timer of 3 with a 0.25 s delta drops to 2.625.
                if (now - lastCombatActivity > 5f)
                {
                    timer = Mathf.Max(0f, timer - deltaTime * 1.5f);
                }
                return;
            }

            if (now >= nextReqCheckTime)
            {
                nextReqCheckTime = now + 2.0f;
                cachedCanTame = TamingRequirements.CanTame(player, character, out cachedFailReason);
            }

            // While taming is blocked the timer does not advance, and the fail reason is shown at
            // most every 10 s.
            if (!cachedCanTame)
            {
                if (now > nextRequirementWarning)
                {
                    nextRequirementWarning = now + 10f;
                    player.Message(MessageHud.MessageType.Center, cachedFailReason);
                }
                return;
            }

            timer += deltaTime;

            // Called on every tick once the timer passes 2 s.
            if (timer > 2f) TameMateRavenAdvice.OnCombatDuelStarted(player, character);

            // A HUD hint every 10 s: the peaceful route, trophy present, or trophy missing.
            if (now > nextFeedback)
            {
                nextFeedback = now + 10f;
                if (character.GetMaxHealth() <= 60f || TamingRequirements.IsPeacefulTameOnly(character))
                {
                    player.Message(MessageHud.MessageType.HUD, $"🌾 {character.GetHoverName()}: Doma con comida o noquéalo a puño limpio.");
                }
                else if (UniversalTamingEngine.PlayerHasTrophyForCreature(player, character, out _))
                {
                    player.Message(MessageHud.MessageType.HUD, $"⚔️ Duelo con {character.GetHoverName()}: ¡Trofeo activo! Debilítalo al umbral de salud del preset.");
                }
                else
                {
                    player.Message(MessageHud.MessageType.HUD, $"⚔️ Duelo con {character.GetHoverName()}: Falta su Trofeo en tu mochila para someterlo.");
                }
            }

            float subduedThreshold = TameMateConfig.CombatSubdueHealthThreshold != null
                ? TameMateConfig.CombatSubdueHealthThreshold.Value : 0.35f;

            bool bossOrTier10 = character.IsBoss() || (int)SupremeTierEngine.GetTier(character) >= 10;
            float effectiveThreshold = bossOrTier10 ? Mathf.Min(0.25f, subduedThreshold) : RevisionPolicy.CombatThreshold(0.35f, subduedThreshold);

            // Bosses need 10 s of duel time and others need 2 s, though activity within the last
            // 15 s also satisfies the condition below.
            float minimumDuelTime = character.IsBoss() ? 10f : 2f;

            // For example, a boss with a configured 0.35 threshold gets 0.25. At 20% health with
            // the time condition met, it is tamed if the player holds its trophy.
            if (character.GetHealthPercentage() <= effectiveThreshold && (timer >= minimumDuelTime || inAttack))
            {
                if (character.GetMaxHealth() <= 60f || TamingRequirements.IsPeacefulTameOnly(character) ||
                    UniversalTamingEngine.PlayerHasTrophyForCreature(player, character, out _))
                {
                    CompleteTaming(player);
                }
            }
        }

        private void CompleteTaming(Player player)
        {
            // CompleteCombatTaming may stop at one of its own gates, yet the tracker is destroyed
            // either way.
            UniversalTamingEngine.CompleteCombatTaming(character, player);
            Destroy(this);
        }
    }

    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class UniversalTamingCharacterAwakePatch
    {
        /// <summary>
        /// A Postfix, so the Character is fully initialised. The same creature can also reach
        /// EnsureTameable through the AI Awake patches; the id set and the Tameable check keep that
        /// from adding a second diet or component.
        /// </summary>
        private static void Postfix(Character __instance)
        {
            if (__instance != null && !__instance.IsPlayer())
            {
                UniversalTamingEngine.EnsureTameable(__instance.GetBaseAI(), __instance);
            }
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "Awake")]
    internal static class UniversalTamingMonsterAiAwakePatch
    {
        private static void Postfix(MonsterAI __instance)
        {
            if (__instance != null)
            {
                // Non-player MonsterAI creatures go through EnsureTameable, so they receive both
                // the Tameable and a diet.
                Character c = __instance.GetComponent<Character>();
                if (c != null && !c.IsPlayer())
                {
                    UniversalTamingEngine.EnsureTameable(__instance, c);
                }
            }
        }
    }

    [HarmonyPatch(typeof(AnimalAI), "Awake")]
    internal static class UniversalTamingAnimalAiAwakePatch
    {
        private static void Postfix(AnimalAI __instance)
        {
            if (__instance != null)
            {
                // AnimalAI creatures reach EnsureTameable too, but since they are not MonsterAI
                // they get a Tameable and no diet.
                Character c = __instance.GetComponent<Character>();
                if (c != null && !c.IsPlayer())
                {
                    UniversalTamingEngine.EnsureTameable(__instance, c);
                }
            }
        }
    }
}
