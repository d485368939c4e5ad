/*
 * Adds companion ascension elixirs, boss-trophy stand interactions and a scene-cleanup guard on
 * top of a core assembly reached only through reflection. Register binds delegates to that
 * assembly's static methods, configures PassiveRuntime0736, adds localized words and creates
 * cauldron items; the item paths depend on those delegates. Using an elixir goes through the
 * Humanoid.UseItem prefix into TryItem, which checks target, tier, ownership and network authority
 * before removing one item and applying the tier. Guide text is cached per language, and a
 * finalizer on ZNetScene.RemoveObjects drops dead view registrations when one specific null
 * reference failure occurs.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
namespace TameMate.SoldaVia
{
    public static class AscensionRuntime0736
    {
        /// <summary>
        /// Open-instance delegate over Localization's AddWord(string, string), found by reflection:
        /// the Localization instance is passed as the first argument, as RegisterWords does.
        /// </summary>
        static readonly Action<Localization, string, string> AddWord = (Action<Localization, string, string>)Delegate.CreateDelegate(typeof(Action<Localization, string, string>), AccessTools.Method(typeof(Localization), "AddWord", new[] { typeof(string), typeof(string) }));
        /// <summary>
        /// These delegates are bound by Register and are null until then; TryItem and TryInventory
        /// treat a null tier as not ready.
        /// </summary>
        static Func<Character, int> tier; static Func<Character, long> owner;
        static Action<Character, int, string> apply; static Func<Player, Character, ItemDrop.ItemData, bool> use;
        /// <summary>
        /// Guides holds one cached guide per ModLanguage.Index value. advisedPlayer is the instance
        /// id of the last local player shown the chapter advice. registered lets Register's setup
        /// run once.
        /// </summary>
        static readonly string[] Guides = new string[2]; static int advisedPlayer; static bool registered;
        public static string Text(string spanish, string english) { return ModLanguage.IsEnglish ? english : spanish; }
        public static void RegisterWords()
        {
            // With no Localization instance, no words are added here, so the $tm0736_elixir keys
            // that Register uses as item names get no entry from this method.
            if (Localization.instance == null) return;
            String explanation = Text("Elixir retirado: sin receta. Cataclísmico y No-muerto proceden de sus apariciones especiales. Este frasco no convierte criaturas ni se consume.", "Retired elixir: no recipe. Cataclysmic and Undead come from their special spawns. This bottle does not convert creatures or get consumed.");
            // Two keys share the same retired-elixir explanation text.
            AddWord(Localization.instance, "tm071_text_388", explanation);
            AddWord(Localization.instance, "tm071_text_395", explanation);
            // Each recipe gets a name key tm0736_elixir_<To> and a matching _desc key, which
            // Register references with a leading $. Example: a recipe with To 4 adds
            // tm0736_elixir_4 and tm0736_elixir_4_desc, and names its source tier through
            // TierName(From).
            foreach (AscensionRecipe0736 recipe in AscensionCatalogue0736.Recipes)
            { String id = "tm0736_elixir_" + recipe.To; AddWord(Localization.instance, id, Text("Elixir de Ascensión ", "Ascension Elixir: ") + recipe.Tier); AddWord(Localization.instance, id + "_desc", Text("Asciende una doma de ", "Ascends a tamed companion from ") + TierName(recipe.From) + Text(" a ", " to ") + recipe.Tier + Text(". Usa este elixir sobre tu compañero. Conserva especie, estrellas, puntos, alforjas y estado No-muerto. No rellena el aguante gastado.", ". Use this elixir on your companion. Retains species, stars, points, saddlebags and Undead state. Does not refill spent stamina.")); }
        }
        public static void Register(Type core)
        {
            // registered is set only at the very end, after every item has been added, so a throw
            // partway through leaves it false.
            if (registered) return; Assembly asm = core.Assembly;
            // GetType with throwOnError true makes a missing core type throw here instead of
            // leaving delegates null.
            Type engine = asm.GetType("TameMate.SupremeTierEngine", true);
            ParameterExpression p = Expression.Parameter(typeof(Character));
            // The compiled lambda calls the static GetTier(Character) and converts its result to
            // int. This lets the code here compare tiers with recipe From/To numbers without
            // referencing the tier type.
            tier = Expression.Lambda<Func<Character, int>>(Expression.Convert(Expression.Call(AccessTools.Method(engine, "GetTier", new[] { typeof(Character) }), p), typeof(int)), p).Compile();
            // owner is bound to the static CompanionState.Owner; TryItem treats a result of 0 as
            // no recorded owner.
            owner = (Func<Character, long>)Delegate.CreateDelegate(typeof(Func<Character, long>), AccessTools.Method(asm.GetType("TameMate.CompanionState", true), "Owner"));
            Type tierType = asm.GetType("TameMate.CreatureTier", true);
            ParameterExpression cp = Expression.Parameter(typeof(Character)), tierParam = Expression.Parameter(typeof(int)), tx = Expression.Parameter(typeof(string));
            // ApplyEvolution takes the core's CreatureTier type. The int parameter is converted to
            // that type inside the expression, so apply can be called directly with recipe.To.
            MethodCallExpression body = Expression.Call(AccessTools.Method(core, "ApplyEvolution"), cp, Expression.Convert(tierParam, tierType), tx);
            apply = Expression.Lambda<Action<Character, int, string>>(body, cp, tierParam, tx).Compile();
            // use binds the core's TryEvolveWithItem; TryInventory calls it with the item it
            // picks.
            use = (Func<Player, Character, ItemDrop.ItemData, bool>)Delegate.CreateDelegate(typeof(Func<Player, Character, ItemDrop.ItemData, bool>), AccessTools.Method(core, "TryEvolveWithItem"));
            // Passive delegates and localized words are set up before the items, so the $ keys
            // passed to the item configs below already have entries when Localization exists.
            PassiveRuntime0736.Configure(core); RegisterWords();
            foreach (AscensionRecipe0736 recipe in AscensionCatalogue0736.Recipes)
            {
                // Recipes targeting tier 3 or lower get no custom item from this loop, although
                // they still receive words and guide lines.
                if (recipe.To <= 3) continue;
                RequirementConfig[] req = new RequirementConfig[recipe.Items.Length];
                // Items and Amounts are paired by index, so Amounts needs at least as many entries
                // as Items.
                for (int i = 0; i < req.Length; i++) req[i] = new RequirementConfig { Item = recipe.Items[i], Amount = recipe.Amounts[i] };
                String key = "$tm0736_elixir_" + recipe.To;
                // Every ingredient is required, since RequireOnlyOneIngredient is false. Each
                // craft yields one elixir at the recipe's cauldron level.
                ItemConfig config = new ItemConfig { Name = key, Description = key + "_desc", CraftingStation = CraftingStations.Cauldron, MinStationLevel = recipe.StationLevel, Amount = 1, RequireOnlyOneIngredient = false, Requirements = req };
                // A failed AddItem throws, which stops registration before registered is set.
                if (!ItemManager.Instance.AddItem(new CustomItem(recipe.Id, recipe.Clone, config))) throw new InvalidOperationException("TameMate: could not register " + recipe.Id);
            }
            registered = true;
        }
        /// <summary>
        /// Tier 1 is always Feral. Other numbers map to the Tier name of the recipe whose To
        /// matches, and unknown numbers fall back to a generic localized label.
        /// </summary>
        static String TierName(int t) { if (t == 1) return "Feral"; foreach (AscensionRecipe0736 r in AscensionCatalogue0736.Recipes) if (r.To == t) return r.Tier; return Text("tier especial", "special tier"); }
        /// <summary>
        /// Shows a centered HUD message in the current language; a null player gets nothing.
        /// </summary>
        static void Tell(Player player, String es, String en) { if (player != null) player.Message(MessageHud.MessageType.Center, Text(es, en)); }
        /// <summary>
        /// Returns false only when the item is neither a recipe elixir nor a retired one, leaving
        /// it to other handlers. For any recognized elixir it returns true and sets result to true,
        /// even when a check fails and nothing happens. Each failing check returns before the
        /// inventory is touched, so the item is consumed only right before the tier is applied.
        /// </summary>
        public static bool TryItem(Player player, Character target, ItemDrop.ItemData item, out bool result)
        { result = false; String itemId = item == null || item.m_dropPrefab == null ? null : item.m_dropPrefab.name; AscensionRecipe0736 recipe = AscensionCatalogue0736.Find(itemId); if (recipe == null && !AscensionCatalogue0736.Retired(itemId)) return false; result = true;
            // Requires the local player, a tamed target, a positive stack, and that this exact
            // item object is still in the player's inventory.
            if (player == null || player != Player.m_localPlayer || target == null || !target.IsTamed() || item.m_stack < 1 || !player.GetInventory().GetAllItems().Contains(item)) return true;
            // Retired elixirs are recognized but never consumed or applied.
            if (recipe == null) { Tell(player, "Este elixir está retirado. Cataclísmico y No-muerto se obtienen por sus apariciones; el objeto no se consume.", "This elixir is retired. Cataclysmic and Undead come from their special spawns; the item is not consumed."); return true; }
            // tier stays null until Register has run.
            if (tier == null) { Tell(player, "La ascensión aún no está disponible; no se consumió el elixir.", "Ascension is not ready; no elixir was consumed."); return true; }
            // Allowed decides whether the current tier may use this recipe; on a mismatch, both
            // the companion and the elixir are left untouched.
            int current = tier(target); if (!AscensionCatalogue0736.Allowed(current, recipe)) { Tell(player, "Este elixir exige tier " + TierName(recipe.From) + ". Tu compañero conserva su estado y el elixir no se consume.", "This elixir requires tier " + TierName(recipe.From) + ". Your companion is unchanged and the elixir is not consumed."); return true; }
            // An owner of 0 counts as unowned and lets any player continue; otherwise only the
            // matching player id may ascend.
            long serverOwner = owner(target); if (serverOwner != 0L && serverOwner != player.GetPlayerID()) { Tell(player, "Solo el dueño puede ascender esta criatura.", "Only the owner can ascend this creature."); return true; }
            ZNetView view = target.GetComponent<ZNetView>(); if (view == null || !view.IsValid()) return true;
            // Only the recorded owner claims network ownership here. For an unowned creature, this
            // client's view must already be the owner to pass the next check.
            if (serverOwner == player.GetPlayerID() && !view.IsOwner()) view.ClaimOwnership();
            if (!view.IsOwner()) { Tell(player, "La criatura debe estar bajo tu autoridad de red; no se consumió el elixir.", "The creature must be under your network authority; no elixir was consumed."); return true; }
            // One item is removed before applying, and a failed removal skips the apply, so no
            // ascension happens without consuming an elixir.
            if (!player.GetInventory().RemoveItem(item, 1)) return true;
            apply(target, recipe.To, Text("Ascensión a ", "Ascension to ") + recipe.Tier);
            // The advice key includes the target tier, giving one entry per tier, with the full
            // guide as its body.
            AdviceFeature.Queue("tamemate_ascension_0736_" + recipe.To, Text("Ascensión: ", "Ascension: ") + recipe.Tier, Guide(), "tamemate_guide"); return true;
        }
        /// <summary>
        /// Returns false when the player, target or tier delegate is unusable; otherwise it picks
        /// one item from the inventory and returns what use reports for it.
        /// </summary>
        public static bool TryInventory(Player player, Character target)
        {
            if (player == null || player != Player.m_localPlayer || target == null || !target.IsTamed() || tier == null) return false;
            // expected is the recipe that follows the target's current tier, as given by Next, and
            // may be null.
            ItemDrop.ItemData next = null, retired = null, marrow = null, ecto = null; AscensionRecipe0736 expected = AscensionCatalogue0736.Next(tier(target));
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if (item == null || item.m_stack < 1 || item.m_dropPrefab == null) continue; String id = item.m_dropPrefab.name;
                // The expected recipe's item ends the scan at once. Other recipe elixirs keep the
                // first one seen in next, while marrow, ectoplasm and retired items each keep the
                // last one seen.
                if (expected != null && id == expected.Id) { next = item; break; } if (id == "TM_UndeadMarrow") marrow = item; else if (id == "TM_UndeadEctoplasm") ecto = item; else if (AscensionCatalogue0736.Find(id) != null && next == null) next = item; else if (AscensionCatalogue0736.Retired(id)) retired = item;
            }
            // Priority is the expected elixir, then any other recipe elixir, then marrow, then
            // ectoplasm, then a retired elixir. Example: carrying only a retired elixir and
            // ectoplasm picks the ectoplasm.
            ItemDrop.ItemData chosen = next ?? marrow ?? ecto ?? retired; return chosen != null && use(player, target, chosen);
        }
        /// <summary>
        /// Harmony prefix logic: true lets Humanoid.UseItem run, false skips it. Non-elixir items
        /// pass through, but every recognized elixir returns false, so it never reaches the
        /// original UseItem even when nothing is applied.
        /// </summary>
        public static bool InventoryPrefix(Humanoid user, Inventory inventory, ItemDrop.ItemData item)
        {
            String id = item == null || item.m_dropPrefab == null ? null : item.m_dropPrefab.name;
            if (AscensionCatalogue0736.Find(id) == null && !AscensionCatalogue0736.Retired(id)) return true;
            // Only the local player's own inventory, or a null inventory argument, is handled, and
            // the item must still be in it.
            Player player = user as Player; if (player == null || player != Player.m_localPlayer || (inventory != null && inventory != player.GetInventory()) || !player.GetInventory().GetAllItems().Contains(item)) return false;
            // The target is the tamed creature the player is hovering over; without one, a hint is
            // shown instead of using the elixir on the player.
            Character target = player.GetHoverCreature(); if (target == null || !target.IsTamed()) { Tell(player, "Apunta a tu criatura domada para usar el elixir. No se consume en el jugador.", "Aim at your tamed creature to use the elixir. It is not consumed by the player."); return false; }
            // TryItem's own messages report the outcome. Its return value is not needed because
            // the original call is skipped either way.
            bool result; TryItem(player, target, item, out result); return false;
        }
        public static string Guide()
        {
            // The guide is cached per language index, so each language's text is built once and
            // then reused by TryItem's advice and by GuideChapter.
            int index = ModLanguage.Index(); if (Guides[index] != null) return Guides[index];
            System.Text.StringBuilder b = new System.Text.StringBuilder(Text("<b>ASCENSIÓN DE COMPAÑEROS</b>\nFeral → Alpha → Apex → Frostborn → Primal → Astral → Infernal → Ancestral → Supreme.\n\n", "<b>COMPANION ASCENSION</b>\nFeral → Alpha → Apex → Frostborn → Primal → Astral → Infernal → Ancestral → Supreme.\n\n"));
            // Writes one line per recipe: the tier name, then Workbench when To is 2 or Cauldron
            // otherwise, then the station level, then the ingredients joined by +. Example: Items
            // {A, B} with Amounts {3, 2} gives 3 A + 2 B. Names come from
            // TrophyTransactions.SharedName and are localized only when a Localization instance
            // exists.
            foreach (AscensionRecipe0736 r in AscensionCatalogue0736.Recipes) { b.Append("<b>").Append(r.Tier).Append("</b>: ").Append(Text(r.To == 2 ? "Mesa de trabajo" : "Caldero", r.To == 2 ? "Workbench" : "Cauldron")).Append(" ").Append(r.StationLevel).Append("\n"); for (int i = 0; i < r.Items.Length; i++) { if (i > 0) b.Append(" + "); String name = TrophyTransactions.SharedName(r.Items[i]); b.Append(r.Amounts[i]).Append(" ").Append(Localization.instance == null ? name : Localization.instance.Localize(name)); } b.Append('\n'); }
            b.Append(Text("\n<b>Uso:</b> lleva el elixir y pulsa E apuntando a tu doma, o úsalo directamente desde inventario/barra. Se exige el escalón anterior y propiedad de la criatura. Solo se consume un elixir al ascender. El requisito se revalida al usarlo. Se conservan especie, estrellas, puntos, alforjas y estado No-muerto; no se rellena el aguante gastado.\n\n<b>Variantes especiales:</b> Cataclísmico y No-muerto proceden de sus apariciones y reanimaciones. No tienen receta ni forman parte de la escalera. Las domas especiales y los objetos antiguos se conservan; los elixires retirados ya no convierten ni se consumen. Un Cataclísmico no puede saltar a Supreme por elixir.\n\n<b>Materiales y crianza:</b> Sangre Alpha, Esencia Apex y los materiales especiales provienen de criaturas compatibles. La crianza conserva sus mutaciones y la influencia de Luna de Sangre. Los efectos temporales de tuétano y ectoplasma siguen disponibles. La frecuencia de eventos depende de la dificultad.", "\n<b>Use:</b> carry the elixir and press E while aiming at your tame, or use it directly from inventory/hotbar. Requires the previous tier and creature ownership. Only one elixir is consumed per ascension; requirements are checked again on use. Species, stars, points, saddlebags and Undead state are retained; spent stamina is not refilled.\n\n<b>Special variants:</b> Cataclysmic and Undead come from their special spawns and reanimations. They have no recipe and are outside the ladder. Existing special tames and old items are retained; retired elixirs no longer convert or get consumed. A Cataclysmic cannot skip to Supreme through an elixir.\n\n<b>Materials and breeding:</b> Alpha Blood, Apex Essence and special materials come from compatible creatures. Breeding retains mutations and Blood Moon influence. Temporary marrow and ectoplasm effects remain available. Event frequency depends on difficulty."));
            return Guides[index] = b.ToString();
        }
        /// <summary>
        /// Only chapter 6 is filled in; other chapters keep the caller's title and body. The advice
        /// is queued again only when the local player's Unity instance id differs from the stored
        /// one, so it appears once per player object rather than on every view.
        /// </summary>
        public static void GuideChapter(int chapter, ref String title, ref String body)
        { if (chapter != 6) return; title = Text("6. TIERS, ELIXIRES Y VARIANTES ESPECIALES", "6. TIERS, ELIXIRS AND SPECIAL VARIANTS"); body = Guide(); if (Player.m_localPlayer != null && advisedPlayer != Player.m_localPlayer.GetInstanceID()) { advisedPlayer = Player.m_localPlayer.GetInstanceID(); AdviceFeature.Queue("tamemate_ascension_0736", Text("El camino hasta Supreme", "The path to Supreme"), body, "tamemate_guide"); } }
    }

    /// <summary>
    /// Priority.First places this prefix ahead of lower-priority prefixes on this UseItem overload,
    /// so elixirs are intercepted early.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "UseItem", new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(bool) })]
    static class AscensionInventoryPatch0736
    { [HarmonyPriority(Priority.First)] [HarmonyPrefix] static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item) { return AscensionRuntime0736.InventoryPrefix(__instance, inventory, item); } }

    /// <summary>
    /// Handles boss passive interactions on item stands by calling the core's BossPassiveEngine
    /// through delegates bound in Configure.
    /// </summary>
    public static class PassiveRuntime0736
    {
        /// <summary>
        /// All of these are null until Configure runs. While resolve is unbound, StandKey returns
        /// null, which makes the stand methods fall through.
        /// </summary>
        static Func<String, String> resolve, name, trophy; static Func<Player, String, int> rank, count; static Func<int, int> cost; static Func<Player, String, bool> offer;
        public static void Configure(Type core)
        { Type engine = core.Assembly.GetType("TameMate.BossPassiveEngine", true); resolve = (Func<String, String>)Delegate.CreateDelegate(typeof(Func<String, String>), AccessTools.Method(engine, "ResolveBossKey")); name = (Func<String, String>)Delegate.CreateDelegate(typeof(Func<String, String>), AccessTools.Method(engine, "GetBossName")); trophy = (Func<String, String>)Delegate.CreateDelegate(typeof(Func<String, String>), AccessTools.Method(engine, "GetPrimaryTrophyPrefab")); rank = (Func<Player, String, int>)Delegate.CreateDelegate(typeof(Func<Player, String, int>), AccessTools.Method(engine, "GetActiveRank")); count = (Func<Player, String, int>)Delegate.CreateDelegate(typeof(Func<Player, String, int>), AccessTools.Method(engine, "CountBossTrophies")); cost = (Func<int, int>)Delegate.CreateDelegate(typeof(Func<int, int>), AccessTools.Method(engine, "GetTrophiesNeededForNextRank")); offer = (Func<Player, String, bool>)Delegate.CreateDelegate(typeof(Func<Player, String, bool>), AccessTools.Method(engine, "TryOfferTrophyForUpgrade")); }
        /// <summary>
        /// Always returns false.
        /// </summary>
        public static bool ExcludeVanillaTrophy(String key) { return false; }
        /// <summary>
        /// Resolves the boss key from the item currently on the stand, and falls back to the
        /// stand's guardian power name when that gives nothing.
        /// </summary>
        static String StandKey(ItemStand stand) { if (stand == null || resolve == null) return null; String key = resolve(stand.m_currentItemName); if (string.IsNullOrEmpty(key) && stand.m_guardianPower != null) key = resolve(stand.m_guardianPower.name); return key; }
        /// <summary>
        /// Prefix-style result: true keeps the stand's normal interaction, false replaces it. It
        /// acts only for the local player with the alternate action or a Shift key held, and only
        /// on stands that have a boss key. A held press is swallowed without an offer, so holding
        /// the key does not offer trophies repeatedly.
        /// </summary>
        public static bool StandPrefix(ItemStand stand, Humanoid user, bool hold, bool alt)
        { Player player = user as Player; if (player == null || player != Player.m_localPlayer || (!alt && !Input.GetKey(KeyCode.LeftShift) && !Input.GetKey(KeyCode.RightShift))) return true; String key = StandKey(stand); if (string.IsNullOrEmpty(key)) return true; if (hold) return false; offer(player, key); return false; }
        /// <summary>
        /// Appends a passive line to the hover text. At rank 3 or higher it shows the maximum;
        /// otherwise it shows the next rank, that rank's trophy cost and the carried count.
        /// Example: rank 1 shows (2/3) with cost(1) trophies.
        /// </summary>
        public static void StandHover(ItemStand stand, ref String text)
        { Player player = Player.m_localPlayer; String key = StandKey(stand); if (player == null || string.IsNullOrEmpty(key)) return; int current = rank(player, key); if (current >= 3) { text += AscensionRuntime0736.Text("\nPasiva al máximo: ", "\nPassive at maximum: ") + name(key) + " (3/3)"; return; } String material = TrophyTransactions.SharedName(trophy(key)); if (Localization.instance != null) material = Localization.instance.Localize(material); text += AscensionRuntime0736.Text("\n[Mayús + E] Consagrar ", "\n[Shift + E] Consecrate ") + name(key) + " (" + (current + 1) + "/3) — " + cost(current) + " × " + material + AscensionRuntime0736.Text(" adicionales; llevas ", " extra; carrying ") + count(player, key) + AscensionRuntime0736.Text(". También puedes usar el trofeo desde el inventario.", ". You can also use the trophy from inventory."); }
    }
    /// <summary>
    /// Harmony finalizer on ZNetScene.RemoveObjects that recognizes one kind of failure and removes
    /// dead view registrations instead of letting the exception escape.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "RemoveObjects")]
    public static class SceneRemovalRecovery0736
    {
        /// <summary>
        /// True only for a NullReferenceException whose innermost frame outside UnityEngine
        /// namespaces is ZNetScene.RemoveObjects. A frame with no method or type also ends the walk
        /// with false.
        /// </summary>
        static bool NativeFailure(Exception error)
        {
            if (!(error is NullReferenceException)) return false;
            System.Diagnostics.StackTrace trace = new System.Diagnostics.StackTrace(error);
            for (int i = 0; i < trace.FrameCount; i++) { MethodBase method = trace.GetFrame(i).GetMethod(); Type t = method == null ? null : method.DeclaringType; if (t != null && t.Namespace != null && t.Namespace.StartsWith("UnityEngine", StringComparison.Ordinal)) continue; return t == typeof(ZNetScene) && method.Name == "RemoveObjects"; }
            return false;
        }
        [HarmonyFinalizer]
        public static Exception Finalizer(Exception __exception, Dictionary<ZDO, ZNetView> ___m_instances)
        {
            // Any other exception, or no exception at all, is returned unchanged.
            if (__exception == null || ___m_instances == null || !NativeFailure(__exception)) return __exception;
            // Stale entries are collected first because the dictionary cannot change while it is
            // being enumerated. A view counts as stale when Unity reports it destroyed or it has
            // no ZDO.
            List<KeyValuePair<ZDO, ZNetView>> stale = null; foreach (KeyValuePair<ZDO, ZNetView> pair in ___m_instances) if (!pair.Value || pair.Value.GetZDO() == null) { if (stale == null) stale = new List<KeyValuePair<ZDO, ZNetView>>(); stale.Add(pair); }
            if (stale == null) return __exception;
            int recovered = 0;
            // Each entry is rechecked and removed only if its key still maps to the same stale
            // view. The ZDO stays in world data with Created cleared, so the scene no longer
            // counts it as instantiated. Detailed warnings stop after five entries.
            foreach (KeyValuePair<ZDO, ZNetView> item in stale)
            { ZNetView current; if (___m_instances.TryGetValue(item.Key, out current) && ReferenceEquals(current, item.Value) && (!current || current.GetZDO() == null)) { ___m_instances.Remove(item.Key); item.Key.Created = false; if (recovered < 5) Debug.LogWarning("TameMate 0.7.37: recovered stale scene registration; ZDO=" + item.Key.m_uid + ", prefab=" + item.Key.GetPrefab() + ", position=" + item.Key.GetPosition() + ". World record retained."); recovered++; } }
            // If nothing was removed, the original exception still propagates.
            if (recovered == 0) return __exception;
            Debug.LogWarning("TameMate 0.7.37: recovered " + recovered + " invalid scene reference(s) after RemoveObjects failed. Native streaming resumes on its next update; source of premature destruction is not identified by this recovery.");
            // Returning null suppresses the RemoveObjects exception once at least one registration
            // has been removed.
            return null;
        }
    }
}
