/*
 * Registers a sea-boss creature and a reusable crafted horn through Jotunn, then sends inventory
 * use of the horn or a boss trophy through a Harmony prefix on Humanoid.UseItem, to either a
 * summon or a trophy offering. A horn summon checks the biome, world readiness, any live untamed
 * boss and nearby deep water before it spawns anything, and destroys the spawn again if it cannot
 * be validated. A separate postfix on Game.RPC_DiscoverClosestLocation lets the server generate
 * one missing altar per name and session, using ZoneSystem's private generation routine through
 * delegates built by MonstrumAltarRecovery.Configure. Feature.Register has to run first, because
 * it calls that Configure and applies every Harmony patch in the assembly. Small components lift a
 * sunken trophy back to the water surface and keep the boss's AI hunting.
 */
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using UnityEngine;

namespace TameMate.SoldaVia
{
    /// <summary>
    /// Lives as a component on ZoneSystem's GameObject, added on first need, so its attempted set
    /// and running flag last as long as that object does; the reflected delegates are static and
    /// shared.
    /// </summary>
    public sealed class MonstrumAltarRecovery : MonoBehaviour
    {
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("TameMate Altar Recovery");
        /// <summary>
        /// These stay null until Configure runs, and Request treats a null location as "not
        /// configured" and declines.
        /// </summary>
        private static Func<ZoneSystem, string, ZoneSystem.ZoneLocation> location;
        private static Func<ZoneSystem, ZoneSystem.ZoneLocation, System.Diagnostics.Stopwatch, ZPackage, System.Collections.IEnumerator> generate;
        private static Func<ZoneSystem, bool> busy;
        private static Func<ZoneSystem, float> budget;
        private static Action<ZoneSystem, float> setBudget;
        /// <summary>
        /// Altar names already tried this session; a name is added before generation starts, so a
        /// failed attempt is not retried either.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<string> attempted = new System.Collections.Generic.HashSet<string>();
        private bool running;

        /// <summary>
        /// Binds GetLocation and GenerateLocationsTimeSliced as open instance delegates, whose
        /// first argument is the ZoneSystem. It also compiles expression-tree accessors for the
        /// private coroutine and time-budget fields, so later calls avoid per-call reflection. The
        /// null check on location makes repeat calls do nothing.
        /// </summary>
        public static void Configure()
        {
            if (location != null) return;
            Type t = typeof(ZoneSystem);
            location = (Func<ZoneSystem, string, ZoneSystem.ZoneLocation>)Delegate.CreateDelegate(typeof(Func<ZoneSystem, string, ZoneSystem.ZoneLocation>), AccessTools.Method(t, "GetLocation", new[] { typeof(string) }));
            generate = (Func<ZoneSystem, ZoneSystem.ZoneLocation, System.Diagnostics.Stopwatch, ZPackage, System.Collections.IEnumerator>)Delegate.CreateDelegate(typeof(Func<ZoneSystem, ZoneSystem.ZoneLocation, System.Diagnostics.Stopwatch, ZPackage, System.Collections.IEnumerator>), AccessTools.Method(t, "GenerateLocationsTimeSliced", new[] { typeof(ZoneSystem.ZoneLocation), typeof(System.Diagnostics.Stopwatch), typeof(ZPackage) }));
            var z = System.Linq.Expressions.Expression.Parameter(t, "z");
            var value = System.Linq.Expressions.Expression.Parameter(typeof(float), "value");
            var f = System.Linq.Expressions.Expression.Field(z, AccessTools.Field(t, "m_generateLocationsCoroutine"));
            // Reads true while the game's own location-generation coroutine field is non-null,
            // which means a generation pass is in progress.
            busy = System.Linq.Expressions.Expression.Lambda<Func<ZoneSystem, bool>>(System.Linq.Expressions.Expression.NotEqual(f, System.Linq.Expressions.Expression.Constant(null, f.Type)), z).Compile();
            var budgetField = System.Linq.Expressions.Expression.Field(z, AccessTools.Field(t, "m_timeSlicedGenerationTimeBudget"));
            budget = System.Linq.Expressions.Expression.Lambda<Func<ZoneSystem, float>>(budgetField, z).Compile();
            // Shares the budgetField expression with the getter, so both accessors touch the same
            // private field.
            setBudget = System.Linq.Expressions.Expression.Lambda<Action<ZoneSystem, float>>(System.Linq.Expressions.Expression.Assign(budgetField, value), z, value).Compile();
        }

