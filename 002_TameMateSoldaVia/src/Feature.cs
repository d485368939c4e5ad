using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace TameMate.SoldaVia
{
    public static class Feature
    {
        public const string HornPrefab = "TM_SoldaVia";
        private const string BossPrefab = "TM_OceanBoss";
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("TameMate SoldaVia");
        private static bool registered;
        private static bool busy;
        private static float nextUse;
        private static Func<Player, string, bool> offerTrophy;

        public static void Register(GameObject bossPrefab, Func<Player, string, bool> upgrade)
        {
            // Assigned before the registered check, so a repeated call replaces the trophy
            // callback while the one-time setup below is skipped.
            offerTrophy = upgrade;
            if (registered) return;

            PassiveGuide.Configure(upgrade == null ? null : upgrade.Method.DeclaringType);
            RevisionRuntime.Configure(upgrade == null ? null : upgrade.Method.DeclaringType);
            MonstrumAltarRecovery.Configure();
            if (upgrade != null)
            {
                SpecialTiers.Configure(upgrade.Method.DeclaringType.Assembly);
                SpecialTiers.ConfigureHealth(upgrade.Method.DeclaringType.Assembly);
            }
            if (upgrade != null) BloodMoonSpawns.Configure(upgrade.Method.DeclaringType.Assembly);
            if (upgrade != null) GlobalBalance.Configure(upgrade.Method.DeclaringType.Assembly);
            if (bossPrefab == null || bossPrefab.GetComponent<Character>() == null)
                throw new InvalidOperationException(ModLanguage.Text("La plantilla de Jörmungandr no está disponible."));
            if (bossPrefab.GetComponent<OceanBossBehavior>() == null)
                bossPrefab.AddComponent<OceanBossBehavior>();
            if (!CreatureManager.Instance.AddCreature(new CustomCreature(bossPrefab, false)))
                throw new InvalidOperationException(ModLanguage.Text("No se pudo registrar a Jörmungandr en Jotunn."));

            var recipe = new ItemConfig
            {
                Name = "$tm071_text_478",
                Description = "$tm071_text_477",
                CraftingStation = "piece_workbench",
                MinStationLevel = 1,
                Amount = 1,
                Requirements = new RequirementConfig[]
                {
                    new RequirementConfig { Item = "Stone", Amount = 15 },
                    new RequirementConfig { Item = "Chitin", Amount = 4 },
                    new RequirementConfig { Item = "SurtlingCore", Amount = 1 },
                    new RequirementConfig { Item = "TrophySerpent", Amount = 2 },
                }
            };
            CustomItem item = new CustomItem(HornPrefab, "TankardAnniversary", recipe);
            if (item.ItemPrefab == null) throw new InvalidOperationException(ModLanguage.Text("No se pudo crear el Cuerno de las Mareas."));
            ItemDrop drop = item.ItemPrefab.GetComponent<ItemDrop>();
            if (drop == null) throw new InvalidOperationException(ModLanguage.Text("El cuerno no tiene ItemDrop."));
            // Stack of one, single quality and no durability. Use never consumes the horn, because
            // UseHornPatch skips the game's use path.
            drop.m_itemData.m_shared.m_maxStackSize = 1;
            drop.m_itemData.m_shared.m_maxQuality = 1;
            drop.m_itemData.m_shared.m_useDurability = false;
            if (!ItemManager.Instance.AddItem(item))
                throw new InvalidOperationException(ModLanguage.Text("No se pudo registrar la receta del cuerno."));

            new Harmony("solrerex.tamemate.soldavia").PatchAll(typeof(Feature).Assembly);
            TamedSummonerCompatibility.Install();
            AttributeSkinCompatibility.Install();
            // Set only after the item and patches are in place. A throw anywhere above leaves it
            // false, and the next call runs the whole setup again.
            registered = true;
            // The trophy prefab is optional. When it is absent, flotation, recovery, tint and
            // description are all skipped.
            GameObject trophy = PrefabManager.Instance.GetPrefab("TM_TrophyOceanBoss");
            if (trophy != null)
            {
                if (trophy.GetComponent<Floating>() == null) trophy.AddComponent<Floating>();
                if (trophy.GetComponent<OceanTrophyRecovery>() == null) trophy.AddComponent<OceanTrophyRecovery>();
                OceanTrophyAppearance.Apply(trophy);
            }
            ItemDrop trophyDrop = trophy == null ? null : trophy.GetComponent<ItemDrop>();
            if (trophyDrop != null) trophyDrop.m_itemData.m_shared.m_description = ModLanguage.Text("La colosal cabeza de Jörmungandr, Señor de las Mareas. Usa el trofeo desde tu inventario para consagrar el Dominio Abisal, con los mismos costes de rango de TameMate.");
            Log.LogInfo(ModLanguage.Text("Cuerno de las Mareas registrado: banco de trabajo nivel 1, Stone15/Chitin4/SurtlingCore1/TrophySerpent2; invocación reutilizable sin coste."));
        }

        internal static bool IsHorn(ItemDrop.ItemData item)
        {
            // The horn is recognised by its drop prefab name, which equals HornPrefab.
            return item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == HornPrefab;
        }

        internal static bool IsBossTrophy(ItemDrop.ItemData item)
        {
            return RevisionRuntime.TrophyKey(item) != null;
        }

        internal static void OfferTrophy(Player player, ItemDrop.ItemData item)
        {
            string key = RevisionRuntime.TrophyKey(item);
            // The guide cache is cleared whatever the callback returns. The message below covers a
            // missing callback and items with no trophy key alike.
            if (offerTrophy != null && key != null) { offerTrophy(player, key) ; PassiveGuide.Invalidate(); }
            else Tell(player, ModLanguage.Text("La consagración aún no está disponible; no se consumió el trofeo."));
        }

        private static void Tell(Player player, string message)
        {
            player.Message(MessageHud.MessageType.Center, message);
        }

        public static bool TrySummon(Player player, Vector3 ignoredAltarPosition)
        {
            // Only the local, living player can summon, so the spawn happens on that client.
            if (player == null || player != Player.m_localPlayer || player.IsDead()) return false;
            if (busy || Time.realtimeSinceStartup < nextUse) return false;
            if (player.GetCurrentBiome() != Heightmap.Biome.Ocean)
            {
                Tell(player, ModLanguage.Text("El Cuerno de las Mareas solo responde en el bioma Océano."));
                return false;
            }
            if (ZNetScene.instance == null || ObjectDB.instance == null || ZoneSystem.instance == null || WorldGenerator.instance == null)
            {
                Tell(player, ModLanguage.Text("El mundo aún no está listo. Inténtalo de nuevo en unos segundos."));
                return false;
            }
            GameObject prefab = ZNetScene.instance.GetPrefab(BossPrefab);
            if (prefab == null || prefab.GetComponent<Character>() == null)
            {
                Tell(player, ModLanguage.Text("Jörmungandr no está disponible; el cuerno se conserva."));
                return false;
            }

            // Instances are matched by name prefix because Unity appends "(Clone)" to instantiated
            // names. Tamed or dead copies do not block a new summon.
            List<Character> loaded = Character.GetAllCharacters();
            for (int index = 0; index < loaded.Count; index++)
            {
                Character existing = loaded[index];
                if (existing != null && !existing.IsDead() && !existing.IsTamed()
                    && existing.name.StartsWith(BossPrefab, StringComparison.Ordinal))
                {
                    Tell(player, ModLanguage.Text("Jörmungandr ya está presente en la zona cargada."));
                    return false;
                }
            }

            Vector3 position;
            if (!TryFindWater(player.transform.position, out position))
            {
                Tell(player, ModLanguage.Text("No hay agua oceánica suficientemente profunda cerca. Aléjate de la costa; el cuerno se conserva."));
                return false;
            }

            // busy blocks re-entry while spawning. The finally block clears it on every exit path.
            busy = true;
            GameObject instance = null;
            bool completed = false;
            try
            {
                instance = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
                Character character = instance == null ? null : instance.GetComponent<Character>();
                ZNetView view = instance == null ? null : instance.GetComponent<ZNetView>();
                if (character == null || view == null || !view.IsValid() || character.IsDead())
                {
                    Tell(player, ModLanguage.Text("La invocación falló; el cuerno se conserva."));
                    return false;
                }
                completed = true;
                // The 10-second cooldown runs on real time and starts only after a successful
                // spawn. Refusals and failures can be retried at once.
                nextUse = Time.realtimeSinceStartup + 10f;
                Log.LogInfo(ModLanguage.Text("Jörmungandr invocado con cuerno en ") + position + ModLanguage.Text("; sin consumo de objetos; cuerno conservado."));
            }
            catch (Exception ex)
            {
                Log.LogError(ModLanguage.Text("Fallo al invocar con cuerno: ") + ex);
                Tell(player, ModLanguage.Text("No se pudo completar la invocación. Revisa el registro."));
                return false;
            }
            finally
            {
                // A half-built instance is removed through ZNetScene when it exists, so its
                // network object goes too. Otherwise a plain Unity Destroy is used.
                if (!completed && instance != null)
                {
                    if (ZNetScene.instance != null) ZNetScene.instance.Destroy(instance);
                    else UnityEngine.Object.Destroy(instance);
                }
                busy = false;
            }

            Tell(player, ModLanguage.Text("¡Jörmungandr, Señor de las Mareas, emerge del abismo!"));
            GuideEvents.OceanSummoned();
            return true;
        }

        private static bool TryFindWater(Vector3 origin, out Vector3 position)
        {
            float water = ZoneSystem.instance.m_waterLevel;
            // Eight directions 45° apart from a random start, first on a 35 m ring and then on a
            // 50 m ring, for 16 tries in all.
            float start = UnityEngine.Random.Range(0f, 360f) * Mathf.Deg2Rad;
            for (int index = 0; index < 16; index++)
            {
                float angle = start + (index % 8) * Mathf.PI / 4f;
                float distance = index < 8 ? 35f : 50f;
                Vector3 candidate = new Vector3(
                    origin.x + Mathf.Cos(angle) * distance,
                    water,
                    origin.z + Mathf.Sin(angle) * distance);
                if (WorldGenerator.instance.GetBiome(candidate) != Heightmap.Biome.Ocean) continue;
                // The seabed must sit at least 5 below the water level. With water at 30, ground
                // at 25 or lower passes. The spawn point is placed at the water surface.
                if (ZoneSystem.instance.GetGroundHeight(candidate) <= water - 5f)
                {
                    position = candidate;
                    return true;
                }
            }
            position = default(Vector3);
            return false;
        }
    }

    public sealed class OceanTrophyRecovery : MonoBehaviour
    {
        private int attempts;
        private void Start() { Invoke(nameof(Recover), 1f); }
        /// <summary>
        /// Only the owner moves the trophy. Recover runs at most five times, one second apart,
        /// waiting for ownership; after that it gives up.
        /// </summary>
        private void Recover()
        {
            ZNetView view = GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                if (++attempts < 5) Invoke(nameof(Recover), 1f);
                return;
            }
            Vector3 position = transform.position;
            float liquid = Floating.GetLiquidLevel(position, 1f, LiquidType.Water);
            // A NaN, infinite or below -1000 level counts as no water. Only a trophy more than 0.5
            // under the surface is lifted. With the surface at 30, y 29.4 moves to 30.3 and y 29.6
            // stays.
            if (float.IsNaN(liquid) || float.IsInfinity(liquid) || liquid < -1000f || position.y >= liquid - 0.5f) return;
            position.y = liquid + 0.3f;
            Rigidbody body = GetComponent<Rigidbody>();
            if (body != null) { body.position = position; body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero; }
            transform.position = position;
            // Rigidbody, transform and ZDO are all updated, so physics does not pull the old
            // position back and other peers receive the new one.
            view.GetZDO().SetPosition(position);
        }
    }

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
            if (character == null || ai == null || view == null) return;
            Apply();
            character.m_onDamaged += OnDamaged;
        }

        /// <summary>
        /// Only the owner of an untamed boss changes its AI. A tamed boss keeps its own settings.
        /// </summary>
        private void Apply()
        {
            if (character == null || character.IsTamed() || ai == null || view == null || !view.IsValid() || !view.IsOwner())
                return;
            ai.m_fleeIfHurtWhenTargetCantBeReached = false;
            ai.m_fleeIfNotAlerted = false;
            ai.m_fleeIfLowHealth = 0f;
            ai.m_enableHuntPlayer = true;
            ai.SetDespawnInDay(false);
            ai.SetHuntPlayer(true);
        }

        /// <summary>
        /// Runs again on every hit, so a peer that has become owner since Start applies the
        /// settings then.
        /// </summary>
        private void OnDamaged(float damage, Character attacker) { Apply(); }
        /// <summary>
        /// Unsubscribes so the destroyed component is not called back from the damage event.
        /// </summary>
        private void OnDestroy() { if (character != null) character.m_onDamaged -= OnDamaged; }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem), new Type[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(bool) })]
    internal static class UseHornPatch
    {
        // Returning false skips Humanoid.UseItem entirely, so neither the horn nor the trophy
        // reaches the game's own use or consume logic. All other items return true and run
        // normally.
        [HarmonyPrefix]
        private static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item)
        {
            bool horn = Feature.IsHorn(item);
            bool trophy = !horn && Feature.IsBossTrophy(item);
            if (!horn && !trophy) return true;
            Player player = __instance as Player;
            if (player == null || player != Player.m_localPlayer) return false;
            // && binds tighter than ||, so the item is refused when it comes from an inventory
            // other than the player's, or when the player's inventory does not hold it.
            if (inventory != null && inventory != player.GetInventory() || !player.GetInventory().ContainsItem(item)) return false;
            if (horn) Feature.TrySummon(player, player.transform.position); else Feature.OfferTrophy(player, item);
            return false;
        }
    }
    public static class OceanTrophyAppearance
    {
        private static readonly Color Turquoise = new Color(0.12f, 0.82f, 1f, 1f);

        public static void Apply(GameObject prefab)
        {
            Renderer[] renderers = prefab.GetComponentsInChildren<Renderer>(true);
            for (int index = 0; index < renderers.Length; index++)
            {
                Renderer renderer = renderers[index];
                Material[] materials = renderer.sharedMaterials;
                for (int material = 0; material < materials.Length; material++)
                {
                    if (materials[material] == null) continue;
                    // Each material is copied before tinting, so the original Material assets keep
                    // their colour. Both _Color and _BaseColor are set so either shader convention
                    // is covered.
                    Material instance = new Material(materials[material]);
                    instance.name = materials[material].name + "_TM_OceanTurquoise";
                    if (instance.HasProperty("_Color")) instance.SetColor("_Color", Turquoise);
                    if (instance.HasProperty("_BaseColor")) instance.SetColor("_BaseColor", Turquoise);
                    materials[material] = instance;
                }
                renderer.sharedMaterials = materials;
            }

            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData.m_shared.m_icons == null) return;
            // The icon array is cloned, leaving the previously referenced array unchanged.
            Sprite[] icons = (Sprite[])drop.m_itemData.m_shared.m_icons.Clone();
            for (int index = 0; index < icons.Length; index++)
                if (icons[index] != null) icons[index] = TintIcon(icons[index]);
            drop.m_itemData.m_shared.m_icons = icons;
        }

        private static Sprite TintIcon(Sprite original)
        {
            RenderTexture previous = RenderTexture.active;
            RenderTexture temporary = RenderTexture.GetTemporary(64, 64, 0, RenderTextureFormat.ARGB32);
            Texture2D tinted = null;
            try
            {
                Rect r = original.rect;
                Texture2D source = original.texture;
                // Scale and offset crop the sprite's rect out of its atlas. A 64×64 rect at x 128
                // in a 256×256 texture gives scale 0.25 and offset (0.5, 0).
                Graphics.Blit(source, temporary, new Vector2(r.width / source.width, r.height / source.height), new Vector2(r.x / source.width, r.y / source.height));
                RenderTexture.active = temporary;
                tinted = new Texture2D(64, 64, TextureFormat.RGBA32, false);
                tinted.ReadPixels(new Rect(0, 0, 64, 64), 0, 0);
                Color[] pixels = tinted.GetPixels();
                for (int index = 0; index < pixels.Length; index++)
                {
                    Color pixel = pixels[index];
                    // Each pixel keeps its brightest channel times turquoise, plus its alpha. For
                    // example, (0.5, 0.2, 0.1) becomes (0.06, 0.41, 0.5).
                    float intensity = Mathf.Max(pixel.r, Mathf.Max(pixel.g, pixel.b));
                    pixels[index] = new Color(intensity * Turquoise.r, intensity * Turquoise.g, intensity * Turquoise.b, pixel.a);
                }
                tinted.SetPixels(pixels);
                // The second argument marks the texture no longer readable, freeing its CPU-side
                // copy.
                tinted.Apply(false, true);
                tinted.name = "TM_OceanTrophy_TurquoiseIcon";
                Sprite sprite = Sprite.Create(tinted, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 64f);
                sprite.name = "TM_OceanTrophy_TurquoiseIcon";
                return sprite;
            }
            catch (Exception ex)
            {
                if (tinted != null) UnityEngine.Object.Destroy(tinted);
                BepInEx.Logging.Logger.CreateLogSource("TameMate Trophy").LogWarning("Using original trophy icon: " + ex.Message);
                return original;
            }
            finally
            {
                // Restores the previous active render target and releases the temporary on success
                // and failure alike.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(temporary);
            }
        }
    }
}
namespace TameMate.SoldaVia
{
    public static class PassiveGuide
    {
        private static string[] keys;
        private static Func<string,string> name;
        private static Func<string,string> resolve;
        private static Func<string,int,string> description;
        private static Func<Player,string,int> rank;
        private static string cached;
        private static int cachedPlayer;

