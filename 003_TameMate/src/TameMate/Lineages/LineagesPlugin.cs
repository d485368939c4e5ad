using System;
#if __AOT_CORE__
using System.Diagnostics.CodeAnalysis;
#endif
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using TameMate;

namespace TameMate.Lineages
{
    [BepInDependency("bossadd", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInPlugin("solrerex.tamemate.lineages", "TameMate Lineages Compatibility", "0.8.5")]
    [BepInDependency("solrerex.tamemate", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("MidnightsFX.StarLevelSystem", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Azathoth.LinejaeserasRace", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("server_devcommands", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class LineagesPlugin : BaseUnityPlugin
    {
        private GP045.NativeAdapters gp04;
        private Harmony harmony, taming, advice, floating, mountedAttack, passiveGen, masteries, remoteTaming, evolution, contextualAdvice, saddlebags, difficultyCodex, rpgCodex, bossAddBridge, autonomousBalance, floatingDamage, monstrum;

        private void Awake()
        {
            if (!Chainloader.PluginInfos.TryGetValue("solrerex.tamemate", out var ocPlugin)) return;
            Logger.LogInfo("================================================================================");
            Logger.LogInfo("  TAMEMATE 0.8.5 — " + "GP-04 Compatibility Hotfix".ToUpperInvariant());
            Logger.LogInfo("  Assembly: TameMate.Lineages.dll v0.8.5.0 | Plugin GUID: solrerex.tamemate.lineages");
            Logger.LogInfo("================================================================================");

            if (Chainloader.PluginInfos.TryGetValue("MidnightsFX.StarLevelSystem", out PluginInfo outSls) && outSls.Instance != null)
            {
                SlsLevelSettingsRepair.Run(
                    outSls.Instance.GetType().Assembly,
                    BepInEx.Paths.ConfigPath,
                    LogSlsRepairInfo,
                    LogSlsRepairWarning);
            }

            TameMate.Survival.SurvivalRuntime0741.Install();

            // Floating protection is a core safety guard and always loads before optional lineage adapters.
            floating = new Harmony("solrerex.tamemate.floating0740");
            try
            {
                FloatingSafety0740.Install(floating, message => Logger.LogWarning(message));
                Logger.LogInfo("Floating terrain safety active: world readiness and network-view diagnostics; native authority retained.");
            }
            catch (Exception ex)
            {
                floating.UnpatchSelf();
                Logger.LogError("Floating safety inactive: " + ex.GetBaseException().Message);
            }

            try
            {
                taming = new Harmony("solrerex.tamemate.taming0740");
                TamingRules0740.Install(taming, ocPlugin.Instance.GetType().Assembly);
                SpawnAdvice0740.TamingActive = true;
                Logger.LogInfo("0.7.42 taming rules active: species/tier requirements and actual-health combat trials.");
            }
            catch (Exception ex)
            {
                if (taming != null) taming.UnpatchSelf();
                TamingRules0740.Uninstall();
                Logger.LogError("Taming rules inactive; no partial rule patch retained: " + ex.GetBaseException().Message);
                return;
            }

            try
            {
                monstrum = new Harmony("solrerex.tamemate.monstrum0741");
                MonstrumTaming.Install(monstrum, ocPlugin.Instance.GetType().Assembly, typeof(TameMate.SoldaVia.GlobalBalance).Assembly);
                Logger.LogInfo("0.7.41 Monstrum Fire and Ice taming active: 24 creatures and 4 bosses tameable and mountable, realm conquest requirements and calibrated seats.");
            }
            catch (Exception ex)
            {
                if (monstrum != null) monstrum.UnpatchSelf();
                Logger.LogError("Monstrum taming inactive: " + ex.GetBaseException().Message);
            }

            try
            {
                gp04 = GP045.NativeAdapters.Attach(this, Config);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("GP04 development unavailable; productive taming retained: " + ex.GetType().Name);
            }

            try
            {
                mountedAttack = new Harmony("solrerex.tamemate.mountedattack0742");
                MountedSpecialAttack.Install(mountedAttack, ocPlugin.Instance.GetType().Assembly, Config);
                MountedJumpPriority.Install(mountedAttack);
                Logger.LogInfo("0.7.42 Mounted special attacks active: key C / combo for multi-attack mounts, full 1-3 attack support, riding discount and HUD feedback.");
            }
            catch (Exception ex)
            {
                if (mountedAttack != null) mountedAttack.UnpatchSelf();
                MountedSpecialAttack.Uninstall();
                Logger.LogError("Mounted special attack inactive: " + ex.GetBaseException().Message);
            }

            try
            {
                passiveGen = new Harmony("solrerex.tamemate.passivegen0743");
                PassiveResourceGeneration.Install(passiveGen, ocPlugin.Instance.GetType().Assembly, Config);
                Logger.LogInfo("0.7.43 Passive resource generation active: 1 world resource per creature/boss into saddlebags, exploration-preserved balance and storage capacity cap.");
            }
            catch (Exception ex)
            {
                if (passiveGen != null) passiveGen.UnpatchSelf();
                PassiveResourceGeneration.Uninstall();
                Logger.LogError("Passive resource generation inactive: " + ex.GetBaseException().Message);
            }

            // ===== 0.7.45 MASTERIES SYSTEM =====
            // Codex (direct F7) + 8 paths (4 creatures/4 player).
            try
            {
                masteries = new Harmony("solrerex.tamemate.masteries0745");
                MasteriesSystem.Install(masteries, ocPlugin.Instance.GetType().Assembly, Config);
                Logger.LogInfo("0.7.45 Masteries system active: 8 runic paths (4 creatures / 4 player), direct F7 codex menu, draggable HUD medallions and persistent player progression.");
            }
            catch (Exception ex)
            {
                if (masteries != null) masteries.UnpatchSelf();
                MasteriesSystem.Uninstall();
                Logger.LogError("Masteries system inactive: " + ex.GetBaseException().Message);
            }

            // ===== 0.7.45 REMOTE TAMING INSPECTION =====
            try
            {
                remoteTaming = new Harmony("solrerex.tamemate.remotetaming0745");
                RemoteTamingTracker.Init(remoteTaming, Config);
                Logger.LogInfo("0.7.45 Remote taming inspection active: extended chest-feeding range hover and corral status.");
            }
            catch (Exception ex)
            {
                if (remoteTaming != null) remoteTaming.UnpatchSelf();
                Logger.LogError("Remote taming inspection inactive: " + ex.GetBaseException().Message);
            }

            try
            {
                evolution = new Harmony("solrerex.tamemate.evolution0745");
                EvolutionAscensionEngine.Init(evolution, ocPlugin.Instance.GetType());
                Logger.LogInfo("0.7.51 Evolution Ascension Engine active: required core bindings validated; Feral -> Supreme preview and proportional health.");
            }
            catch (Exception ex)
            {
                if (evolution != null) evolution.UnpatchSelf();
                Logger.LogError("Evolution Ascension Engine inactive: " + ex.GetBaseException().Message);
            }

            try
            {
                contextualAdvice = new Harmony("solrerex.tamemate.contextualadvice0746");
                ContextualAdviceEngine.Init(contextualAdvice);
                Logger.LogInfo("0.7.46 Contextual advice active: organic tutorial progression without spawn spam.");
            }
            catch (Exception ex)
            {
                if (contextualAdvice != null) contextualAdvice.UnpatchSelf();
                Logger.LogError("Contextual advice inactive: " + ex.GetBaseException().Message);
            }

            try
            {
                saddlebags = new Harmony("solrerex.tamemate.saddlebags0752");
                try
                {
                    CompanionGraveRecovery.InitConfig(Config);
                }
                catch (Exception exRecovery)
                {
                    Logger.LogError("CompanionGraveRecovery failed: " + exRecovery.Message);
                }
                try
                {
                    CompanionSaddlebagsSync.Install(saddlebags, ocPlugin.Instance.GetType().Assembly);
                }
                catch (Exception exSync)
                {
                    Logger.LogError("CompanionSaddlebagsSync failed: " + exSync.Message);
                }
                try
                {
                    CompanionEquipmentData.Install(saddlebags, ocPlugin.Instance.GetType().Assembly);
                }
                catch (Exception exEquip)
                {
                    Logger.LogError("CompanionEquipmentData failed: " + exEquip.Message);
                }
                try
                {
                    ReanimationSync.SetLogger(Logger);
                    ReanimationSync.Install(saddlebags, ocPlugin.Instance.GetType().Assembly);
                }
                catch (Exception exReanim)
                {
                    Logger.LogError("ReanimationSync failed: " + exReanim.Message);
                }

                // ===== 0.7.53 THE ASCENSION OF DEEP NORTH =====
                try
                {
                    DeepNorthAscension.Install(saddlebags, ocPlugin.Instance.GetType().Assembly);
                }
                catch (Exception exDeep)
                {
                    Logger.LogError("DeepNorthAscension failed: " + exDeep.Message);
                }

                // ===== 0.7.54 UNDEAD MITIGATION CAP =====
                try
                {
                    UndeadMitigationCap.Install(saddlebags, ocPlugin.Instance.GetType().Assembly);
                }
                catch (Exception exUndead)
                {
                    Logger.LogError("UndeadMitigationCap failed: " + exUndead.Message);
                }

                // ===== 0.7.54 COMBAT PIPELINE & FORMATTER (INDEPENDENT OVERRIDE) =====
                try
                {
                    CataclysmicCombatPipeline.Install(saddlebags, ocPlugin.Instance.GetType().Assembly);
                }
                catch (Exception exPipeline)
                {
                    Logger.LogError("CataclysmicCombatPipeline failed: " + exPipeline.Message);
                }
                try
                {
                    CataclysmicHudFormatter.Install(saddlebags, ocPlugin.Instance.GetType().Assembly);
                }
                catch (Exception exFormatter)
                {
                    Logger.LogError("CataclysmicHudFormatter failed: " + exFormatter.Message);
                }
                try
                {
                    CommandWheelSaddlebagsIntegration.Install(saddlebags, ocPlugin.Instance.GetType().Assembly);
                }
                catch (Exception exWheel)
                {
                    Logger.LogError("CommandWheelSaddlebagsIntegration failed: " + exWheel.Message);
                }

                // ===== 0.7.54 PRIORITY FIXES (orthogonal) =====
                try
                {
                    PriorityFixesIntegration.Install(saddlebags, ocPlugin.Instance.GetType().Assembly);
                }
                catch (Exception exFix)
                {
                    Logger.LogError("PriorityFixesIntegration failed: " + exFix.Message);
                }

                Logger.LogInfo("0.7.52 Companion Saddlebags & Reanimation Sync active: modern byte[] storage, safe reanimation transfer, exact 8-scenario single-roll table and 1:1 attribute preservation.");
                Logger.LogInfo("0.7.54 Cataclysmic Decoupled Architecture active: orthogonal state, mitigation formula verified, and persistent disk backup.");
                Logger.LogInfo("0.7.54 Ritual 4B-2B.2 prepared: production writes disabled; controlled execution requires verified global identity, which live ZDO inspection does not provide.");
            }
            catch (Exception ex)
            {
                if (saddlebags != null) saddlebags.UnpatchSelf();
                Logger.LogError("Companion Saddlebags & Reanimation Sync inactive: " + ex.GetBaseException().Message);
            }

            // ===== 0.7.56 DIFFICULTY CODEX & EXPERIENCE COORDINATOR =====
            try
            {
                difficultyCodex = new Harmony("solrerex.tamemate.difficultycodex0756");
                DifficultyCodexPatches.Install(difficultyCodex, ocPlugin.Instance.GetType().Assembly);
                DifficultyCodexGui.Init(ocPlugin.Instance.GetType().Assembly, Logger);
                Logger.LogInfo("0.7.56 Difficulty Codex & Experience Coordinator active: non-destructive F11 staging, multi-category governance, and transactional SLS/Vanilla sync.");
            }
            catch (Exception ex)
            {
                if (difficultyCodex != null) difficultyCodex.UnpatchSelf();
                DifficultyCodexGui.Close();
                Logger.LogError("Difficulty Codex inactive: " + ex.GetBaseException().Message);
            }

            // ===== 0.7.56 ADAPTIVE RPG CHARACTER CODEX =====
            // Independent F10 read-only modal.
            try
            {
                rpgCodex = new Harmony("solrerex.tamemate.rpgcodex0756");
                RpgCharacterCodexPatches.Install(rpgCodex);
                RpgCharacterCodexGui.HotkeyConfig = Config.Bind("Controls", "RpgCodexHotkey", KeyCode.F10, "Tecla para abrir o cerrar el Códice del Personaje (Adaptive RPG Archetypes).");
                RpgCharacterCodexGui.Init(ocPlugin.Instance.GetType().Assembly, Logger);
                Logger.LogInfo("0.7.56 Adaptive RPG Character Codex active: independent F10 modal, 5-category profile introspection, and read-only masteries.");
            }
            catch (Exception ex)
            {
                if (rpgCodex != null) rpgCodex.UnpatchSelf();
                RpgCharacterCodexPatches.Uninstall();
                RpgCharacterCodexGui.Close();
                Logger.LogError("Adaptive RPG Character Codex inactive: " + ex.GetBaseException().Message);
            }

            // ===== 0.8.1 BOSSADD COMPATIBILITY =====
            // Protection against stale views and orphaned VFX.
            try
            {
                if (BossAddAdapter.IsPluginLoaded)
                {
                    bossAddBridge = new Harmony("solrerex.tamemate.bossaddbridge080");
                    BossAddAdapter.Install(bossAddBridge, Logger);
                    Logger.LogInfo("0.8.1 BossAdd compatibility active: safe stale-view prevention and orphaned VFX recovery.");
                }
            }
            catch (Exception ex)
            {
                if (bossAddBridge != null) bossAddBridge.UnpatchSelf();
                BossAddAdapter.Uninstall();
                Logger.LogError("BossAdd compatibility inactive: " + ex.GetBaseException().Message);
            }

            // ===== 0.8.1 AUTONOMOUS DIFFICULTY BALANCE =====
            try
            {
                autonomousBalance = new Harmony("solrerex.tamemate.autonomousbalance080");
                AutonomousDifficultyBalance.Install(autonomousBalance, Logger);
                Logger.LogInfo("0.8.1 Autonomous difficulty balance active: +25% wild creature health in Difícil preset when standalone.");
            }
            catch (Exception ex)
            {
                if (autonomousBalance != null) autonomousBalance.UnpatchSelf();
                AutonomousDifficultyBalance.Uninstall();
                Logger.LogError("Autonomous difficulty balance inactive: " + ex.GetBaseException().Message);
            }

            // ===== 0.8.1 ARK-STYLE FLOATING COMBAT DAMAGE =====
            try
            {
                floatingDamage = new Harmony("solrerex.tamemate.floatingdamage080");
                FloatingCombatDamage.Install(floatingDamage, Logger, Config);
                Logger.LogInfo("0.8.1 ARK-style Floating Combat Damage active: 200% scalable native indicators with dark outline and verified color coding.");
            }
            catch (Exception ex)
            {
                if (floatingDamage != null) floatingDamage.UnpatchSelf();
                FloatingCombatDamage.Uninstall();
                Logger.LogError("Floating Combat Damage inactive: " + ex.GetBaseException().Message);
            }

            advice = new Harmony("solrerex.tamemate.advice0740");
            try
            {
                SpawnAdvice0740.Install(advice, message => Logger.LogWarning(message));
            }
            catch (Exception ex)
            {
                advice.UnpatchSelf();
                Logger.LogError("Spawn advice inactive; taming remains active: " + ex.GetBaseException().Message);
            }

            if (!Chainloader.PluginInfos.TryGetValue("Azathoth.LinejaeserasRace", out PluginInfo lineage)) return;
            try
            {
                if (lineage.Metadata.Version == new System.Version(1, 0, 8))
                {
                    Logger.LogWarning("LinejaeserasRace 1.0.8 detected: optional integration is currently unsupported in TameMate 0.8.5 (adapter inactive; native race preserved).");
                    return;
                }
                if (lineage.Metadata.Version != new System.Version(1, 0, 7))
                    throw new NotSupportedException("Supported LinejaeserasRace version: 1.0.7; found " + lineage.Metadata.Version);
                Bridge.PassengerKey = Config.Bind("Controls", "Player passenger key", KeyCode.Y,
                    "When LinejaeserasRace uses U, use this key instead during the session. Its saved configuration is preserved. U remains the TameMate wheel.");
                harmony = new Harmony("solrerex.tamemate.lineages");
                Bridge.Install(harmony, lineage.Instance.GetType().Assembly, ocPlugin.Instance.GetType().Assembly);
                Logger.LogInfo("LinejaeserasRace 1.0.7 adapted: racial eligibility, exact tamer, companion boss credit protection and contextual controls. Racial rolls and food speed retained.");
            }
            catch (Exception ex)
            {
                if (harmony != null) harmony.UnpatchSelf();
                Bridge.Ready = false;
                Logger.LogError("Lineages integration inactive; no partial adapter retained: " + ex.GetBaseException().Message);
            }
        }

        private void LogSlsRepairInfo(string message)
        {
            Logger.LogInfo(message);
        }

        private void LogSlsRepairWarning(string message)
        {
            Logger.LogWarning(message);
        }

        private void OnDestroy()
        {
            if (gp04 != null)
            {
                gp04.Shutdown();
                Destroy(gp04);
                gp04 = null;
            }
            if (floatingDamage != null) floatingDamage.UnpatchSelf();
            FloatingCombatDamage.Uninstall();
            if (monstrum != null) monstrum.UnpatchSelf();
            if (autonomousBalance != null) autonomousBalance.UnpatchSelf();
            AutonomousDifficultyBalance.Uninstall();
            if (bossAddBridge != null) bossAddBridge.UnpatchSelf();
            BossAddAdapter.Uninstall();
            if (rpgCodex != null) rpgCodex.UnpatchSelf();
            RpgCharacterCodexPatches.Uninstall();
            if (difficultyCodex != null) difficultyCodex.UnpatchSelf();
            DifficultyCodexGui.Close();
            RpgCharacterCodexGui.Close();
            if (saddlebags != null) saddlebags.UnpatchSelf();
            CompanionSaddlebagsSync.Uninstall();
            if (contextualAdvice != null) contextualAdvice.UnpatchSelf();
            if (evolution != null) evolution.UnpatchSelf();
            if (remoteTaming != null) remoteTaming.UnpatchSelf();
            if (masteries != null) masteries.UnpatchSelf();
            MasteriesSystem.Uninstall();
            if (passiveGen != null) passiveGen.UnpatchSelf();
            PassiveResourceGeneration.Uninstall();
            if (mountedAttack != null) mountedAttack.UnpatchSelf();
            MountedSpecialAttack.Uninstall();
            TameMate.Survival.SurvivalRuntime0741.Uninstall();
            if (harmony != null) harmony.UnpatchSelf();
            if (taming != null) taming.UnpatchSelf();
            if (advice != null) advice.UnpatchSelf();
            if (floating != null) floating.UnpatchSelf();
            SpawnAdvice0740.TamingActive = false;
            FloatingSafety0740.Clear();
            TamingRules0740.Uninstall();
            Bridge.Ready = false;
        }
    }

}
