/*
 * Extends creature hover text and redirects interaction clicks on tamed creatures. The hover
 * postfix builds one of two suffixes, a taming guide for wild creatures and a stats panel for
 * tamed ones. Each suffix is cached by instance ID for a short interval, so the text is not
 * rebuilt every frame. The Interact and UseItem prefixes give the local player saddlebag, unequip,
 * evolution and equipment actions on tamed pets and show the taming block reason on wild ones.
 * Otherwise they let the game's own method run, and after an evolution they clear the hover
 * caches.
 */
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace TameMate
{
    // =======================================================================
    // INFORMACIÓN AL PASAR EL CURSOR
    // =======================================================================

    [HarmonyPatch(typeof(Tameable), "GetHoverText")]
    internal static class TameHoverPatch {
        /// <summary>
        /// Tamed and untamed suffixes are cached separately. Each is valid only for the matching
        /// instance ID until its compute time passes.
        /// </summary>
        private static int s_lastHoveredId;
        private static float s_nextHoverComputeTime;
        private static bool s_cachedCommittedCombat;
        private static int s_lastUntamedHoveredId;
        private static float s_nextUntamedHoverComputeTime;
        private static float s_nextApexInstinctRewardTime;
        private static string s_cachedHoverSuffix = "";
        private static float s_cachedHealth = -1f;
        private static int s_cachedOrder = -1;
        private static int s_cachedStance = -1;
        private static string s_cachedUntamedHoverSuffix = "";

        /// <summary>
        /// Zeroing the IDs and times makes the next hover rebuild both suffixes. The skill-reward
        /// timer is left as it is.
        /// </summary>
        internal static void InvalidateCache() {
            s_lastHoveredId = 0;
            s_nextHoverComputeTime = 0f;
            s_cachedHoverSuffix = "";
            s_cachedHealth = -1f;
            s_cachedCommittedCombat = false;
            s_lastUntamedHoveredId = 0;
            s_nextUntamedHoverComputeTime = 0f;
            s_cachedUntamedHoverSuffix = "";
        }

        private static void Postfix(Tameable __instance, ref string __result) {
            // While the command wheel is open the hover text is blanked entirely.
            if (CommandWheel.IsOpen) {
                __result = "";
                return;
            }

            Character pet = __instance ? __instance.GetComponent<Character>() : null;
            if (!pet) return;

            float now = Time.time;
            int petId = pet.GetInstanceID();

            // Untamed creatures that the external mount bridge supports take the tamed branch
            // below.
            if (!pet.IsTamed() && !ExternalMountBridge.Supports(pet)) {
                // For creatures not limited to peaceful taming, the vanilla hunger word is
                // removed. If the text then has a parenthesis and mentions minutes or a percent,
                // everything from the first parenthesis on is cut. This runs before the cache
                // check, on every call, because the vanilla text arrives fresh each time.
                if (!TamingRequirements.IsPeacefulTameOnly(pet)) {
                    __result = __result.Replace("Hambriento", "").Replace("Hungry", "");
                    int paren = __result.IndexOf("(");
                    if (paren >= 0) {
                        if (__result.IndexOf("min", System.StringComparison.OrdinalIgnoreCase) >= 0 || __result.IndexOf("%", System.StringComparison.OrdinalIgnoreCase) >= 0) {
                            __result = __result.Substring(0, paren).Trim();
                        }
                    }
                }

                // Cache hit: the same wild creature within 0.85 s of the last build.
                if (petId == s_lastUntamedHoveredId && now < s_nextUntamedHoverComputeTime) {
                    __result = __result + s_cachedUntamedHoverSuffix;
                    return;
                }

                StringBuilder wild = new StringBuilder(128);
                wild.Append('\n').Append(SupremeTierEngine.GetTierBadge(pet));
                string wildAttributes = SupremeTierEngine.GetTierAttributesSummary(pet);
                if (!string.IsNullOrEmpty(wildAttributes)) {
                    wild.Append('\n').Append(wildAttributes);
                }

                string blockReason;
                if (TamingRequirements.CanTame(Player.m_localPlayer, pet, out blockReason)) {
                    // Creatures marked for peaceful taming, or with 60 max health or less, are
                    // shown the food or knockout route; stronger ones need their trophy.
                    if (TamingRequirements.IsPeacefulTameOnly(pet) || pet.GetMaxHealth() <= 60f) {
                        wild.Append("\n<color=#88DDFF>🌾 [DOMA PACÍFICA CON COMIDA]</color>\n<color=#CCCCCC>(Aliméntalo en corral/suelo o noquéalo a puño limpio)</color>");
                    } else {
                        string trophyName;
                        if (UniversalTamingEngine.PlayerHasTrophyForCreature(Player.m_localPlayer, pet, out trophyName)) {
                            wild.Append("\n<color=#55FF88>⚔\uFE0F [DOMA POR COMBATE AUTORIZADA]</color>\n<color=#CCCCCC>(Portas su Trofeo · Debilítalo al umbral de vida del preset para someterlo)</color>");
                        } else {
                            wild.Append("\n<color=#FFCC00>⚔\uFE0F [REQUIERE PORTAR SU TROFEO]</color>\n<color=#CCCCCC>(Lleva su Trofeo en inventario y debilítalo al umbral del preset para someterlo)</color>");
                        }
                    }
                } else {
                    wild.Append("\n<color=#FF5555>🔒 [DOMA BLOQUEADA]</color> <color=#FFDD88>" + blockReason + "</color>");
                }

                // Bestiary info, when present, is appended as it is and also triggers the skill
                // reward below.
                string bestiaryInfo = SupremeTierEngine.GetBestiaryTamingInfo(__instance, pet);
                if (!string.IsNullOrEmpty(bestiaryInfo)) {
                    wild.Append(bestiaryInfo);
                    // The skill gain is limited by one shared timer to once per 10 s, however many
                    // creatures are hovered.
                    if (Player.m_localPlayer && now >= s_nextApexInstinctRewardTime) {
                        s_nextApexInstinctRewardTime = now + 10f;
                        SkillsEngine.RaiseApexInstinct(Player.m_localPlayer, 0.5f);
                    }
                }

                // Stores the wild suffix with its instance ID and a 0.85 s expiry; the tamed cache
                // fields are left untouched.
                s_cachedUntamedHoverSuffix = wild.ToString();
                s_lastUntamedHoveredId = petId;
                s_nextUntamedHoverComputeTime = now + 0.85f;
                __result = __result + s_cachedUntamedHoverSuffix;
                return;
            }

            float health = pet.GetHealth();
            // The tamed cache is reused for 0.65 s, but only while the same pet's health stays
            // within 2 of the cached value. Example: cached 100 and now 98.5 reuses the cache,
            // while now 97 rebuilds it.
            if (petId == s_lastHoveredId && now < s_nextHoverComputeTime && Mathf.Abs(health - s_cachedHealth) < 2f) {
                // The vanilla text is fresh on each call, so the frightened-to-engaged rewrite is
                // applied again on cache hits using the cached combat flag.
                if (s_cachedCommittedCombat) {
                    if (__result.IndexOf("asustad", System.StringComparison.OrdinalIgnoreCase) >= 0 || __result.IndexOf("frighten", System.StringComparison.OrdinalIgnoreCase) >= 0) {
                        __result = __result.Replace("asustado", "en combate").Replace("asustada", "en combate").Replace("Asustado", "En combate").Replace("Asustada", "En combate").Replace("frightened", "engaged").Replace("Frightened", "Engaged");
                    }
                }
                __result = __result + s_cachedHoverSuffix;
                return;
            }

            BaseAI ai = pet.GetBaseAI();
            CompanionOrder order = CompanionState.Order(pet);
            CompanionStance stance = CompanionState.Stance(pet);
            // A pet counts as in combat when it is ordered to attack, is set aggressive, or is
            // defensive with a current target that passes the hostile check.
            bool committedCombat = order == CompanionOrder.Attack || stance == CompanionStance.Aggressive ||
                                   (stance == CompanionStance.Defensive && ai && CompanionRuntime.IsHostileCandidate(pet, ai.GetTargetCreature()));
            s_cachedCommittedCombat = committedCombat;
            if (committedCombat) {
                if (__result.IndexOf("asustad", System.StringComparison.OrdinalIgnoreCase) >= 0 || __result.IndexOf("frighten", System.StringComparison.OrdinalIgnoreCase) >= 0) {
                    __result = __result.Replace("asustado", "en combate").Replace("asustada", "en combate").Replace("Asustado", "En combate").Replace("Asustada", "En combate").Replace("frightened", "engaged").Replace("Frightened", "Engaged");
                }
            }

            // All stats are read fresh on a rebuild but none are part of the cache key. Point
            // changes can therefore show up to 0.65 s late unless InvalidateCache is called.
            int level = CompanionState.Level(pet);
            int xp = CompanionState.Xp(pet);
            int points = CompanionState.Points(pet);
            int healthPts = CompanionState.Stat(pet, CompanionStat.Health);
            int staminaPts = CompanionState.Stat(pet, CompanionStat.Stamina);
            int damagePts = CompanionState.Stat(pet, CompanionStat.Damage);
            int defensePts = CompanionState.Stat(pet, CompanionStat.Defense);
            int speedPts = CompanionState.Stat(pet, CompanionStat.Speed);
            int foodPts = CompanionState.Stat(pet, CompanionStat.Food);

            StringBuilder sb = new StringBuilder(512);
            // Header line: tier badge, then level and XP against the XP needed for the current
            // level.
            sb.Append('\n').Append(SupremeTierEngine.GetTierBadge(pet)).Append(" · <color=#E8C673>TameMate</color> · Nv. ").Append(level).Append(" · XP ").Append(xp).Append('/').Append(CompanionState.XpForLevel(level));

            string attributes = SupremeTierEngine.GetTierAttributesSummary(pet);
            if (!string.IsNullOrEmpty(attributes)) {
                sb.Append('\n').Append(attributes);
            }

            sb.Append("\nSalud ").Append(Mathf.CeilToInt(health)).Append('/').Append(Mathf.CeilToInt(pet.GetMaxHealth())).Append(" · Grupo ").Append(CompanionState.Group(pet));
            sb.Append(" · ").Append(StanceName(stance)).Append(" · ").Append(OrderName(order));

            // Both words are pluralised together: 1 gives 'punto disponible' and 2 gives 'puntos
            // disponibles'.
            if (points > 0) {
                sb.Append("\n<color=#76C7FF>").Append(points).Append(" punto").Append(points == 1 ? "" : "s").Append(" disponible").Append(points == 1 ? "" : "s").Append(" en Atributos</color>");
            }

            // The percentages shown use fixed per-point rates: 5% health, 5% stamina, 3% damage,
            // 2% defence, 1% speed and 4% food. For example, 4 damage points show as '+12% (4p)'.
            // The food rate matches the 0.04 multiplier in the fed-duration patch.
            sb.Append("\nAtributos: Salud +").Append(healthPts * 5).Append("% (").Append(healthPts).Append("p) · Aguante +").Append(staminaPts * 5).Append("% (").Append(staminaPts).Append("p) · Daño +").Append(damagePts * 3).Append("% (").Append(damagePts).Append("p)");
            sb.Append("\nDefensa +").Append(defensePts * 2).Append("% (").Append(defensePts).Append("p) · Velocidad +").Append(speedPts).Append("% (").Append(speedPts).Append("p) · Alimento +").Append(foodPts * 4).Append("% (").Append(foodPts).Append("p)");

            if (CompanionState.Recovering(pet)) {
                sb.Append("\nRecuperándose: ").Append(Mathf.CeilToInt(CompanionState.RecoveryRemaining(pet))).Append(" s");
            }
            if (CompanionState.HasNecroFury(pet)) {
                sb.Append("\n<color=#FF7700>🔥 Furia Necrótica activa (+25% Daño y Toque Venenoso)</color>");
            }
            if (CompanionState.HasSpectralVeil(pet)) {
                sb.Append("\n<color=#00FFAA>👻 Velo Espectral activo (+35% Evasión de Daño)</color>");
            }

            string cataclysm = CataclysmIntegration.Describe(pet);
            if (!string.IsNullOrEmpty(cataclysm)) {
                sb.Append('\n').Append(cataclysm);
            }

            string season = SeasonBridge.Describe(pet);
            if (!string.IsNullOrEmpty(season)) {
                sb.Append('\n').Append(season);
            }

            if (EpicMMOBridge.IsInstalled) {
                int playerLevel = EpicMMOBridge.PlayerLevel;
                float damageBonus = EpicMMOBridge.CompanionPhysicalDamageBonus * 100f;
                sb.Append("\n<color=#C8A2C8>Vínculo MMO:</color> Jugador Nv. ").Append(playerLevel).Append(" (Daño +").Append(Mathf.RoundToInt(damageBonus)).Append("%)");
            }

            // The evolution prompt and the equipment summary are appended with no leading newline,
            // so any line break has to come from the returned strings.
            string evolutionPrompt = EvolutionItems.GetEvolutionHoverPrompt(Player.m_localPlayer, pet);
            if (!string.IsNullOrEmpty(evolutionPrompt)) {
                sb.Append(evolutionPrompt);
            }

            sb.Append("\n[<color=#FFE082>Mayús + E</color>] Alforjas");

            string equipment = CompanionEquipment.GetEquipmentHoverSummary(pet);
            if (!string.IsNullOrEmpty(equipment)) {
                sb.Append(equipment);
            }

            // Stores the suffix together with the ID, the health and a compute time 0.65 s ahead,
            // which the check above compares against.
            s_cachedHoverSuffix = sb.ToString();
            s_lastHoveredId = petId;
            s_cachedHealth = health;
            s_cachedOrder = (int)order;
            s_cachedStance = (int)stance;
            s_nextHoverComputeTime = now + 0.65f;
            __result = __result + s_cachedHoverSuffix;
        }

        private static string OrderName(CompanionOrder order) {
            switch (order) {
                case CompanionOrder.Follow: return "Sígueme";
                case CompanionOrder.Stay: return "Quédate";
                case CompanionOrder.MoveTo: return "Ve allí";
                case CompanionOrder.Guard: return "Protege";
                case CompanionOrder.Patrol: return "Patrulla";
                case CompanionOrder.Home: return "A casa";
                case CompanionOrder.Attack: return "Ataca";
                // Orders or stances without a label fall back to the enum's name.
                default: return order.ToString();
            }
        }

        private static string StanceName(CompanionStance stance) {
            switch (stance) {
                case CompanionStance.Passive: return "Pasivo";
                case CompanionStance.Flee: return "Huir";
                case CompanionStance.Defensive: return "Defensivo";
                case CompanionStance.Neutral: return "Neutral";
                case CompanionStance.Aggressive: return "Agresivo";
                default: return stance.ToString();
            }
        }
    }

    // =======================================================================
    // INTERACCIÓN CON COMPAÑEROS
    // =======================================================================

    [HarmonyPatch(typeof(Tameable), "Interact")]
    internal static class TameInteractPatch {
        private static bool Prefix(Tameable __instance, Humanoid user, bool hold, bool alt, ref bool __result) {
            // Hold interactions always go straight to the game's method.
            if (hold) return true;

            Player player = user as Player;
            if (player != null && player == Player.m_localPlayer) {
                Character pet = __instance ? __instance.GetComponent<Character>() : null;
                if (pet && pet.IsTamed()) {
                    // Checks run in order, and the first that succeeds uses up the interaction:
                    // Shift or crouch opens the saddlebags, Alt unequips a humanoid pet, then an
                    // evolution from the inventory is tried. A step that fails falls through to
                    // the next one, and if none succeeds the game's Interact runs.
                    if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) || player.IsCrouching()) {
                        if (CompanionSaddlebags.Open(player, pet)) {
                            __result = true;
                            return false;
                        }
                    }
                    if (alt || Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) {
                        if (CompanionEquipment.IsHumanoid(pet) && CompanionEquipment.TryUnequipAll(player, pet)) {
                            __result = true;
                            return false;
                        }
                    }
                    if (EvolutionItems.TryEvolveWithInventory(player, pet)) {
                        // Clears both hover caches so the evolved pet's new stats show on the next
                        // hover instead of after the cache expires.
                        TameHoverPatch.InvalidateCache();
                        EvolutionItems.InvalidateHoverPromptCache();
                        __result = true;
                        return false;
                    }
                } else {
                    string reason;
                    // A wild creature that fails the taming requirements shows the reason on
                    // screen. The vanilla interaction is then skipped with a false result.
                    if (pet && !pet.IsTamed() && !TamingRequirements.CanTame(player, pet, out reason)) {
                        player.Message(MessageHud.MessageType.Center, reason, 0, null, false);
                        __result = false;
                        return false;
                    }
                }
            }
            // Other players, and the local player in any case not handled above, reach the game's
            // method unchanged.
            return true;
        }
    }

    [HarmonyPatch(typeof(Tameable), "UseItem")]
    internal static class TameUseItemPatch {
        private static bool Prefix(Tameable __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result) {
            Player player = user as Player;
            if (player != null && player == Player.m_localPlayer) {
                Character pet = __instance ? __instance.GetComponent<Character>() : null;
                if (pet && pet.IsTamed()) {
                    // Evolution is tried before equipping, so an item that can evolve the pet is
                    // never equipped to it. Anything that neither step accepts goes on to the
                    // game's UseItem.
                    if (EvolutionItems.TryEvolveWithItem(player, pet, item)) {
                        TameHoverPatch.InvalidateCache();
                        EvolutionItems.InvalidateHoverPromptCache();
                        __result = true;
                        return false;
                    }
                    if (CompanionEquipment.TryEquip(player, pet, item, false)) {
                        __result = true;
                        return false;
                    }
                } else {
                    string reason;
                    if (pet && !pet.IsTamed() && !TamingRequirements.CanTame(player, pet, out reason)) {
                        player.Message(MessageHud.MessageType.Center, reason, 0, null, false);
                        __result = false;
                        return false;
                    }
                }
            }
            return true;
        }
    }
}