        /// <summary>
        /// Maps each of the three altar prefab names to the global key that must already be set;
        /// any other name gives null, and Request then declines.
        /// </summary>
        private static string Prerequisite(string name)
        {
            return name == "AltarAsmodeus_TW" ? "defeated_eikthyr" : name == "AltarSvalt_TW" ? "defeated_gdking" : name == "AltarVrykolathas_TW" ? "defeated_bonemass" : null;
        }

        /// <summary>
        /// Runs on the server for every closest-location discovery. It acts only for pin type 9,
        /// only without discoverAll, only for an unlocked altar that has no instance yet, and only
        /// when no other recovery is running. Returns true only when it starts the recovery
        /// coroutine.
        /// </summary>
        public static bool Request(long sender, string name, Vector3 point, int pinType, bool showMap, bool discoverAll)
        {
            if (location == null || discoverAll || pinType != 9 || ZNet.instance == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null) return false;
            string key = Prerequisite(name);
            ZoneSystem zones = ZoneSystem.instance;
            if (key == null || !zones.GetGlobalKey(key) || !zones.LocationsGenerated || busy(zones)) return false;
            // An existing instance anywhere in the world means there is nothing to recover.
            if (zones.FindClosestLocation(name, point, out _)) return false;
            var definition = location(zones, name);
            if (definition == null || !definition.m_enable || definition.m_prefabName != name) return false;
            var recovery = zones.GetComponent<MonstrumAltarRecovery>();
            if (recovery == null) recovery = zones.gameObject.AddComponent<MonstrumAltarRecovery>();
            if (recovery.running || recovery.attempted.Contains(name)) return false;
            // Both the flag and the name are set before StartCoroutine, so a second request
            // arriving during the recovery is turned away at the check above.
            recovery.running = true;
            recovery.attempted.Add(name);
            recovery.StartCoroutine(recovery.Recover(zones, definition, name, point, sender, showMap));
            return true;
        }