        public static void Configure(Type core)
        {
            if (core == null) return;
            // Members are looked up by exact name and signature. A missing one throws here. A null
            // core leaves keys null, which keeps chapter 7 off.
            keys = (string[])AccessTools.Field(core,"AllBossKeys").GetValue(null);
            name = (Func<string,string>)Delegate.CreateDelegate(typeof(Func<string,string>),AccessTools.Method(core,"GetBossName"));
            resolve = (Func<string,string>)Delegate.CreateDelegate(typeof(Func<string,string>),AccessTools.Method(core,"ResolveBossKey"));
            description = (Func<string,int,string>)Delegate.CreateDelegate(typeof(Func<string,int,string>),AccessTools.Method(core,"GetBonusDescription"));
            rank = (Func<Player,string,int>)Delegate.CreateDelegate(typeof(Func<Player,string,int>),AccessTools.Method(core,"GetActiveRank"));
            Invalidate();
        }
        public static void Invalidate() { cached=null; }

        private static string Effect(string key,int level)
        {
            // Ocean values are built here. Any level other than 2 or 3 gets rank-1 values. Rank 2
            // gives -60% swim stamina, +25% speed and +18% damage.
            if (key=="Ocean")
            {
                int noStam = level==3?100:level==2?60:35;
                int swim = level==3?40:level==2?25:15;
                int combat = level==3?25:level==2?18:10;
                return "-" + noStam + ModLanguage.Text("% gasto de aguante al nadar | +") + swim + ModLanguage.Text("% velocidad del personaje en agua o sobre un barco | +") + combat + ModLanguage.Text("% daño de combate. No aumenta la velocidad del barco.");
            }
            return description(key,level);
        }

