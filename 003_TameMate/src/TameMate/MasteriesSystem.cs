/*
 * Defines a registry of eight masteries, each with five ranks, and the rules for earning and
 * equipping them. Install binds the config settings, fills Catalog, loads icon textures, applies
 * Harmony patches and creates the persistent UI object; Uninstall undoes the object and the
 * patches. Player state lives only in the player's m_customData string dictionary: the two
 * equipped slots, species and ritual flags, and whatever the definitions record. The gameplay
 * hooks and public accessors look up Catalog by MasteryId, so Catalog must be filled before any of
 * them can report a mastery. Progress is counted only for the local player, and CheckRankUp is
 * called after each change that can earn a feat.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TameMate.SoldaVia;

namespace TameMate
{
    /// <summary>
    /// Advanced, modular, and aesthetic Masteries milestone registry and framework!
    /// Integrated into TameMate v0.8.5.
    /// </summary>
    public static class MasteriesSystem
    {
        /// <summary>
        /// Separate log source, so messages from the mastery code are tagged apart from the rest of
        /// the plugin.
        /// </summary>
        internal static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("TameMate Masteries");

        // Player PlayerCustomData Slot Keys!
        public const string KeySlot1 = "TM_Mastery_Slot1";
        /// <summary>
        /// Keys under which the two equipped masteries are stored in Player.m_customData, as the
        /// enum name text. Any slot number other than 1 maps to the slot 2 key in the accessors
        /// below.
        /// </summary>
        public const string KeySlot2 = "TM_Mastery_Slot2";

        // Registry of all masteries!
        public static readonly Dictionary<MasteryId, MasteryDefinition> Catalog = new Dictionary<MasteryId, MasteryDefinition>();

        /// <summary>
        /// The instance passed to Install. Uninstall calls UnpatchSelf on it, which removes every
        /// patch made under that Harmony id, not only the mastery patches.
        /// </summary>
        private static Harmony harmony;
        /// <summary>
        /// Set only at the very end of a successful Install. A disabled configuration returns
        /// earlier and leaves it false, so Uninstall then does nothing.
        /// </summary>
        private static bool isInstalled;

        // BepInEx Configuration Options
        public static ConfigEntry<bool> MasteriesEnabled;
        /// <summary>
        /// These config entries stay null until Install binds them, so code that reads .Value must
        /// run after Install.
        /// </summary>
        public static ConfigEntry<KeyCode> MenuHotkey;
        public static ConfigEntry<float> HudPositionX;
        public static ConfigEntry<float> HudPositionY;
        /// <summary>
        /// The description gives a 0.5 to 2.0 span, but Bind is called with no acceptable-value
        /// range, so any stored float is passed through as is.
        /// </summary>
        public static ConfigEntry<float> HudScale;
        public static ConfigEntry<bool> HudVisibleOnlyWithInventory;

        // Custom hook delegate for additional boss trophy checks
        public static Func<string, bool> CustomBossTrophyValidator;

        /// <summary>
        /// The host object is created once and marked DontDestroyOnLoad, so the UI component
        /// survives scene changes until Uninstall destroys it.
        /// </summary>
        private static GameObject uiHostObject;
        private static MasteriesUI uiComponent;

        /// <summary>
        /// Resolves the ImageConversion.LoadImage(Texture2D, byte[]) overload once, by reflection.
        /// If it resolves to null, LoadTextures leaves every icon unset and no texture is built.
        /// </summary>
        static readonly System.Reflection.MethodInfo LoadImageMethod = typeof(ImageConversion).GetMethod("LoadImage", new Type[]{ typeof(Texture2D), typeof(byte[]) });

        public static void Install(Harmony harmonyInstance, Assembly coreAssembly, ConfigFile config)
        {
            // Repeat calls after a successful install are ignored, so patches and the UI host are
            // never applied twice.
            if (isInstalled) return;
            harmony = harmonyInstance;

            // Bind Configuration Settings!
            MasteriesEnabled = config.Bind("Masteries", "Enabled", true, "Habilita o deshabilita el sistema de Maestrías de TameMate.");
            // Bind on a key that already exists returns the existing entry, so calling Install
            // again after a disabled run reuses the same settings.
            MenuHotkey = config.Bind("Masteries", "MenuHotkey", KeyCode.F7, "Tecla para abrir o cerrar el Códice de Maestrías.");
            HudPositionX = config.Bind("Masteries", "HudPositionX", 0.78f, "Posición X relativa en pantalla del HUD de maestrías (0.0 izquierda, 1.0 derecha).");
            HudPositionY = config.Bind("Masteries", "HudPositionY", 0.08f, "Posición Y relativa en pantalla del HUD de maestrías (0.0 arriba, 1.0 abajo).");
            HudScale = config.Bind("Masteries", "HudScale", 1.0f, "Escala visual de los medallones del HUD (0.5 a 2.0).");
            HudVisibleOnlyWithInventory = config.Bind("Masteries", "HudVisibleOnlyWithInventory", false, "Si es verdadero, el HUD de maestrías solo es visible cuando el inventario está abierto.");

            // When disabled, the method stops before the catalog is built, so no definitions,
            // patches or UI exist, and every accessor falls back to None or false.
            if (!MasteriesEnabled.Value)
            {
                Log.LogInfo("Masteries system is disabled by configuration.");
                return;
            }

            // The order matters: LoadTextures iterates Catalog to find each IconFile, so the
            // catalog must be filled before textures are loaded.
            PopulateCatalog();
            LoadTextures();

            // Apply native patches!
            try
            {
                // Applies every Harmony-annotated patch declared in MasteriesGameplayPatches. An
                // exception here skips the optional raven hook below, but the UI host is still
                // created afterwards.
                harmony.PatchAll(typeof(MasteriesGameplayPatches));
                
                // Hook TameMateRavenAdvice.TriggerAdvice when the core assembly provides it
                if (coreAssembly != null)
                {
                    // Optional hook, looked up by type name in the core assembly. If the type or
                    // the four-string TriggerAdvice overload is absent, the prefix is simply not
                    // attached and no error is logged.
                    Type ravenType = coreAssembly.GetType("TameMate.TameMateRavenAdvice");
                    if (ravenType != null)
                    {
                        MethodInfo triggerAdvice = AccessTools.Method(ravenType, "TriggerAdvice", new Type[]{ typeof(string), typeof(string), typeof(string), typeof(string) });
                        if (triggerAdvice != null)
                        {
                            MethodInfo ravenPrefix = AccessTools.Method(typeof(MasteriesGameplayPatches), "RavenAdviceTriggerAdvicePrefix");
                            // Attaches RavenAdviceTriggerAdvicePrefix as a prefix to
                            // TriggerAdvice, so it runs before each call to that method.
                            harmony.Patch(triggerAdvice, prefix: new HarmonyMethod(ravenPrefix));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged. Install still goes on to create the UI and
                // to mark itself installed.
                Log.LogError("Failed to apply Masteries gameplay patches: " + ex.Message);
            }

            // Setup global UI host
            if (uiHostObject == null)
            {
                uiHostObject = new GameObject("_TameMate_MasteriesUI");
                UnityEngine.Object.DontDestroyOnLoad(uiHostObject);
                uiComponent = uiHostObject.AddComponent<MasteriesUI>();
            }

            // Reached even when patching failed, so isInstalled means only that this method ran to
            // the end with masteries enabled.
            isInstalled = true;
            Log.LogInfo("TameMate Masteries System 0.8.5 installed successfully.");
        }

        public static void Uninstall()
        {
            if (!isInstalled) return;
            if (uiHostObject != null)
            {
                // Destroying the host also destroys the attached MasteriesUI component. Both
                // references are cleared so that a later Install builds fresh ones.
                UnityEngine.Object.Destroy(uiHostObject);
                uiHostObject = null;
                uiComponent = null;
            }
            if (harmony != null)
            {
                // UnpatchSelf removes all patches made under this Harmony id. If the caller shares
                // the instance with other features, their patches are removed as well.
                harmony.UnpatchSelf();
                harmony = null;
            }
            isInstalled = false;
            Log.LogInfo("TameMate Masteries System uninstalled.");
        }

        private static void PopulateCatalog()
        {
            // Clearing first means a rebuild replaces every entry instead of merging with stale
            // ones.
            Catalog.Clear();

            // 1. Beast King (Rey de las Bestias) - Creatures
            var beastKing = new MasteryDefinition(MasteryId.BeastKing, "Rey de las Bestias", "Beast King", "Criaturas", "Creatures", "icon_beast_king.png",
                "Liderazgo alfa, sincronización de combate y furia física para tus bestias.", "Alpha leadership, combat synchronization, and physical fury for your beasts.");
            // The arguments are: rank, Spanish name, English name, Spanish and English requirement
            // text, a number equal to the count named in that text, a feat key given twice, and
            // then Spanish and English bonus text. A null feat key means the rank's text asks only
            // for the count. Here that is 50 kills.
            beastKing.AddRank(MasteryRank.Iniciado, "Iniciado", "Initiate", "Derrota a 50 enemigos con participación real de tu bestia.", "Defeat 50 enemies with active companion participation.", 50, null, null,
                "+2% de daño físico en bestias aliadas.", "+2% physical damage on allied beasts.");
            // The feat key is passed in both feat positions, as in every rank in this catalog. The
            // 15_star_enemies key must match the string used wherever the feat is recorded, or the
            // rank's extra condition is never marked.
            beastKing.AddRank(MasteryRank.Veterano, "Veterano", "Veteran", "Alcanza 125 bajas acumuladas y derrota al menos 15 enemigos de 1★ o más.", "Reach 125 cumulative kills and defeat at least 15 enemies of 1★ or higher.", 125, "15_star_enemies", "15_star_enemies",
                "+4% de daño físico.\nSed de Sangre: recupera 1% de vida máxima por baja (CD: 15s).", "+4% physical damage.\nBloodlust: restores 1% max HP per kill (15s CD).");
            beastKing.AddRank(MasteryRank.Experto, "Experto", "Expert", "Alcanza 250 bajas acumuladas combatiendo en 3 biomas diferentes.", "Reach 250 cumulative kills defeating foes across 3 different biomes.", 250, "3_biomes", "3_biomes",
                "+7% de daño físico.\nSed de Sangre: recupera 2% de vida máxima por baja (CD: 15s).", "+7% physical damage.\nBloodlust: restores 2% max HP per kill (15s CD).");
            beastKing.AddRank(MasteryRank.Maestro, "Maestro", "Master", "Alcanza 400 bajas y derrota a un Jefe de Bioma con una bestia que sobreviva.", "Reach 400 kills and defeat a Biome Boss with a surviving beast.", 400, "boss_survival_1", "boss_survival_1",
                "+10% de daño físico.\nSed de Sangre: recupera 3% de vida máxima por baja (CD: 15s).\nRugido Intimidador: al entrar en combate desestabiliza a enemigos menores.", 
                "+10% physical damage.\nBloodlust: restores 3% max HP per kill (15s CD).\nIntimidating Roar: staggers lesser foes when entering combat.");
            beastKing.AddRank(MasteryRank.GranMaestro, "Gran Maestro", "Grand Master", "Alcanza 600 bajas acumuladas y participa en vencer a 3 jefes distintos con compañeros sobrevivientes.", "Reach 600 kills and participate in defeating 3 distinct bosses with surviving companions.", 600, "boss_survival_3", "boss_survival_3",
                "+15% de daño físico.\nSed de Sangre: recupera 4% de vida máxima por baja (CD: 15s).\nRugido Alfa: control temporal y atemorización de enemigos cercanos.", 
                "+15% physical damage.\nBloodlust: restores 4% max HP per kill (15s CD).\nAlpha Roar: temporary control and fear on nearby foes.");
            // Each definition is stored under its own MasteryId, so GetSlotMastery and the hooks
            // can find it from the enum value alone.
            Catalog[MasteryId.BeastKing] = beastKing;

            // 2. Feral Bastion (Bastión Feral) - Creatures
            var feralBastion = new MasteryDefinition(MasteryId.FeralBastion, "Bastión Feral", "Feral Bastion", "Criaturas", "Creatures", "icon_feral_bastion.png",
                "Armadura de piedra, tenacidad defensiva y protección de manada.", "Stone armor, defensive tenacity, and pack bodyguard protection.");
            // The thresholds for this mastery count damage points rather than kills: 1,000, then
            // 3,000, 7,500, 15,000 and 25,000.
            feralBastion.AddRank(MasteryRank.Iniciado, "Iniciado", "Initiate", "Haz que tus bestias resistan 1,000 puntos de daño en combate.", "Have your beasts endure 1,000 points of combat damage.", 1000, null, null,
                "+3% de vida máxima en bestias aliadas.", "+3% max health on allied beasts.");
            feralBastion.AddRank(MasteryRank.Veterano, "Veterano", "Veteran", "Alcanza 3,000 puntos de daño resistido y sobrevive a ataques de 1★.", "Reach 3,000 damage endured and survive 1★ enemy attacks.", 3000, "survive_1star", "survive_1star",
                "+5% de vida máxima.\n2% de reducción de daño recibido.", "+5% max health.\n2% damage reduction.");
            feralBastion.AddRank(MasteryRank.Experto, "Experto", "Expert", "Alcanza 7,500 puntos de daño resistido en 3 biomas diferentes.", "Reach 7,500 damage endured across 3 different biomes.", 7500, "resist_3_biomes", "resist_3_biomes",
                "+8% de vida máxima.\n3% de reducción de daño recibido.", "+8% max health.\n3% damage reduction.");
            feralBastion.AddRank(MasteryRank.Maestro, "Maestro", "Master", "Alcanza 15,000 de daño resistido y sobrevive a un combate contra un jefe.", "Reach 15,000 damage endured and survive a boss encounter.", 15000, "boss_protect_survive", "boss_protect_survive",
                "+10% de vida máxima.\n5% de reducción de daño recibido.\nProvocación Feral: atrae el agro de enemigos atacantes hacia la bestia.", 
                "+10% max health.\n5% damage reduction.\nFeral Taunt: draws enemy aggro towards the beast.");
            feralBastion.AddRank(MasteryRank.GranMaestro, "Gran Maestro", "Grand Master", "Alcanza 25,000 de daño resistido y supera una segunda hazaña defensiva ante otro jefe.", "Reach 25,000 damage endured and overcome a 2nd boss defensive trial.", 25000, "boss_protect_survive_2", "boss_protect_survive_2",
                "+12% de vida máxima.\n7% de reducción de daño recibido.\nEscudo Rúnico Guardián: activa un escudo defensivo temporal al bajar del 30% de vida.", 
                "+12% max health.\n7% damage reduction.\nGuardian Shield: temporary defensive shield when dropping below 30% HP.");
            Catalog[MasteryId.FeralBastion] = feralBastion;

            // 3. Alpha Bloodline (Linaje Alfa) - Creatures
            var alphaBloodline = new MasteryDefinition(MasteryId.AlphaBloodline, "Linaje Alfa", "Alpha Bloodline", "Criaturas", "Creatures", "icon_alpha_bloodline.png",
                "Genética superior de estrellas, crianza saludable y vigor de crías.", "Superior star genetics, healthy breeding, and offspring vigour.");
            // The first two ranks of this mastery take no feat key, so only the offspring count, 5
            // and then 12, stands between them. ValidatePlayerCoherence resets this mastery when
            // its progress is above zero while Master Tamer's progress is zero.
            alphaBloodline.AddRank(MasteryRank.Iniciado, "Iniciado", "Initiate", "Cría 5 descendientes válidos en tus corrales.", "Breed 5 valid offspring in your pens.", 5, null, null,
                "+5% de bienestar y supervivencia inicial de crías.", "+5% offspring wellness and early survival.");
            alphaBloodline.AddRank(MasteryRank.Veterano, "Veterano", "Veteran", "Alcanza 12 descendientes criados con éxito.", "Reach 12 successfully bred offspring.", 12, null, null,
                "+10% de bienestar y reducción moderada de vulnerabilidad en crías.", "+10% wellness and moderate vulnerability reduction in offspring.");
            alphaBloodline.AddRank(MasteryRank.Experto, "Experto", "Expert", "Alcanza 20 descendientes criando al menos 2 especies compatibles.", "Reach 20 offspring breeding at least 2 compatible species.", 20, "breed_2_species", "breed_2_species",
                "+15% de desarrollo.\n+15% de probabilidad de heredar estrellas.", "+15% development.\n+15% chance to inherit stars.");
            alphaBloodline.AddRank(MasteryRank.Maestro, "Maestro", "Master", "Alcanza 30 descendientes de 3 especies compatibles (o especies disponibles).", "Reach 30 offspring across 3 compatible species (or available species).", 30, "breed_3_species", "breed_3_species",
                "+20% de desarrollo y protección de manada en base.\n+25% de probabilidad de estrellas.", "+20% development and pack protection at base.\n+25% star inheritance chance.");
            alphaBloodline.AddRank(MasteryRank.GranMaestro, "Gran Maestro", "Grand Master", "Alcanza 45 descendientes y completa una hazaña especial de linaje avanzado.", "Reach 45 offspring and complete an advanced lineage feat.", 45, "breed_2star_lineage", "breed_2star_lineage",
                "Habilidad de Linaje Supremo: crías nacen con resistencia mejorada y vigor superior.\nRegeneración pasiva suave en corrales.", 
                "Supreme Lineage: offspring inherit enhanced resistance and superior vigour.\nGentle passive pen regeneration.");
            Catalog[MasteryId.AlphaBloodline] = alphaBloodline;

            // 4. Storm Beasts (Bestias de la Tormenta) - Creatures
            var stormBeasts = new MasteryDefinition(MasteryId.StormBeasts, "Bestias de la Tormenta", "Storm Beasts", "Criaturas", "Creatures", "icon_storm_beasts.png",
                "Adaptación y combate bajo condiciones climáticas adversas y tempestades.", "Adaptation and combat prowess under adverse weather and tempests.");
            // The counts for this mastery cover adverse-weather kills only: 15, 40, 75, 125 and
            // 175.
            stormBeasts.AddRank(MasteryRank.Iniciado, "Iniciado", "Initiate", "Derrota a 15 enemigos durante condiciones climáticas adversas válidas.", "Defeat 15 enemies during valid adverse weather conditions.", 15, null, null,
                "+3% de resistencia a penalizaciones climáticas y ambientales.", "+3% resistance to weather and environmental penalties.");
            stormBeasts.AddRank(MasteryRank.Veterano, "Veterano", "Veteran", "Alcanza 40 bajas acumuladas bajo clima adverso.", "Reach 40 cumulative adverse weather kills.", 40, null, null,
                "+5% de resistencia ambiental.\nReducción del coste de frío/humedad en bestias.", "+5% environmental resistance.\nReduced cold/wet penalties on beasts.");
            stormBeasts.AddRank(MasteryRank.Experto, "Experto", "Expert", "Alcanza 75 bajas combatiendo bajo 2 condiciones climáticas diferentes.", "Reach 75 kills fighting under 2 different weather conditions.", 75, "weather_2_types", "weather_2_types",
                "+7% de resistencia ambiental.\nMejora moderada de movilidad sobre nieve, lodo o agua.", "+7% environmental resistance.\nModerate mobility improvement across snow, mud, or water.");
            stormBeasts.AddRank(MasteryRank.Maestro, "Maestro", "Master", "Alcanza 125 bajas climáticas derrotando enemigos avanzados en tormentas.", "Reach 125 weather kills defeating advanced foes during storms.", 125, "storm_danger_kills", "storm_danger_kills",
                "+10% de resistencia ambiental.\nAura de Tempestad: ataques infligen +8 de daño elemental situacional.", "+10% environmental resistance.\nTempest Aura: attacks deal +8 situational elemental damage.");
            stormBeasts.AddRank(MasteryRank.GranMaestro, "Gran Maestro", "Grand Master", "Alcanza 175 bajas climáticas y supera una hazaña climática especial con bestia sobreviviente.", "Reach 175 weather kills and conquer a special weather feat with surviving beast.", 175, "storm_boss_feat", "storm_boss_feat",
                "+12% de resistencia ambiental.\nTenacidad de Tempestad: resistencia aumentada a aturdimientos y descarga eléctrica de choque.", 
                "+12% environmental resistance.\nTempest Poise: enhanced stagger resistance and shock discharge.");
            Catalog[MasteryId.StormBeasts] = stormBeasts;

            // 5. Master Tamer (Maestro Domador) - Player
            var masterTamer = new MasteryDefinition(MasteryId.MasterTamer, "Maestro Domador", "Master Tamer", "Jugador", "Player", "icon_master_tamer.png",
                "Eficacia en domesticación, autoridad de mando y armonía con bestias.", "Taming efficiency, command authority, and harmony with beasts.");
            // Master Tamer's progress and its feats tame_3_species, tame_advanced_beast and
            // tame_elite_feat are the ones written by RegisterTamedCreature below, one progress
            // point per newly tamed creature.
            masterTamer.AddRank(MasteryRank.Iniciado, "Iniciado", "Initiate", "Domestica con éxito a 5 criaturas completas.", "Successfully tame 5 complete creatures.", 5, null, null,
                "+3% de eficiencia en apaciguamiento al alimentar criaturas salvajes.", "+3% soothing efficiency when feeding wild creatures.");
            masterTamer.AddRank(MasteryRank.Veterano, "Veterano", "Veteran", "Alcanza 10 domesticaciones con éxito.", "Reach 10 successful tamings.", 10, null, null,
                "+5% de eficiencia de apaciguamiento.", "+5% soothing efficiency.");
            masterTamer.AddRank(MasteryRank.Experto, "Experto", "Expert", "Alcanza 18 domesticaciones de al menos 3 especies diferentes.", "Reach 18 tamings across at least 3 different species.", 18, "tame_3_species", "tame_3_species",
                "+7% de eficiencia de apaciguamiento.\nRango de silbato ampliado a 30 metros.", "+7% soothing efficiency.\nWhistle command range extended to 30 meters.");
            masterTamer.AddRank(MasteryRank.Maestro, "Maestro", "Master", "Alcanza 27 domesticaciones y completa una domesticación avanzada.", "Reach 27 tamings and complete an advanced taming.", 27, "tame_advanced_beast", "tame_advanced_beast",
                "+10% de eficiencia de apaciguamiento.\nVoz de Mando: silbato a 40 metros y alforjas +10% producción.", "+10% soothing efficiency.\nCommand Voice: whistle at 40m and saddlebags +10% yield.");
            masterTamer.AddRank(MasteryRank.GranMaestro, "Gran Maestro", "Grand Master", "Alcanza 40 domesticaciones y completa una hazaña excepcional de domesticación.", "Reach 40 tamings and complete an exceptional taming feat.", 40, "tame_elite_feat", "tame_elite_feat",
                "+12% de eficiencia de apaciguamiento.\nMando Mejorado: silbato a 50 metros y alforjas +15% producción.", "+12% soothing efficiency.\nImproved Command: whistle at 50m and saddlebags +15% yield.");
            Catalog[MasteryId.MasterTamer] = masterTamer;

            // 6. Grand Cavalier (Gran Jinete) - Player
            var grandCavalier = new MasteryDefinition(MasteryId.GrandCavalier, "Gran Jinete", "Grand Cavalier", "Jugador", "Player", "icon_grand_cavalier.png",
                "Dominio de monturas, economía de estamina y combate a lomos de bestias.", "Mount mastery, stamina economy, and horseback/mount warfare.");
            // These numbers are meters ridden (500 up to 8,000), not counts of events.
            grandCavalier.AddRank(MasteryRank.Iniciado, "Iniciado", "Initiate", "Recorre 500 metros montado sobre cualquier criatura.", "Travel 500 meters riding atop any creature.", 500, null, null,
                "5% de reducción de consumo de estamina en monturas.", "5% mount stamina consumption reduction.");
            grandCavalier.AddRank(MasteryRank.Veterano, "Veterano", "Veteran", "Alcanza 1,500 metros acumulados y completa un desafío montado básico.", "Reach 1,500 cumulative meters and complete a basic mounted trial.", 1500, "mounted_10_hits", "mounted_10_hits",
                "10% de reducción de estamina.\n+2% de velocidad de galope en montura.", "10% stamina reduction.\n+2% mount ride speed.");
            grandCavalier.AddRank(MasteryRank.Experto, "Experto", "Expert", "Alcanza 3,000 metros y derrota 10 enemigos en combate montado.", "Reach 3,000 meters and defeat 10 enemies in mounted combat.", 3000, "mounted_10_kills", "mounted_10_kills",
                "15% de reducción de estamina.\n+3% de velocidad de montura.\nReducción moderada de penalización de sobrepeso al montar.", 
                "15% stamina reduction.\n+3% mount speed.\nModerate encumbrance penalty reduction while riding.");
            grandCavalier.AddRank(MasteryRank.Maestro, "Maestro", "Master", "Alcanza 5,000 metros y derrota a un enemigo de élite montado.", "Reach 5,000 meters and defeat an elite enemy while mounted.", 5000, "mounted_elite_kill", "mounted_elite_kill",
                "20% de reducción de estamina.\n+4% de velocidad de montura.\nEmbestida Montada: empuja y daña enemigos al cargar (CD: 30s).", 
                "20% stamina reduction.\n+4% mount speed.\nMounted Charge: knocks back and damages foes on dash (30s CD).");
            grandCavalier.AddRank(MasteryRank.GranMaestro, "Gran Maestro", "Grand Master", "Alcanza 8,000 metros y completa una hazaña extraordinaria montado con bestia sobreviviente.", "Reach 8,000 meters and complete an extraordinary ride feat with surviving mount.", 8000, "mounted_boss_kill", "mounted_boss_kill",
                "25% de reducción de estamina.\n+5% de velocidad de montura.\nEmbestida Mejorada.\n-10% de daño recibido mientras se monta.", 
                "25% stamina reduction.\n+5% mount speed.\nImproved Charge.\n-10% damage taken while mounted.");
            Catalog[MasteryId.GrandCavalier] = grandCavalier;

            // 7. Apex Tracker (Rastreador Apex) - Player
            var apexTracker = new MasteryDefinition(MasteryId.ApexTracker, "Rastreador Apex", "Apex Tracker", "Jugador", "Player", "icon_apex_tracker.png",
                "Cacería táctica, sigilo letal, arcos, ballestas y coordinación a distancia con compañeros.", "Tactical hunting, lethal stealth, bows, crossbows, and ranged coordination with companions.");
            // Unlike the other masteries, Apex Tracker's first rank already carries a feat key,
            // apex_15_projectiles, besides its 75-kill count.
            apexTracker.AddRank(MasteryRank.Iniciado, "Iniciado", "Initiate", "Consigue 75 bajas con arco, ballesta o sigilo y 15 remates a distancia.", "Achieve 75 bow, crossbow or sneak kills and 15 ranged projectile finishers.", 75, "apex_15_projectiles", "apex_15_projectiles",
                "+1% daño a distancia.\n+3% bonificación de sigilo.", "+1% ranged damage.\n+3% stealth bonus.");
            apexTracker.AddRank(MasteryRank.Veterano, "Veterano", "Veteran", "Alcanza 200 bajas acumuladas y derrota 20 enemigos de 1★ o superior.", "Reach 200 kills and defeat 20 enemies of 1★ or higher.", 200, "apex_20_stars", "apex_20_stars",
                "+2% daño a distancia.\n+5% bonificación de sigilo.", "+2% ranged damage.\n+5% stealth bonus.");
            apexTracker.AddRank(MasteryRank.Experto, "Experto", "Expert", "Alcanza 400 bajas acumuladas cazando en 3 biomas diferentes.", "Reach 400 kills hunting across 3 different biomes.", 400, "apex_3_biomes", "apex_3_biomes",
                "+3% daño a distancia.\n+8% bonificación de sigilo.\nAlerta temprana de amenazas cercanas.", "+3% ranged damage.\n+8% stealth bonus.\nEarly warning of nearby threats.");
            apexTracker.AddRank(MasteryRank.Maestro, "Maestro", "Master", "Alcanza 650 bajas y participa significativamente (≥20%) en derrotar a un Jefe a distancia con compañero vivo.", "Reach 650 kills and participate significantly (≥20%) in defeating a Boss at range with surviving companion.", 650, "apex_boss_ranged_1", "apex_boss_ranged_1",
                "+5% daño a distancia.\n+10% bonificación de sigilo.\nRadar de Presas: detecta enemigos hostiles en 30m en el mapa.", "+5% ranged damage.\n+10% stealth bonus.\nPrey Radar: tracks hostile foes within 30m on map.");
            apexTracker.AddRank(MasteryRank.GranMaestro, "Gran Maestro", "Grand Master", "Alcanza 1,000 bajas, derrota 2 jefes distintos a distancia y completa una cacería avanzada con bestia.", "Reach 1,000 kills, defeat 2 distinct bosses at range and complete an advanced hunt with beast.", 1000, "apex_boss_ranged_2", "apex_boss_ranged_2",
                "+7% daño a distancia.\n+15% bonificación de sigilo.\nRadar de Presas Mejorado: alcance 50m y distinción de amenazas de élite.", "+7% ranged damage.\n+15% stealth bonus.\nEnhanced Prey Radar: 50m range and elite threat markers.");
            Catalog[MasteryId.ApexTracker] = apexTracker;

            // 8. Beast Shaman (Chamán Espiritual) - Player
            var beastShaman = new MasteryDefinition(MasteryId.BeastShaman, "Chamán Espiritual", "Beast Shaman", "Jugador", "Player", "icon_beast_shaman.png",
                "Comunión espiritual, tributos con trofeos, soporte a criaturas, recuperación y pactos vitales.", "Spiritual communion, trophy tributes, companion support, recovery, and vital pacts.");
            // Beast Shaman's feats for Veterano through GranMaestro are the exact keys set by
            // TryPerformShamanRitual, so a renamed key here must also be renamed in that method.
            beastShaman.AddRank(MasteryRank.Iniciado, "Iniciado", "Initiate", "Alimenta compañeros domesticados en 15 ocasiones válidas.", "Feed tamed companions on 15 valid occasions.", 15, null, null,
                "Recupera 1 de estamina cuando una bestia vinculada daña a un enemigo (CD: 5s).", "Recovers 1 stamina when a linked beast strikes a foe (5s CD).");
            beastShaman.AddRank(MasteryRank.Veterano, "Veterano", "Veteran", "Alcanza 35 alimentaciones válidas y completa una Ofrenda Chamánica con 3 trofeos de especies diferentes.", "Reach 35 feedings and complete a Shamanic Offering with 3 trophies of different species.", 35, "shaman_offering_3_species", "shaman_offering_3_species",
                "Recupera 2 de estamina por impacto de bestia (CD: 5s).\nApoyo Feral: +5% velocidad de movimiento para bestias aliadas cercanas.", "Recovers 2 stamina on beast strikes (5s CD).\nFeral Support: +5% move speed for nearby allied beasts.");
            beastShaman.AddRank(MasteryRank.Experto, "Experto", "Expert", "Alcanza 65 alimentaciones válidas y completa una Consagración con un trofeo de criatura avanzada.", "Reach 65 feedings and complete a Consecration with an advanced creature trophy.", 65, "shaman_consecration_adv", "shaman_consecration_adv",
                "Recupera 3 de estamina y 1 de Eitr por impacto de bestia (CD: 5s).", "Recovers 3 stamina and 1 Eitr on beast strikes (5s CD).");
            beastShaman.AddRank(MasteryRank.Maestro, "Maestro", "Master", "Alcanza 100 alimentaciones válidas y completa un Ritual de Protección con un trofeo de jefe.", "Reach 100 feedings and complete a Protection Ritual with a boss trophy.", 100, "shaman_protection_boss", "shaman_protection_boss",
                "Recupera 4 de estamina y 2 de Eitr por impacto de bestia (CD: 5s).\nPacto de Vida: salva a tu compañero de un golpe letal dejándolo al 30% HP (CD: 15 min).", 
                "Recovers 4 stamina and 2 Eitr on beast strikes (5s CD).\nLife Pact: saves companion from fatal blow at 30% HP (15 min CD).");
            beastShaman.AddRank(MasteryRank.GranMaestro, "Gran Maestro", "Grand Master", "Alcanza 150 alimentaciones, activa con éxito el Pacto de Vida y completa una Comunión Suprema con un compañero sobreviviente.", "Reach 150 feedings, successfully trigger Life Pact and complete a Supreme Communion with a surviving companion.", 150, "shaman_supreme_communion", "shaman_supreme_communion",
                "Recupera 5 de estamina y 3 de Eitr por impacto de bestia (CD: 5s).\nPacto de Vida Mejorado (CD: 10 min).\nAura de Sanación: regenera 1 HP cada 2s a compañeros vinculados cercanos.", 
                "Recovers 5 stamina and 3 Eitr on beast strikes (5s CD).\nImproved Life Pact (10 min CD).\nHealing Aura: regenerates 1 HP every 2s for nearby bonded tames.");
            // The last of the eight entries. Catalog now holds one definition per MasteryId that
            // has been added, each with five ranks.
            Catalog[MasteryId.BeastShaman] = beastShaman;
            Catalog[MasteryId.BeastShaman] = beastShaman;
        }

        private static void LoadTextures()
        {
            // Candidate icon folders, tried in this order. The first folder that exists is used
            // even if it holds none of the icons, and later candidates are not checked.
            string[] searchDirs = new string[]
            {
                Path.Combine(Paths.PluginPath, "EvviRia-TameMate", "assets", "masteries"),
                Path.Combine(Paths.PluginPath, "PelviRo-TameMate", "assets", "masteries"),
                Path.Combine(Paths.PluginPath, "TameMate", "assets", "masteries"),
                Path.Combine(Paths.PluginPath, "assets", "masteries"),
                Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "assets", "masteries"),
                Path.Combine(Paths.PluginPath, "assets")
            };

            string validDir = null;
            for (int i = 0; i < searchDirs.Length; i++)
            {
                if (Directory.Exists(searchDirs[i]))
                {
                    validDir = searchDirs[i];
                    break;
                }
            }

            if (string.IsNullOrEmpty(validDir))
            {
                Log.LogWarning("Masteries icon directory not found in BepInEx plugins; trying workspace asset fallback.");
                // As a last resort a fixed absolute directory is checked; it is used only if it
                // exists on the running machine.
                string fallbackDir = @"C:\Users\Solrerex\Desktop\MODS VALHEIM\TameMate\assets\masteries";
                if (Directory.Exists(fallbackDir))
                {
                    validDir = fallbackDir;
                }
            }

            // With no folder found, every definition keeps a null IconSprite. The warning text
            // says that fallback badges will be drawn instead.
            if (string.IsNullOrEmpty(validDir))
            {
                Log.LogWarning("No masteries asset directory found. Procedural fallback badges will be drawn.");
                return;
            }

            foreach (var kvp in Catalog)
            {
                var m = kvp.Value;
                // IconFile is a bare file name such as "icon_beast_king.png", joined onto the
                // chosen folder. A missing file is skipped without a log line.
                string iconPath = Path.Combine(validDir, m.IconFile);
                if (File.Exists(iconPath))
                {
                    try
                    {
                        byte[] bytes = File.ReadAllBytes(iconPath);
                        // A 2x2 placeholder texture; LoadImage replaces its size and pixels with
                        // those of the decoded file. Mipmaps are off because the last constructor
                        // argument is false.
                        Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                        bool loadOk = false;
                        if (LoadImageMethod != null)
                        {
                            // Invoke returns the boxed bool from LoadImage. False, or a null
                            // method, leaves the icon unassigned and discards this texture.
                            loadOk = (bool)LoadImageMethod.Invoke(null, new object[]{ tex, bytes });
                        }
                        
                        if (loadOk)
                        {
                            tex.filterMode = FilterMode.Bilinear;
                            tex.wrapMode = TextureWrapMode.Clamp;
                            m.IconTexture = tex;
                            // The sprite covers the whole decoded texture and its pivot is at the
                            // center (0.5, 0.5).
                            m.IconSprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure for one icon is logged and the loop continues, so the other
                        // masteries still get their icons.
                        Log.LogError("Failed to load icon " + m.IconFile + ": " + ex.Message);
                    }
                }
            }
        }

        // --- ACCESSORS (PUBLIC STATIC API) ---

        public static MasteryId GetSlotMastery(global::Player player, int slot)
        {
            // Returns None for a missing player or custom data, a missing or empty key, text that
            // is not a valid enum name, an id absent from Catalog, or a mastery the player has not
            // unlocked.
            if (player == null || player.m_customData == null) return MasteryId.None;
            string key = slot == 1 ? KeySlot1 : KeySlot2;
            if (player.m_customData.TryGetValue(key, out string val) && !string.IsNullOrEmpty(val))
            {
                try
                {
                    // Enum.Parse throws on unknown text and is caught below. Numeric text such as
                    // "3" also parses, into whatever value it casts to.
                    var parsed = (MasteryId)Enum.Parse(typeof(MasteryId), val);
                    MasteryDefinition def;
                    // A stored mastery that is still locked is reported as None, but the stored
                    // text is left in place, so it shows again once the mastery is unlocked.
                    if (Catalog.TryGetValue(parsed, out def) && def.IsUnlocked(player))
                    {
                        return parsed;
                    }
                    // Parsed but absent from the catalog or not unlocked.
                    return MasteryId.None;
                }
                catch { return MasteryId.None; }
            }
            return MasteryId.None;
        }

        public static void SetSlotMastery(global::Player player, int slot, MasteryId id)
        {
            if (player == null || player.m_customData == null) return;
            string key = slot == 1 ? KeySlot1 : KeySlot2;
            // Choosing None deletes the key rather than storing the text "None", which
            // GetSlotMastery also treats as empty.
            if (id == MasteryId.None)
            {
                player.m_customData.Remove(key);
            }
            else
            {
                // No unlock check is made here; callers such as ToggleMastery check first.
                // GetSlotMastery hides a locked value anyway.
                player.m_customData[key] = id.ToString();
            }
            
            MasteryDefinition def;
            // The center-screen confirmation is shown only for the local player, only when
            // something was equipped, and only when the id has a catalog entry.
            if (player == global::Player.m_localPlayer && id != MasteryId.None && Catalog.TryGetValue(id, out def))
            {
                // ModLanguage.IsEnglish selects the template; GetName supplies the mastery's
                // display name for the {1} slot.
                string msg = string.Format(!ModLanguage.IsEnglish ? "Maestría equipada [Ranura {0}]: {1}" : "Mastery equipped [Slot {0}]: {1}", slot, def.GetName());
                player.Message(MessageHud.MessageType.Center, msg);
            }
        }

        public static bool HasMastery(global::Player player, MasteryId id)
        {
            // An id with no catalog entry skips the unlock test below, but GetSlotMastery still
            // returns None for it, so the result is false.
            if (player == null || id == MasteryId.None) return false;
            MasteryDefinition def;
            if (Catalog.TryGetValue(id, out def) && !def.IsUnlocked(player))
            {
                return false;
            }
            // Each call re-reads and re-parses the slot text, so a mastery counts as active only
            // while it is both equipped and unlocked.
            return GetSlotMastery(player, 1) == id || GetSlotMastery(player, 2) == id;
        }

        public static void ToggleMastery(global::Player player, MasteryId id)
        {
            if (player == null) return;
            
            MasteryDefinition def;
            // A locked mastery is refused with a message and no slot changes. Ids absent from the
            // catalog pass this test.
            if (Catalog.TryGetValue(id, out def) && !def.IsUnlocked(player))
            {
                string lockMsg = !ModLanguage.IsEnglish ? "¡Maestría Bloqueada! Cumple su hazaña para desbloquearla." : "Mastery Locked! Complete its feat to unlock.";
                player.Message(MessageHud.MessageType.Center, lockMsg);
                return;
            }

            // Slot values come through GetSlotMastery, so a slot holding a locked mastery reads as
            // None and can be overwritten below.
            MasteryId s1 = GetSlotMastery(player, 1);
            MasteryId s2 = GetSlotMastery(player, 2);

            // Toggling an equipped mastery unequips it from whichever slot holds it, and the other
            // slot is left untouched.
            if (s1 == id)
            {
                SetSlotMastery(player, 1, MasteryId.None);
            }
            else if (s2 == id)
            {
                SetSlotMastery(player, 2, MasteryId.None);
            }
            else
            {
                // An empty slot 1 is filled first, then slot 2. For example, with slots (None, A),
                // toggling B gives (B, A).
                if (s1 == MasteryId.None)
                {
                    SetSlotMastery(player, 1, id);
                }
                else if (s2 == MasteryId.None)
                {
                    SetSlotMastery(player, 2, id);
                }
                else
                {
                    // Cycle: Slot 2 goes to Slot 1, new mastery goes to Slot 2
                    SetSlotMastery(player, 1, s2);
                    // Two SetSlotMastery calls mean the local player sees two equip messages.
                    // Example: slots (A, B) and toggle C gives (B, C), and A is dropped.
                    SetSlotMastery(player, 2, id);
                }
            }
        }

        /// <summary>
        /// An id not in the catalog is ignored. The definition's Reset also blanks a slot that
        /// holds the mastery.
        /// </summary>
        public static void ResetMastery(global::Player player, MasteryId id)
        {
            if (player == null) return;
            MasteryDefinition def;
            if (Catalog.TryGetValue(id, out def))
            {
                // The work is done inside the definition's Reset.
                def.Reset(player);
            }
        }

        public static void ValidatePlayerCoherence(global::Player player)
        {
            if (player == null || player.m_customData == null) return;
            
            // Progress in Alpha Bloodline without any Master Tamer progress is treated as
            // inconsistent, and that mastery is reset.
            MasteryDefinition aloha;
            if (Catalog.TryGetValue(MasteryId.AlphaBloodline, out aloha))
            {
                int alohaProg = aloha.GetProgress(player);
                if (alohaProg > 0)
                {
                    MasteryDefinition mastertamer;
                    Catalog.TryGetValue(MasteryId.MasterTamer, out mastertamer);
                    // A missing Master Tamer definition counts as zero progress, which also
                    // triggers the reset.
                    int tamerProg = mastertamer != null ? mastertamer.GetProgress(player) : 0;

                    if (tamerProg == 0)
                    {
                        // The reset comes before the rank checks below, so progress that was just
                        // cleared cannot be promoted to a rank.
                        aloha.Reset(player);
                    }
                }
            }

            // Each definition re-checks its rank for this player, so rank-ups earned by progress
            // recorded elsewhere are applied here.
            foreach (var kvp in Catalog)
            {
                if (kvp.Value != null)
                {
                    kvp.Value.CheckRankUp(player);
                }
            }
        }

        // --- PROGRESS & TROPHY INVENTORY HOOKS ---

        public static int CountDistinctTrophies(global::Player player)
        {
            if (player == null || player.GetInventory() == null) return 0;
            
            // Only the player's own inventory is scanned, not containers.
            List<ItemDrop.ItemData> items = player.GetInventory().GetAllItems();
            Dictionary<string, ItemDrop.ItemData> uniqueTrophies = new Dictionary<string, ItemDrop.ItemData>();

            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                if (item != null && item.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy)
                {
                    // Trophies are grouped by drop prefab name, or by shared name when there is no
                    // prefab, so one species counts once however many stacks are carried. Example:
                    // two stacks of one trophy plus one other trophy gives 2.
                    string drop = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
                    if (!uniqueTrophies.ContainsKey(drop))
                    {
                        uniqueTrophies[drop] = item;
                    }
                }
            }
            return uniqueTrophies.Count;
        }

        public static bool HasAdvancedTrophy(global::Player player)
        {
            if (player == null || player.GetInventory() == null) return false;
            List<ItemDrop.ItemData> items = player.GetInventory().GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                if (item != null && item.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy)
                {
                    string drop = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
                    // A case-insensitive substring match, so any name that contains one of these
                    // fragments counts, whatever else is in the name. The Experto branch of
                    // TryPerformShamanRitual repeats this list, so the two must be changed
                    // together.
                    if (drop.IndexOf("Lox", StringComparison.OrdinalIgnoreCase) >= 0 || 
                        drop.IndexOf("Serpent", StringComparison.OrdinalIgnoreCase) >= 0 || 
                        drop.IndexOf("Fenring", StringComparison.OrdinalIgnoreCase) >= 0 || 
                        drop.IndexOf("Golem", StringComparison.OrdinalIgnoreCase) >= 0 || 
                        drop.IndexOf("Seeker", StringComparison.OrdinalIgnoreCase) >= 0 || 
                        drop.IndexOf("Gjall", StringComparison.OrdinalIgnoreCase) >= 0 || 
                        drop.IndexOf("Tick", StringComparison.OrdinalIgnoreCase) >= 0 || 
                        drop.IndexOf("Elite", StringComparison.OrdinalIgnoreCase) >= 0 || 
                        drop.IndexOf("Brute", StringComparison.OrdinalIgnoreCase) >= 0 || 
                        drop.IndexOf("Shaman", StringComparison.OrdinalIgnoreCase) >= 0 || 
                        drop.IndexOf("Morgen", StringComparison.OrdinalIgnoreCase) >= 0 || 
                        drop.IndexOf("Asksvin", StringComparison.OrdinalIgnoreCase) >= 0 || 
                        drop.IndexOf("Valkyrie", StringComparison.OrdinalIgnoreCase) >= 0 || 
                        drop.IndexOf("Charred", StringComparison.OrdinalIgnoreCase) >= 0 || 
                        drop.IndexOf("_TW", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // Returns at the first match; one advanced trophy is enough.
                        return true;
                    }
                }
            }
            return false;
        }

        public static bool HasBossTrophy(global::Player player)
        {
            if (player == null || player.GetInventory() == null) return false;
            List<ItemDrop.ItemData> items = player.GetInventory().GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                if (item != null && item.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy)
                {
                    string drop = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
                    // The built-in boss names are tested first. The Maestro branch of
                    // TryPerformShamanRitual has its own copy of this list and must be kept in
                    // step with it.
                    if (drop.IndexOf("Eikthyr", StringComparison.OrdinalIgnoreCase) >= 0 || 
                        drop.IndexOf("Elder", StringComparison.OrdinalIgnoreCase) >= 0 || 
                        drop.IndexOf("Bonemass", StringComparison.OrdinalIgnoreCase) >= 0 || 
                        drop.IndexOf("DragonQueen", StringComparison.OrdinalIgnoreCase) >= 0 || 
                        drop.IndexOf("GoblinKing", StringComparison.OrdinalIgnoreCase) >= 0 || 
                        drop.IndexOf("SeekerQueen", StringComparison.OrdinalIgnoreCase) >= 0 || 
                        drop.IndexOf("Fader", StringComparison.OrdinalIgnoreCase) >= 0 || 
                        drop.IndexOf("Jormungandr", StringComparison.OrdinalIgnoreCase) >= 0 || 
                        (CustomBossTrophyValidator != null && CustomBossTrophyValidator(drop)))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public static bool IsBenchmarkOrCheatContext(global::Character c)
        {
            if (c == null) return false;
            // A component looked up by type name; any component on the character with that name
            // marks it as test content.
            if (c.GetComponent("BenchmarkMarker") != null) return true;
            try
            {
                // Environment.StackTrace captures the current call stack as text, which is costly
                // on every call. A match on the benchmark names, or on both Terminal and
                // ConsoleCommand, means the taming came from a benchmark or a console command.
                string stack = Environment.StackTrace;
                if (stack.IndexOf("MountBenchmark", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    stack.IndexOf("tm_bench", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    (stack.IndexOf("Terminal", StringComparison.OrdinalIgnoreCase) >= 0 && stack.IndexOf("ConsoleCommand", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    return true;
                }
            }
            catch { }
            return false;
        }

        public static void RegisterTamedCreature(global::Character c, global::Player responsiblePlayer)
        {
            // Players, null characters and benchmark or console tamings never give progress.
            if (c == null || c.IsPlayer()) return;
            if (IsBenchmarkOrCheatContext(c)) return;
            
            global::Player localPlayer = global::Player.m_localPlayer;
            if (localPlayer == null) return;
            
            // Only the local player who is responsible for the taming gains progress.
            global::Player progressPlayer = responsiblePlayer;
            // Progress goes only to the local player, and only when that player is the one
            // responsible; tames credited to other or unknown players are ignored on this client.
            if (progressPlayer == null || progressPlayer != localPlayer)
            {
                return;
            }
            
            ZNetView nview = c.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return;
            ZDO zdo = nview.GetZDO();
            if (zdo == null) return;

            // The flag lives on the creature's networked ZDO, so the same creature counts once,
            // even across later calls, sessions and other clients that read the same ZDO.
            if (zdo.GetBool("TM_MasteryTamed", false)) return;
            zdo.Set("TM_MasteryTamed", true);

            MasteryDefinition mastertamer;
            if (Catalog.TryGetValue(MasteryId.MasterTamer, out mastertamer))
            {
                // The progress point is added before the species and feat checks, and the rank
                // check runs once at the end.
                mastertamer.AddProgress(localPlayer, 1);

                // Any remaining "(Clone)" suffix is removed so that every instance of one prefab
                // shares a species key. For example, "Boar(Clone)" becomes "Boar".
                string species = global::Utils.GetPrefabName(c.gameObject).Replace("(Clone)", "");
                string key = "TM_TamedSpecies_" + species;
                if (!localPlayer.m_customData.ContainsKey(key))
                {
                    localPlayer.m_customData[key] = "true";
                    // The distinct-species count rises only the first time a species key appears.
                    // For example, tames of Boar, Wolf, Boar and Lox leave it at 3, and the Lox
                    // tame sets tame_3_species.
                    int distinctSpecies = MasteryDefinition.GetCustomInt(localPlayer, "TM_TamedSpeciesCount") + 1;
                    localPlayer.m_customData["TM_TamedSpeciesCount"] = distinctSpecies.ToString();

                    if (distinctSpecies >= 3)
                    {
                        mastertamer.SetSpecialFeat(localPlayer, "tame_3_species");
                    }
                }

                // Detect advanced beast (high level or advanced species)
                bool isAdvanced = c.GetLevel() >= 2 || species.IndexOf("Lox", StringComparison.OrdinalIgnoreCase) >= 0 || 
                                 species.IndexOf("Wolf", StringComparison.OrdinalIgnoreCase) >= 0 || 
                                 species.IndexOf("Fenring", StringComparison.OrdinalIgnoreCase) >= 0 || 
                                 species.IndexOf("Serpent", StringComparison.OrdinalIgnoreCase) >= 0 || 
                                 species.IndexOf("Asksvin", StringComparison.OrdinalIgnoreCase) >= 0 || 
                                 species.IndexOf("_TW", StringComparison.OrdinalIgnoreCase) >= 0;

                if (isAdvanced)
                {
                    // The persistent flag lets later tames reach the elite test below even when
                    // they are not advanced themselves.
                    localPlayer.m_customData["TM_Tamed_AdvancedBeast"] = "true";
                    mastertamer.SetSpecialFeat(localPlayer, "tame_advanced_beast");
                }

                // Elite means level 3 or more, a boss, or an advanced tame recorded at any time
                // together with at least 5 tamed species. Example: once a Lox has been tamed, a
                // level-1 tame of a fifth new species qualifies.
                bool isElite = c.GetLevel() >= 3 || c.IsBoss() || (localPlayer.m_customData.ContainsKey("TM_Tamed_AdvancedBeast") && MasteryDefinition.GetCustomInt(localPlayer, "TM_TamedSpeciesCount") >= 5);
                if (isElite)
                {
                    localPlayer.m_customData["TM_Tamed_EliteFeat"] = "true";
                    mastertamer.SetSpecialFeat(localPlayer, "tame_elite_feat");
                }

                // Called after all feats are set, so a tame that both reaches a count and
                // completes a feat can rank up in one step.
                mastertamer.CheckRankUp(localPlayer);
            }
        }

        public static bool TryPerformShamanRitual(global::Player player, MasteryRank targetRank, out string resultMessage)
        {
            // Set on every path, since it is an out parameter; the early failures below use
            // Spanish text only.
            resultMessage = "";
            if (player == null || player.GetInventory() == null) { resultMessage = "Inventario no disponible."; return false; }
            
            MasteryDefinition shaman;
            if (!Catalog.TryGetValue(MasteryId.BeastShaman, out shaman)) { resultMessage = "Maestría Chamán no encontrada."; return false; }

            bool es = !ModLanguage.IsEnglish;
            
            // Each rank branch follows the same order: refuse if its done flag is already set,
            // check the requirement, consume items, set the flag, record the named feat and the
            // rank name as feats, then run CheckRankUp. The ritual does not look at the player's
            // current rank or feeding count.
            if (targetRank == MasteryRank.Veterano)
            {
                if (player.m_customData.ContainsKey("TM_Shaman_Ritual_Offering") && player.m_customData["TM_Shaman_Ritual_Offering"] == "true")
                {
                    resultMessage = es ? "La Ofrenda Chamánica ya ha sido completada para este rango." : "Shamanic Offering has already been completed for this rank.";
                    return false;
                }

                List<ItemDrop.ItemData> invItems = player.GetInventory().GetAllItems();
                Dictionary<string, ItemDrop.ItemData> speciesTrophies = new Dictionary<string, ItemDrop.ItemData>();
                for (int i = 0; i < invItems.Count; i++)
                {
                    ItemDrop.ItemData item = invItems[i];
                    if (item != null && item.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy)
                    {
                        string drop = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
                        // The same grouping as CountDistinctTrophies: one entry per drop prefab
                        // name, holding the first stack found.
                        if (!speciesTrophies.ContainsKey(drop)) speciesTrophies[drop] = item;
                    }
                }

                if (speciesTrophies.Count < 3)
                {
                    resultMessage = es ? 
                        string.Format("Se requieren trofeos de 3 especies diferentes para la Ofrenda (Llevas {0}/3).", speciesTrophies.Count) : 
                        string.Format("Trophies of 3 different species required for the Offering (Carrying {0}/3).", speciesTrophies.Count);
                    return false;
                }

                int removed = 0;
                // Removes one unit from each of the first three distinct trophy stacks in the
                // dictionary's enumeration order. Any extra species carried are kept.
                foreach (var kvp in speciesTrophies)
                {
                    player.GetInventory().RemoveItem(kvp.Value, 1);
                    removed++;
                    if (removed >= 3) break;
                }

                player.m_customData["TM_Shaman_Ritual_Offering"] = "true";
                shaman.SetSpecialFeat(player, "shaman_offering_3_species");
                // Besides the named feat, the rank's enum name ("Veterano") is also recorded as a
                // feat string.
                shaman.SetSpecialFeat(player, MasteryRank.Veterano.ToString());
                shaman.CheckRankUp(player);

                resultMessage = es ? "<color=#55FF88>¡Ofrenda Chamánica completada! Los espíritus de las 3 bestias bendicen tu senda.</color>" : "<color=#55FF88>Shamanic Offering complete! The spirits of 3 beasts bless your path.</color>";
                return true;
            }
            else if (targetRank == MasteryRank.Experto)
            {
                if (player.m_customData.ContainsKey("TM_Shaman_Ritual_Consecration") && player.m_customData["TM_Shaman_Ritual_Consecration"] == "true")
                {
                    resultMessage = es ? "La Consagración Espiritual ya ha sido realizada para este rango." : "Spiritual Consecration has already been completed for this rank.";
                    return false;
                }

                List<ItemDrop.ItemData> invItems = player.GetInventory().GetAllItems();
                ItemDrop.ItemData advTrophy = null;
                for (int i = 0; i < invItems.Count; i++)
                {
                    ItemDrop.ItemData item = invItems[i];
                    if (item != null && item.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy)
                    {
                        string drop = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
                        // The same fragments as HasAdvancedTrophy. Only the first matching trophy
                        // in inventory order is taken.
                        if (drop.IndexOf("Lox", StringComparison.OrdinalIgnoreCase) >= 0 || 
                            drop.IndexOf("Serpent", StringComparison.OrdinalIgnoreCase) >= 0 || 
                            drop.IndexOf("Fenring", StringComparison.OrdinalIgnoreCase) >= 0 || 
                            drop.IndexOf("Golem", StringComparison.OrdinalIgnoreCase) >= 0 || 
                            drop.IndexOf("Seeker", StringComparison.OrdinalIgnoreCase) >= 0 || 
                            drop.IndexOf("Gjall", StringComparison.OrdinalIgnoreCase) >= 0 || 
                            drop.IndexOf("Tick", StringComparison.OrdinalIgnoreCase) >= 0 || 
                            drop.IndexOf("Elite", StringComparison.OrdinalIgnoreCase) >= 0 || 
                            drop.IndexOf("Brute", StringComparison.OrdinalIgnoreCase) >= 0 || 
                            drop.IndexOf("Shaman", StringComparison.OrdinalIgnoreCase) >= 0 || 
                            drop.IndexOf("Morgen", StringComparison.OrdinalIgnoreCase) >= 0 || 
                            drop.IndexOf("Asksvin", StringComparison.OrdinalIgnoreCase) >= 0 || 
                            drop.IndexOf("Valkyrie", StringComparison.OrdinalIgnoreCase) >= 0 || 
                            drop.IndexOf("Charred", StringComparison.OrdinalIgnoreCase) >= 0 || 
                            drop.IndexOf("_TW", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            advTrophy = item;
                            break;
                        }
                    }
                }

                if (advTrophy == null)
                {
                    resultMessage = es ? "Requiere portar 1 trofeo de criatura avanzada (Lox, Serpiente, Fenring, Golem, Buscador...)" : "Requires carrying 1 advanced creature trophy (Lox, Serpent, Fenring, Golem, Seeker...)";
                    return false;
                }

                // Consumes one unit of that trophy, so a stack of several keeps the rest.
                player.GetInventory().RemoveItem(advTrophy, 1);
                player.m_customData["TM_Shaman_Ritual_Consecration"] = "true";
                shaman.SetSpecialFeat(player, "shaman_consecration_adv");
                shaman.SetSpecialFeat(player, MasteryRank.Experto.ToString());
                shaman.CheckRankUp(player);

                resultMessage = es ? "<color=#55FF88>¡Consagración Espiritual realizada con éxito! Comunión con la naturaleza reforzada.</color>" : "<color=#55FF88>Spiritual Consecration successful! Communion with nature reinforced.</color>";
                return true;
            }
            else if (targetRank == MasteryRank.Maestro)
            {
                if (player.m_customData.ContainsKey("TM_Shaman_Ritual_Protection") && player.m_customData["TM_Shaman_Ritual_Protection"] == "true")
                {
                    resultMessage = es ? "El Ritual de Protección ya ha sido sellado para este rango." : "Protection Ritual has already been sealed for this rank.";
                    return false;
                }

                List<ItemDrop.ItemData> invItems = player.GetInventory().GetAllItems();
                ItemDrop.ItemData boss = null;
                for (int i = 0; i < invItems.Count; i++)
                {
                    ItemDrop.ItemData item = invItems[i];
                    if (item != null && item.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy)
                    {
                        string drop = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
                        // The boss names match HasBossTrophy, including the optional
                        // CustomBossTrophyValidator, and the first matching trophy in inventory
                        // order is used.
                        if (drop.IndexOf("Eikthyr", StringComparison.OrdinalIgnoreCase) >= 0 || 
                            drop.IndexOf("Elder", StringComparison.OrdinalIgnoreCase) >= 0 || 
                            drop.IndexOf("Bonemass", StringComparison.OrdinalIgnoreCase) >= 0 || 
                            drop.IndexOf("DragonQueen", StringComparison.OrdinalIgnoreCase) >= 0 || 
                            drop.IndexOf("GoblinKing", StringComparison.OrdinalIgnoreCase) >= 0 || 
                            drop.IndexOf("SeekerQueen", StringComparison.OrdinalIgnoreCase) >= 0 || 
                            drop.IndexOf("Fader", StringComparison.OrdinalIgnoreCase) >= 0 || 
                            drop.IndexOf("Jormungandr", StringComparison.OrdinalIgnoreCase) >= 0 || 
                            (CustomBossTrophyValidator != null && CustomBossTrophyValidator(drop)))
                        {
                            boss = item;
                            break;
                        }
                    }
                }

                if (boss == null)
                {
                    resultMessage = es ? "Requiere portar 1 trofeo de Jefe (Eikthyr, El Sabio, Masaósea, Moder, Yagluth...)" : "Requires carrying 1 Boss trophy (Eikthyr, The Elder, Bonemass, Moder, Yagluth...)";
                    return false;
                }

                player.GetInventory().RemoveItem(boss, 1);
                player.m_customData["TM_Shaman_Ritual_Protection"] = "true";
                shaman.SetSpecialFeat(player, "shaman_protection_boss");
                shaman.SetSpecialFeat(player, MasteryRank.Maestro.ToString());
                shaman.CheckRankUp(player);

                resultMessage = es ? "<color=#00FFFF>¡Ritual de Protección consumado! El Pacto de Vida ha sido sellado con tus bestias.</color>" : "<color=#00FFFF>Protection Ritual consummated! The Life Pact has been sealed with your beasts.</color>";
                return true;
            }
            else if (targetRank == MasteryRank.GranMaestro)
            {
                if (player.m_customData.ContainsKey("TM_Shaman_Ritual_SupremeCommunion") && player.m_customData["TM_Shaman_Ritual_SupremeCommunion"] == "true")
                {
                    resultMessage = es ? "La Comunión Suprema ya ha sido consumada." : "Supreme Communion has already been consummated.";
                    return false;
                }

                // The TM_Shaman_PactTriggered flag is not set in this method; it must be written
                // elsewhere before this rank's ritual can succeed.
                bool didPactTrigger = player.m_customData.ContainsKey("TM_Shaman_PactTriggered") && player.m_customData["TM_Shaman_PactTriggered"] == "true";
                if (!didPactTrigger)
                {
                    resultMessage = es ? "Debes haber activado con éxito el Pacto de Vida para salvar a un compañero antes de la Comunión Suprema." : "You must have successfully triggered the Life Pact to save a companion before the Supreme Communion.";
                    return false;
                }

                bool nearbyTame = false;
                List<global::Character> allChars = global::Character.GetAllCharacters();
                for (int i = 0; i < allChars.Count; i++)
                {
                    global::Character ch = allChars[i];
                    // The nearby tame must be alive, not a player, within 12 meters, and at 75%
                    // health or more. For example, 60 of 80 HP is 0.75 and passes, while 59 fails.
                    if (ch != null && ch.IsTamed() && !ch.IsPlayer() && !ch.IsDead() && Vector3.Distance(ch.transform.position, player.transform.position) <= 12f && ch.GetHealth() / ch.GetMaxHealth() >= 0.75f)
                    {
                        nearbyTame = true;
                        break;
                    }
                }

                if (!nearbyTame)
                {
                    resultMessage = es ? "Debes estar junto a un compañero domesticado con buena salud (≥75%) para consumar la Comunión." : "You must stand beside a healthy tamed companion (≥75% HP) to consummate the Communion.";
                    return false;
                }

                // This ritual consumes no items; it needs only the pact flag and a healthy
                // companion nearby.
                player.m_customData["TM_Shaman_Ritual_SupremeCommunion"] = "true";
                shaman.SetSpecialFeat(player, "shaman_supreme_communion");
                shaman.SetSpecialFeat(player, MasteryRank.GranMaestro.ToString());
                shaman.CheckRankUp(player);

                resultMessage = es ? "<color=#FFD700>¡COMUNIÓN SUPREMA CONSUMADA! Has alcanzado el rango de Gran Maestro Chamán.</color>" : "<color=#FFD700>SUPREME COMMUNION CONSUMMATED! You have attained Grand Master Shaman rank.</color>";
                return true;
            }

            // Reached for Iniciado and any other rank with no ritual.
            resultMessage = es ? "No hay rituales pendientes para este rango." : "No pending rituals for this rank.";
            return false;
        }
    }
}