        /// <summary>
        /// Temporarily forces the definition's quantity to 1 and caps the time budget, then drives
        /// the game's generation enumerator by hand, one step per frame. The finally block restores
        /// both values whichever way the iterator ends.
        /// </summary>
        private System.Collections.IEnumerator Recover(ZoneSystem zones, ZoneSystem.ZoneLocation definition, string name, Vector3 point, long sender, bool showMap)
        {
            int quantity = definition.m_quantity;
            float oldBudget = budget(zones);
            System.Collections.IEnumerator enumerator = null;
            long world = ZNet.instance.GetWorldUID();
            Log.LogInfo("Recovering missing unlocked " + name + " using native Monstrum location rules, ungenerated zones only, one location, 2ms time slices.");
            try
            {
                definition.m_quantity = 1;
                // Clamps the budget to between 0.0001 and 0.002 seconds: an old value of 0.01
                // becomes 0.002, 0.001 stays 0.001, and 0 becomes 0.0001.
                setBudget(zones, Math.Max(0.0001f, Math.Min(oldBudget, 0.002f)));
                enumerator = generate(zones, definition, System.Diagnostics.Stopwatch.StartNew(), new ZPackage());
                // Stepping stops if the server goes away, the world UID changes (another world was
                // loaded) or the game starts its own generation coroutine.
                while (zones != null && ZNet.instance != null && ZNet.instance.IsServer() && ZNet.instance.GetWorldUID() == world && !busy(zones))
                {
                    bool next = false; Exception error = null;
                    // Unity's global random state is saved around each step and put back in the
                    // finally, even after an exception, so the generation's draws do not shift the
                    // sequence that other code sees.
                    UnityEngine.Random.State rng = UnityEngine.Random.state;
                    try { next = enumerator.MoveNext(); } catch (Exception e) { error = e; }
                    finally { UnityEngine.Random.state = rng; }
                    // The yield break still runs the outer finally, so quantity, budget and
                    // running are restored after an error.
                    if (error != null) { Log.LogError("Altar recovery failed for " + name + ": " + error); yield break; }
                    if (!next) break;
                    yield return null;
                }
                if (zones == null || ZNet.instance == null || ZNet.instance.GetWorldUID() != world) { yield break; }
                // Success is judged only by whether an instance can be found after generation; on
                // failure the name stays in attempted.
                if (!zones.FindClosestLocation(name, point, out ZoneSystem.LocationInstance closest)) { Log.LogWarning("No valid unexplored location found for " + name + ". Monstrum biome, spacing, terrain and existing locations were preserved; no repeated generation this session."); yield break; }
                // Any name other than the first two falls through to Vrykolathas, which fits
                // because Request admits only the three names known to Prerequisite.
                string english = name == "AltarAsmodeus_TW" ? "Asmodeus" : (name == "AltarSvalt_TW" ? "Svålt" : "Vrykolathas");
                // Answers only the requesting peer, with pin type 9 and the position of the newly
                // registered instance.
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, "RPC_DiscoverLocationResponse", english, 9, closest.m_position, showMap);
                Log.LogInfo("Missing altar registered and discovery response sent: " + name + ". No global regeneration or explored-zone edits.");
            }
            finally
            {
                (enumerator as IDisposable)?.Dispose();
                // Puts back the shared definition's original quantity, so later world generation
                // is not limited to one.
                definition.m_quantity = quantity;
                if (zones != null) setBudget(zones, oldBudget);
                running = false;
            }
        }
    }

    /// <summary>
    /// Harmony passes the RPC arguments by position; the fourth one, __3, is not passed on, and the
    /// rest map to sender, name, point, pin type, showMap and discoverAll.
    /// </summary>
    [HarmonyPatch(typeof(Game), "RPC_DiscoverClosestLocation")]
    internal static class MonstrumNativeDiscoveryRecovery
    {
        [HarmonyPostfix]
        private static void Postfix(long __0, string __1, Vector3 __2, string __3, int __4, bool __5, bool __6)
        {
            MonstrumAltarRecovery.Request(__0, __1, __2, __4, __5, __6);
        }
    }

    /// <summary>
    /// Counts and removes inventory items whose drop prefab name matches any entry, ignoring case,
    /// across several stacks.
    /// </summary>
    public static class TrophyTransactions
    {
        private static bool Matches(ItemDrop.ItemData item, string[] prefabs)
        {
            if (item == null || item.m_dropPrefab == null || prefabs == null) return false;
            foreach (string prefab in prefabs)
                if (string.Equals(item.m_dropPrefab.name, prefab, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Sums the stack sizes of matching items: stacks of 3 and 2 give 5. A null player or
        /// inventory gives 0.
        /// </summary>
        public static int Count(Player player, string[] prefabs)
        {
            if (player == null || player.GetInventory() == null) return 0;
            int found = 0;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                if (Matches(item, prefabs)) found += item.m_stack;
            return found;
        }

        /// <summary>
        /// Checks the total first, so a request for more than is held removes nothing. The item
        /// list is copied because RemoveItem changes the inventory's list during the loop. Example:
        /// amount 4 with stacks of 3 and 2 takes 3, then 1, and returns true with 1 left.
        /// </summary>
        public static bool Consume(Player player, string[] prefabs, int amount)
        {
            if (amount <= 0 || Count(player, prefabs) < amount) return false;
            Inventory inventory = player.GetInventory();
            var slots = new System.Collections.Generic.List<ItemDrop.ItemData>(inventory.GetAllItems());
            int remaining = amount;
            foreach (ItemDrop.ItemData item in slots)
            {
                if (!Matches(item, prefabs)) continue;
                int take = Math.Min(item.m_stack, remaining);
                if (!inventory.RemoveItem(item, take)) return false;
                remaining -= take;
                if (remaining == 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Falls back to the prefab name itself when ObjectDB is not ready or the prefab has no
        /// ItemDrop; otherwise it returns the shared name token.
        /// </summary>
        public static string SharedName(string prefab)
        {
            var item = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(prefab);
            var drop = item == null ? null : item.GetComponent<ItemDrop>();
            return drop == null ? prefab : drop.m_itemData.m_shared.m_name;
        }
    }
    /// <summary>
    /// Holds process-wide state: registered gates the one-time setup, while busy and nextUse gate
    /// repeated summons.
    /// </summary>
    public static class Feature
    {
        public const string HornPrefab = "TM_SoldaVia";
        private const string BossPrefab = "TM_OceanBoss";
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("TameMate SoldaVia");
        private static bool registered;
        private static bool busy;
        private static float nextUse;
        /// <summary>
        /// Replaced on every Register call, even after the one-time setup has already run.
        /// </summary>
        private static Func<Player, string, bool> offerTrophy;

        /// <summary>
        /// Only the offerTrophy assignment repeats; everything after the early return runs once.
        /// The helper configurators receive the type or assembly that declares the upgrade
        /// delegate. Exceptions thrown before registered is set leave it false, so the setup is
        /// attempted again on the next call.
        /// </summary>
        public static void Register(GameObject bossPrefab, Func<Player, string, bool> upgrade)
        {
            offerTrophy = upgrade;
            if (registered) return;
            PassiveGuide.Configure(upgrade == null ? null : upgrade.Method.DeclaringType);
            RevisionRuntime.Configure(upgrade == null ? null : upgrade.Method.DeclaringType);
            MonstrumAltarRecovery.Configure();
            if (upgrade != null) SpecialTiers.Configure(upgrade.Method.DeclaringType.Assembly);
            if (upgrade != null) SpecialTiers.ConfigureHealth(upgrade.Method.DeclaringType.Assembly);
            if (upgrade != null) BloodMoonSpawns.Configure(upgrade.Method.DeclaringType.Assembly);
            if (upgrade != null) GlobalBalance.Configure(upgrade.Method.DeclaringType.Assembly);
            if (bossPrefab == null || bossPrefab.GetComponent<Character>() == null)
                throw new InvalidOperationException("La plantilla de Jörmungandr no está disponible.");
            // Adding the behaviour to the prefab means every spawned boss carries it.
            if (bossPrefab.GetComponent<OceanBossBehavior>() == null)
                bossPrefab.AddComponent<OceanBossBehavior>();
            if (!CreatureManager.Instance.AddCreature(new CustomCreature(bossPrefab, false)))
                throw new InvalidOperationException("No se pudo registrar a Jörmungandr en Jotunn.");

            var item = new CustomItem(HornPrefab, "TankardAnniversary", new ItemConfig
            {
                Name = "Cuerno de las Mareas",
                Description = "Cuerno ceremonial reutilizable. Úsalo desde el inventario o la barra rápida en el Océano para invocar a Jörmungandr. Los 2 trofeos de serpiente marina se pagan al fabricarlo; invocar no consume objetos.",
                CraftingStation = "piece_workbench",
                MinStationLevel = 1,
                Amount = 1,
                Requirements = new[]
                {
                    new RequirementConfig { Item = "Stone", Amount = 15 },
                    new RequirementConfig { Item = "Chitin", Amount = 4 },
                    new RequirementConfig { Item = "SurtlingCore", Amount = 1 },
                    new RequirementConfig { Item = "TrophySerpent", Amount = 2 }
                }
            });
            if (item.ItemPrefab == null) throw new InvalidOperationException("No se pudo crear el Cuerno de las Mareas.");
            var drop = item.ItemPrefab.GetComponent<ItemDrop>();
            if (drop == null) throw new InvalidOperationException("El cuerno no tiene ItemDrop.");
            // Makes the horn unstackable, single-quality and free of durability loss, so repeated
            // summons never wear it out.
            drop.m_itemData.m_shared.m_maxStackSize = 1;
            drop.m_itemData.m_shared.m_maxQuality = 1;
            drop.m_itemData.m_shared.m_useDurability = false;
            if (!ItemManager.Instance.AddItem(item))
                throw new InvalidOperationException("No se pudo registrar la receta del cuerno.");
            // Applies every patch class in this assembly, including UseHornPatch and the discovery
            // postfix.
            new Harmony("solrerex.tamemate.soldavia").PatchAll(typeof(Feature).Assembly);
            TamedSummonerCompatibility.Install();
            AttributeSkinCompatibility.Install();
            registered = true;
            // The trophy prefab is optional; when it exists it gets Floating and
            // OceanTrophyRecovery, so dropped trophies stay at the water surface.
            var bossTrophy = PrefabManager.Instance.GetPrefab("TM_TrophyOceanBoss");
            if (bossTrophy != null)
            {
                if (bossTrophy.GetComponent<Floating>() == null) bossTrophy.AddComponent<Floating>();
                if (bossTrophy.GetComponent<OceanTrophyRecovery>() == null) bossTrophy.AddComponent<OceanTrophyRecovery>();
                OceanTrophyAppearance.Apply(bossTrophy);
            }
            var bossTrophyDrop = bossTrophy == null ? null : bossTrophy.GetComponent<ItemDrop>();
            if (bossTrophyDrop != null) bossTrophyDrop.m_itemData.m_shared.m_description = "La colosal cabeza de Jörmungandr, Señor de las Mareas. Usa el trofeo desde tu inventario para consagrar el Dominio Abisal, con los mismos costes de rango de TameMate.";
            Log.LogInfo("Cuerno de las Mareas registrado: banco de trabajo nivel 1, Stone15/Chitin4/SurtlingCore1/TrophySerpent2; invocación reutilizable sin coste.");
        }

        internal static bool IsHorn(ItemDrop.ItemData item)
        {
            // Uses an exact, case-sensitive match on the drop prefab's name.
            return item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == HornPrefab;
        }
        internal static bool IsBossTrophy(ItemDrop.ItemData item) { return RevisionRuntime.TrophyKey(item) != null; }
        /// <summary>
        /// Sends the trophy key to the upgrade callback registered in Register, then invalidates
        /// PassiveGuide. Without a callback or key it only shows a message.
        /// </summary>
        internal static void OfferTrophy(Player player, ItemDrop.ItemData item)
        {
            string key = RevisionRuntime.TrophyKey(item);
            if (offerTrophy != null && key != null) { offerTrophy(player, key); PassiveGuide.Invalidate(); }
            else Tell(player, "La consagración aún no está disponible; no se consumió el trofeo.");
        }

        private static void Tell(Player player, string message)
        {
            player.Message(MessageHud.MessageType.Center, message);
        }

        /// <summary>
        /// Each failed check returns false, mostly with a message to the player. The horn itself is
        /// never consumed, and on success a 10-second real-time cooldown begins.
        /// </summary>
        public static bool TrySummon(Player player, Vector3 ignoredAltarPosition)
        {
            if (player == null || player != Player.m_localPlayer || player.IsDead()) return false;
            // Returns silently while a summon is in progress or the cooldown has not passed.
            if (busy || Time.realtimeSinceStartup < nextUse) return false;
            // This is the same biome value that TryFindWater demands of each of its candidate
            // points.
            if ((int)player.GetCurrentBiome() != 256)
            {
                Tell(player, "El Cuerno de las Mareas solo responde en el bioma Océano.");
                return false;
            }
            if (ZNetScene.instance == null || ObjectDB.instance == null || ZoneSystem.instance == null || WorldGenerator.instance == null)
            {
                Tell(player, "El mundo aún no está listo. Inténtalo de nuevo en unos segundos.");
                return false;
            }
            var prefab = ZNetScene.instance.GetPrefab(BossPrefab);
            if (prefab == null || prefab.GetComponent<Character>() == null)
            {
                Tell(player, "Jörmungandr no está disponible; el cuerno se conserva.");
                return false;
            }
            // Matches by name prefix because Unity names instances after their prefab with a
            // suffix added; tamed or dead bosses do not block a new summon.
            var chars = Character.GetAllCharacters();
            for (int i = 0; i < chars.Count; i++)
            {
                var ch = chars[i];
                if (ch != null && !ch.IsDead() && !ch.IsTamed() &&
                    ch.name.StartsWith(BossPrefab, StringComparison.Ordinal))
                {
                    Tell(player, "Jörmungandr ya está presente en la zona cargada.");
                    return false;
                }
            }
            if (!TryFindWater(player.transform.position, out var position))
            {
                Tell(player, "No hay agua oceánica suficientemente profunda cerca. Aléjate de la costa; el cuerno se conserva.");
                return false;
            }
            // The busy flag is set before the try and cleared in its finally, so an exception
            // cannot leave summoning blocked.
            busy = true;
            GameObject instance = null;
            bool committed = false;
            try
            {
                instance = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
                var character = instance == null ? null : instance.GetComponent<Character>();
                var view = instance == null ? null : instance.GetComponent<ZNetView>();
                // An instance without a valid network view, or one that is already dead, is not
                // kept: committed stays false, so the finally destroys it.
                if (character == null || view == null || !view.IsValid() || character.IsDead())
                {
                    Tell(player, "La invocación falló; el cuerno se conserva.");
                    return false;
                }
                committed = true;
                // The cooldown starts only after a spawn has been validated.
                nextUse = Time.realtimeSinceStartup + 10f;
                Log.LogInfo("Jörmungandr invocado con cuerno en " + position + "; sin consumo de objetos; cuerno conservado.");
            }
            catch (Exception error)
            {
                Log.LogError("Fallo al invocar con cuerno: " + error);
                Tell(player, "No se pudo completar la invocación. Revisa el registro.");
                return false;
            }
            finally
            {
                // Uses ZNetScene's Destroy when it exists, so a networked object is also removed
                // from the network scene.
                if (!committed && instance != null)
                {
                    if (ZNetScene.instance != null) ZNetScene.instance.Destroy(instance);
                    else UnityEngine.Object.Destroy(instance);
                }
                busy = false;
            }
            Tell(player, "¡Jörmungandr, Señor de las Mareas, emerge del abismo!");
            GuideEvents.OceanSummoned();
            return true;
        }

        /// <summary>
        /// Tries 16 points: 8 directions 45 degrees apart at 35 m, then the same 8 at 50 m,
        /// starting from a random angle. The first point in the required biome whose ground lies at
        /// least 5 m below water level wins; with water at 30, ground at 24 passes and ground at 26
        /// fails. The point returned sits at water level.
        /// </summary>
        private static bool TryFindWater(Vector3 origin, out Vector3 position)
        {
            float sea = ZoneSystem.instance.m_waterLevel;
            var start = UnityEngine.Random.Range(0f, 360f) * Mathf.Deg2Rad;
            for (int i = 0; i < 16; i++)
            {
                float angle = start + (i % 8) * (Mathf.PI * 0.25f), radius = i < 8 ? 35 : 50;
                Vector3 candidate = new Vector3(origin.x + Mathf.Cos(angle) * radius, sea, origin.z + Mathf.Sin(angle) * radius);
                if ((int)WorldGenerator.instance.GetBiome(candidate) != 256) continue;
                if (ZoneSystem.instance.GetGroundHeight(candidate) <= sea - 5f)
                {
                    position = candidate;
                    return true;
                }
            }
            position = default;
            return false;
        }
    }

    /// <summary>
    /// About one second after spawning, the owning client lifts the trophy to the surface if it has
    /// sunk. A non-owner retries every second, for at most five calls in total.
    /// </summary>
    public sealed class OceanTrophyRecovery : MonoBehaviour
    {
        private int attempts;

        private void Start() { Invoke(nameof(Recover), 1f); }

        private void Recover()
        {
            var view = GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                if (++attempts < 5) Invoke(nameof(Recover), 1f);
                return;
            }

            var point = transform.position;
            float level = Floating.GetLiquidLevel(point, 1f, LiquidType.Water);
            // Liquid readings that are not finite, or that lie below -1000, are ignored and the
            // trophy is left where it is.
            if (float.IsNaN(level) || float.IsInfinity(level) || level < -1000f) return;
            // With the level at 30, a trophy at 29.6 is left alone, while one at 29.4 is moved to
            // 30.3.
            if (point.y >= level - 0.5f) return;

            point.y = level + 0.3f;
            var body = GetComponent<Rigidbody>();
            if (body != null)
            {
                // Moves the body, zeroes its velocities, and writes the new position to the ZDO so
                // other clients see the move.
                body.position = point;
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }
            transform.position = point;
            view.GetZDO().SetPosition(point);
        }
    }
    /// <summary>
    /// Whenever the boss starts and each time it takes damage, the owner re-applies no-flee,
    /// hunt-player and no-day-despawn settings to its MonsterAI; tamed bosses are skipped.
    /// </summary>
    public sealed class OceanBossBehavior : MonoBehaviour
    {
        private Character character;
        private MonsterAI ai;
        private ZNetView view;

        private void Start()
        {
            character = GetComponent<Character>();
            ai = GetComponent<MonsterAI>();
            view = GetComponent<ZNetView>();
            // If any of the three components is missing, the damage handler is never attached.
            if (character == null || ai == null || view == null) return;
            Apply();
            character.m_onDamaged += OnDamaged;
        }

        private void Apply()
        {
            if (character == null || character.IsTamed() || ai == null || view == null
                || !view.IsValid() || !view.IsOwner()) return;
            ai.m_fleeIfHurtWhenTargetCantBeReached = false;
            ai.m_fleeIfNotAlerted = false;
            ai.m_fleeIfLowHealth = 0;
            ai.m_enableHuntPlayer = true;
            ai.SetDespawnInDay(false);
            ai.SetHuntPlayer(true);
        }

        private void OnDamaged(float damage, Character attacker) { Apply(); }

        private void OnDestroy()
        {
            if (character != null) character.m_onDamaged -= OnDamaged;
        }
    }

    /// <summary>
    /// Other items return true and the normal UseItem runs. For the horn or a boss trophy the
    /// prefix always returns false, so the game's own use never happens.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem), new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(bool) })]
    internal static class UseHornPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item)
        {
            bool horn = Feature.IsHorn(item);
            if (!horn && !Feature.IsBossTrophy(item)) return true;
            var player = __instance as Player;
            if (player == null || player != Player.m_localPlayer) return false;
            // The && binds first: the use is refused when a non-null inventory is not the player's
            // own, or when the player's inventory does not hold the item.
            if (inventory != null && inventory != player.GetInventory() || !player.GetInventory().ContainsItem(item)) return false;
            if (horn) Feature.TrySummon(player, player.transform.position);
            else Feature.OfferTrophy(player, item);
            return false;
        }
    }
}