        public static bool TryChapter(int chapter,ref string title,ref string text)
        {
            if (chapter!=7 || keys==null || Player.m_localPlayer==null) return false;
            Player player=Player.m_localPlayer; int playerId=player.GetInstanceID();
            // The text is rebuilt only after Invalidate or a change of local player instance. On a
            // cache hit the incoming text is ignored, and the first build's copy is reused.
            if (cached==null || cachedPlayer!=playerId)
            {
                System.Text.StringBuilder b=new System.Text.StringBuilder();
                b.Append(ModLanguage.Text("<b>TUS PASIVAS DE JEFES</b>\nSe aplican automáticamente cuando cumples las condiciones indicadas. No necesitas activar el poder de Valheim para usar la pasiva. El estado se actualiza al abrir esta guía.\n\n"));
                b.Append(ModLanguage.Text("<b>Consagrar:</b> todos los jefes admiten usar su trofeo directamente desde tu inventario o barra rápida. También puedes usar Mayús + E sobre su trofeo colgado. Costes: 1 trofeo para rango 1, 1 para rango 2 y 2 para rango 3. Esas pasivas requieren consagración; derrotar al jefe por sí solo no las activa. Los rangos ya comprados se conservan.\n\n"));
                foreach(string k in keys)
                {
                    int r=rank(player,k);
                    b.Append("<b>").Append(name(k)).Append("</b>\n");
                    b.Append(r>0?ModLanguage.Text("<color=#55FF88>ACTIVA · RANGO ")+r+"/3</color>":ModLanguage.Text("<color=#AAAAAA>BLOQUEADA · RANGO 0/3</color>")).Append('\n');
                    // The current rank's line is marked and bolded. At rank 0 no line is marked.
                    for(int l=1;l<=3;l++) b.Append(l==r?"<b>► ":"  ").Append(ModLanguage.Text("Rango ")).Append(l).Append(": ").Append(Effect(k,l)).Append(l==r?"</b>":"").Append('\n');
                    b.Append('\n');
                }
                b.Append(ModLanguage.Text("<b>CÓMO CONSAGRAR</b>\nUsa el trofeo de cualquier jefe desde inventario o barra rápida. También puedes llevar trofeos adicionales y usar Mayús + E sobre el trofeo colgado en su piedra o soporte. E normal selecciona el poder de Valheim. El Trofeo de Jörmungandr se usa directamente desde inventario/barra rápida. El trofeo normal de serpiente NO mejora Dominio Abisal.\n\nCoste desde rango 0: 1 trofeo para rango 1. Desde rango 1: 1 para rango 2; desde rango 2: 2 para rango 3. El rango inicial puede estar desbloqueado por la derrota del jefe. El trofeo colgado no cuenta como material. Sin suficientes trofeos no se consume nada.\n\nTambién puedes consultar /pasivas. Reabre F11 para actualizar tu estado."));
                b.Append(ModLanguage.Text("\n\n<b>PROGRESIÓN DE BIOMAS Y JEFES</b>\n")).Append(text);
                cached=b.ToString(); cachedPlayer=playerId;
            }
            title=ModLanguage.Text("7. PASIVAS DE JEFES · BENEFICIOS Y TUS RANGOS"); text=cached; return true;
        }
        public static void QueueHelp()
        {
            AdviceFeature.Queue("tamemate_passive_codex",ModLanguage.Text("Tus pactos, siempre a mano"),ModLanguage.Text("Abre F11 y entra en 7. Pasivas de jefes. Allí verás cada pasiva, sus beneficios en los tres rangos y tu estado ACTIVA/BLOQUEADA. Se aplican automáticamente.\n\nPara mejorarlas, usa el trofeo del jefe desde inventario o barra rápida, o lleva trofeos adicionales y usa Mayús + E sobre el trofeo colgado. E normal selecciona el poder de Valheim. El Trofeo de Jörmungandr se usa desde inventario; no lo confundas con el de serpiente normal.\n\nDominio Abisal al rango 3: no gastas aguante al nadar, +40% de velocidad del personaje en agua o sobre barcos y +25% de daño. Reabre la guía para actualizar tus rangos."),"tamemate_guide");
        }
        public static void OnBossDefeated(Character boss)
        {
            if (boss==null||resolve==null)return;string key=resolve(boss.name);if(string.IsNullOrEmpty(key))return;
            System.Text.StringBuilder b=new System.Text.StringBuilder(ModLanguage.Text("Has descubierto el pacto de ")).Append(name(key)).Append(".\n\n");
            for(int l=1;l<=3;l++)b.Append(ModLanguage.Text("Rango ")).Append(l).Append(": ").Append(Effect(key,l)).Append('\n');
            b.Append(ModLanguage.Text("\nConsulta tu rango y las condiciones en F11 → 7. Pasivas de jefes. Conserva trofeos adicionales para consagrar los rangos siguientes."));
            AdviceFeature.Queue("tamemate_passive_"+key,ModLanguage.Text("Pacto de ")+name(key),b.ToString(),"tamemate_guide");
            Invalidate();
        }
        public static void OnConsecrated(Player player,string bossKey)
        {
            // The advice key includes the rank, so each rank reached gets its own entry. Ranks
            // outside 1 to 3 are ignored.
            if(player==null||player!=Player.m_localPlayer||resolve==null||rank==null)return;string key=resolve(bossKey);if(string.IsNullOrEmpty(key))return;int r=rank(player,key);if(r<1||r>3)return;
            Invalidate();AdviceFeature.Queue("tamemate_consecrated_"+key+"_"+r,ModLanguage.Text("Pacto consagrado: ")+name(key),ModLanguage.Text("Has alcanzado el rango ")+r+"/3.\n"+Effect(key,r)+ModLanguage.Text("\n\nLa pasiva se aplica automáticamente bajo sus condiciones. Abre F11 → Pasivas de jefes para ver tu estado, los siguientes rangos y sus costes."),"tamemate_guide");
        }
    }
}

#if TAMEMATE_SUPERSEDED // RevisionPolicy: equal copy builds in RevisionRuntime.cs (README)
namespace TameMate.SoldaVia
{
    public static class RevisionPolicy
    {
        /// <summary>
        /// Clamps raw to between 1 and maximum-14, never below 1. With maximum 100 the cap is 86,
        /// so raw 90 gives 86 and raw 0 gives 1. With maximum 10 the result is always 1.
        /// </summary>
        public static int RequiredLevel(int raw,int maximum){return Math.Max(1,Math.Min(raw,Math.Max(1,maximum-14)));}
        /// <summary>
        /// Starts at 30% at the required level and adds 5% per level above it, reaching 100% at 14
        /// levels over. With required 20, level 25 gives 0.55.
        /// </summary>
        public static float Chance(int level,int required){if(level<required)return 0f;return Math.Min(1f,.30f+.05f*(level-required));}
        public static bool VanillaPassive(string key){return key=="Eikthyr"||key=="TheElder"||key=="Bonemass"||key=="Moder"||key=="Yagluth"||key=="Queen"||key=="Fader";}
        /// <summary>
        /// The configured threshold is held within 0.10 to 0.60.
        /// </summary>
        public static float CombatThreshold(float unusedFloor,float configured){return Math.Max(.10f,Math.Min(.60f,configured));}
        /// <summary>
        /// Zero, negative, or caps of 16 and up pass through unchanged. Otherwise the cap is
        /// rounded up and kept between original and 16. So 5×1.5 gives 8, 12×2 gives 16, and a
        /// multiplier below 1 leaves 5 at 5.
        /// </summary>
        public static int SpawnCap(int original,float multiplier){if(original<=0||original>=16)return original;return Math.Min(16,Math.Max(original,(int)Math.Ceiling(original*multiplier)));}
        /// <summary>
        /// Multipliers below 1 count as 1, and the result never drops below min(8, original). So 30
        /// with 2 gives 15, 30 with 10 gives 8, and 5 with 2 stays 5.
        /// </summary>
        public static float SpawnInterval(float original,float multiplier){if(original<=0f)return original;return Math.Max(Math.Min(8f,original),original/Math.Max(1f,multiplier));}
    }
}
#endif
