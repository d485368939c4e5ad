/*
 * Drives tier-dependent visuals on non-player creatures and the undead reanimation flow.
 * TierVisualAura is a per-creature component added through Ensure. Its Start and RefreshVisuals
 * read the tier from SupremeTierEngine and then do one of three things: build a colored point
 * light under a TM_TierAura child, tint the body and add glowing eyes for undead creatures, or
 * remove themselves. Update rechecks the tier every 8 s, re-tints undead bodies, and every 0.75 s
 * switches the light by distance to the local player, while all instances share one static light
 * budget. UndeadSystem stores the undead flag in the creature's ZDO and converts defeated
 * creatures or tamed companions, then calls Ensure and RefreshVisuals to show the result.
 */
using System;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using Jotunn.Managers;
using TameMate.SoldaVia;
using UnityEngine;

namespace TameMate
{
    /// <summary>Class rendimiento + colores per-prefab de bestias definitivas (TierVisualAura).</summary>
    internal sealed class TierVisualAura : MonoBehaviour
    {
        // =======================================================================
        // OPTIMIZACIONES DE RENDIMIENTO GLOBAL
        // =======================================================================
        private static int s_activeLightCount = 0;
        /// <summary>
        /// s_activeLightCount is a running total of aura lights switched on across all
        /// TierVisualAura instances, changed only in SetLightActive and Cleanup. The limit of 6
        /// only stops lights of wild, non-boss creatures, so tamed creatures and bosses can still
        /// push the total above it.
        /// </summary>
        private const int MaxGlobalAuraLights = 6; // Límite global rígido de luces dinámicas
        /// <summary>
        /// True while this instance has added one to s_activeLightCount, so each creature counts at
        /// most once and gives back exactly the one it took.
        /// </summary>
        private bool isCountingLight = false;

        /// <summary>
        /// Character on the same GameObject, read in Awake; most later methods treat a missing one
        /// as a reason to stop or clean up.
        /// </summary>
        private Character character;
        private GameObject auraRoot;
        private UnityEngine.GameObject vfxInstance;
        private UnityEngine.GameObject undeadEyesInstance;
        private UnityEngine.Light auraLight;
        /// <summary>
        /// Next times, in Time.time seconds, for the tier recheck, the distance check and the
        /// undead re-tint; starting at 0 makes each one run on the first Update that reaches it.
        /// </summary>
        private float nextCheck;
        private float nextLodCheck;
        private float nextUndeadCheck;
        /// <summary>
        /// Tier seen by the last RefreshVisuals; Update compares the live tier with it to decide
        /// whether a rebuild is due.
        /// </summary>
        private CreatureTier cachedTier = CreatureTier.Feral;
        /// <summary>
        /// Intensity set by RefreshVisuals; Update skips its distance handling while this is at or
        /// below 0.01.
        /// </summary>
        private float baseIntensity = 1.1f;

        // =======================================================================
        // MÉTODOS ESTÁTICOS (API pública para el plugin principal)
        // =======================================================================
        internal static TierVisualAura Ensure(Character c)
        {
            // Players never get an aura. An existing component is reused, so repeated calls leave
            // exactly one TierVisualAura per creature; a destroyed or player character yields
            // null, which the callers here guard with the null-conditional call.
            if (!c || c.IsPlayer()) return null;
            TierVisualAura aura = c.GetComponent<TierVisualAura>();
            if (!aura) aura = c.gameObject.AddComponent<TierVisualAura>();
            return aura;
        }

        internal static void OnDeath(Character c)
        {
            // The component is removed first so its own Cleanup releases its budget slot. The
            // hierarchy is then swept by child name in case aura or eye objects remain without an
            // owning component.
            if (!c || c.IsPlayer()) return;
            TierVisualAura aura = c.GetComponent<TierVisualAura>();
            if (aura)
            {
                aura.Cleanup();
                Destroy(aura);
            }
            // Limpieza preventiva del cuerpo vivo
            try
            {
                // Particle systems are stopped and cleared and lights zeroed before the object is
                // deactivated and destroyed; Unity's Destroy only takes effect at the end of the
                // frame, so this hides the effects at once. Any exception in the sweep is
                // swallowed so death handling continues.
                var zDetail = Utils.FindChild(c.transform, "TM_TierAura", Utils.IterativeSearchType.DepthFirst);
                if (zDetail)
                {
                    foreach (var ps in zDetail.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                        ps.Clear(true);
                    }
                    foreach (var lt in zDetail.GetComponentsInChildren<UnityEngine.Light>(true))
                    {
                        lt.enabled = false;
                        lt.intensity = 0f;
                    }
                    zDetail.gameObject.SetActive(false);
                    Destroy(zDetail.gameObject);
                }
                // Limpiar también los ojos verdes no-muertos si existen
                var undeadEyes = Utils.FindChild(c.transform, "TM_UndeadEyes", Utils.IterativeSearchType.DepthFirst);
                if (undeadEyes) Destroy(undeadEyes.gameObject);
            }
            catch { }
        }

        private void Awake()
        {
            character = GetComponent<Character>();
        }

        private void Start()
        {
            // Runs once after the component is added, before the first Update, so the aura or
            // undead look appears without waiting for the 8 second tier check.
            RefreshVisuals();
        }

        // =======================================================================
        // CONTROL DE LUCES según el presupuesto global
        // =======================================================================
        private void SetLightActive(bool active)
        {
            // With no light there is nothing to count. Turning on is refused only when the budget
            // is full and the creature is wild and not a boss; the light then stays off and the
            // counter is untouched. Example: with 6 lights on, a wild creature stays dark while a
            // tamed one lights up and the count becomes 7.
            if (!auraLight) return;

            if (active)
            {
                if (!auraLight.enabled)
                {
                    // Los jefes o las bestias domesticadas siempre obtienen prioridad de representación visual
                    if (s_activeLightCount >= MaxGlobalAuraLights && !character.IsTamed() && !character.IsBoss())
                    {
                        return; // Presupuesto agotado, no se enciende
                    }

                    auraLight.enabled = true;
                    // The flag keeps this instance's contribution at one even if this branch runs
                    // again while it is already counted.
                    if (!isCountingLight)
                    {
                        s_activeLightCount++;
                        isCountingLight = true;
                    }
                }
            }
            else
            {
                if (auraLight.enabled)
                {
                    auraLight.enabled = false;
                }
                // The slot is released even when the light was already off, and Mathf.Max keeps
                // the shared total from dropping below zero.
                if (isCountingLight)
                {
                    s_activeLightCount = Mathf.Max(0, s_activeLightCount - 1);
                    isCountingLight = false;
                }
            }
        }

        // =======================================================================
        // BUCLE DE ACTUALIZACIÓN OPTIMIZADO (1 vez cada 8s, LOD 1 vez cada 0.75s)
        // =======================================================================
        private void Update()
        {
            // A dead or zero-health creature drops its visuals and removes the component. Destroy
            // also triggers OnDestroy, which calls Cleanup a second time; that call does nothing
            // because the first one cleared each piece of state it released.
            if (!character || character.IsDead() || character.GetHealth() <= 0f)
            {
                Cleanup();
                Destroy(this);
                return;
            }

            float now = Time.time;
            if (now >= nextCheck)
            {
                nextCheck = now + 8f;
                // The tier lookup runs only every 8 seconds, and a rebuild happens only when the
                // tier differs from cachedTier, so an unchanged creature costs one lookup per
                // interval.
                var currentTier = SupremeTierEngine.GetTier(character);
                if (currentTier != cachedTier)
                {
                    RefreshVisuals();
                }
            }

            // Re-aplicar teñido oscuro de No-Muerto periódicamente por si los materiales se recrean
            bool isUndeadNow = (cachedTier == CreatureTier.Undead || UndeadSystem.IsUndead(character));
            // Undead creatures get the body re-tint check every 8 seconds and keep their aura
            // light off at zero intensity. Returning here skips the distance logic, so it cannot
            // turn that light back on.
            if (isUndeadNow)
            {
                if (now >= nextUndeadCheck)
                {
                    nextUndeadCheck = now + 8f;
                    EnsureUndeadAppearance();
                }
                // Asegurarse de que la luz de auras está APAGADA completamente
                if (auraLight && auraLight.enabled)
                {
                    SetLightActive(false);
                    auraLight.intensity = 0f;
                }
                return; // No hay más efectos para no-muertos
            }

            // No light, a Feral tier or a near-zero intensity leaves nothing to switch, so the
            // distance check is skipped.
            if (!auraLight || cachedTier == CreatureTier.Feral || baseIntensity <= 0.01f) return;

            // OPTIMIZACIÓN LOD Y CULLING: Verificar distancia al jugador local
            if (now >= nextLodCheck)
            {
                // Every 0.75 seconds the squared distance to the local player is compared with
                // 484, which is 22 squared, avoiding a square root. At 23 m the value 529 turns
                // the light off; at 20 m the value 400 asks SetLightActive to turn it on within
                // the budget. Without a local player nothing changes.
                nextLodCheck = now + 0.75f;
                if (Player.m_localPlayer)
                {
                    float distToPlayerSq = (transform.position - Player.m_localPlayer.transform.position).sqrMagnitude;
                    // Un radio seguro de 22m (22 * 22 = 484 sqr)
                    if (distToPlayerSq > 484f)
                    {
                        // Fuera del rango visual: Apagar luz pesada para ahorrar GPU y CPU
                        SetLightActive(false);
                        return;
                    }
                    else
                    {
                        // Dentro del rango: Intentar encender la luz si está dentro del presupuesto
                        SetLightActive(true);
                    }
                }
            }
        }

        // =======================================================================
        // GENERADOR DE VISUALES LOCAL PER-PREFAB
        // =======================================================================
        internal void RefreshVisuals()
        {
            // Chooses one of four outcomes from the tier, the undead flag, taming, boss status and
            // level: remove everything, show the undead look, remove the component, or build and
            // tune the colored light. The tier is stored in cachedTier first so Update can detect
            // the next change.
            if (!character || character.GetHealth() <= 0f)
            {
                Cleanup();
                return;
            }

            cachedTier = SupremeTierEngine.GetTier(character);
            bool isUndead = (cachedTier == CreatureTier.Undead || UndeadSystem.IsUndead(character));

            // Si la tier resultante es Feral y no es un No-Muerto, no aplicamos auras
            if (cachedTier == CreatureTier.Feral && !isUndead)
            {
                Cleanup();
                // A tamed Feral creature keeps the component so later tier changes can still give
                // it an aura; a wild one loses it.
                if (!character.IsTamed())
                {
                    Destroy(this);
                }
                return;
            }

            // Caso No-Muerto: desactivar luces por completo
            if (isUndead)
            {
                if (auraLight)
                {
                    SetLightActive(false);
                    auraLight.intensity = 0f;
                }
                // The undead path applies the tint and eyes and returns before any light color,
                // range or distance handling.
                ApplyUndeadAppearance();
                return;
            }

            // Solo evaluar seleccionados para mejora visual
            if (!character.IsTamed() && !character.IsBoss() && (int)cachedTier < 3 && character.GetLevel() < 2)
            {
                // Wild non-boss creatures qualify only with a tier value of 3 or more or a level
                // of 2 or more. Example: a wild creature at tier value 2 and level 1 has its
                // visuals removed and the component destroyed; at level 2 it keeps them.
                Cleanup();
                if (!character.IsTamed())
                {
                    Destroy(this);
                }
                return;
            }

            var baseColor = GetTierColor(cachedTier);

            // The root and light are created once and reused on later refreshes; Cleanup destroys
            // the root and nulls both fields, so the next refresh builds them again.
            if (!auraRoot)
            {
                auraRoot = new GameObject("TM_TierAura");
                auraRoot.transform.SetParent(transform, false);
            }

            // Fase 1: LIGHT FALLBACK (puramente visual y 100% seguro)
            if (!auraLight)
            {
                var lGo = new GameObject("FlameAuraLight");
                lGo.transform.SetParent(auraRoot.transform, false);
                // The light sits above the creature at 0.9 of its radius, never lower than 0.6; a
                // radius of 1 gives a height of 0.9.
                float r = Mathf.Max(0.6f, character.GetRadius() * 0.9f);
                lGo.transform.localPosition = Vector3.up * r;
                auraLight = lGo.AddComponent<UnityEngine.Light>();
                auraLight.enabled = false; // Starts off so SetLightActive applies the global budget
                auraLight.type = UnityEngine.LightType.Point;
                auraLight.shadows = UnityEngine.LightShadows.None;
                auraLight.renderMode = UnityEngine.LightRenderMode.ForceVertex; // Renderizado forzado en vértices: Mucho más eficiente
            }

            // Ajuste de colores y alcance de brillo
            float r2 = Mathf.Max(0.8f, character.GetRadius());
            bool isBoss = character.IsBoss();
            auraLight.color = baseColor;
            // Range is 2.2 times the radius (taken as at least 0.8), clamped between 3.5 and 8.5,
            // or 10 for bosses: radius 1 gives 2.2, raised to 3.5, and radius 3 gives 6.6.
            // Intensity is 1.0 for bosses, otherwise 1.4 for tier values of 10 and up, 1.2 for 6
            // to 9 and 0.95 below.
            auraLight.range = Mathf.Clamp(r2 * 2.2f, 3.5f, isBoss ? 10f : 8.5f);
            baseIntensity = isBoss ? 1.0f : ((int)cachedTier >= 10 ? 1.4f : ((int)cachedTier >= 6 ? 1.2f : 0.95f));
            auraLight.intensity = baseIntensity;

            auraRoot.SetActive(true);

            // Encender inmediatamente si estamos cerca para evitar el delay de 0.75s del LOD
            if (Player.m_localPlayer)
            {
                // This is the same 22 m test as in Update, done now so a nearby creature lights up
                // without waiting for the next distance check. With no local player the light
                // stays off and any budget slot is released.
                float distToPlayerSq = (transform.position - Player.m_localPlayer.transform.position).sqrMagnitude;
                if (distToPlayerSq <= 484f)
                {
                    SetLightActive(true);
                }
                else
                {
                    SetLightActive(false);
                }
            }
            else
            {
                SetLightActive(false);
            }
        }

        internal static Color GetTierColor(CreatureTier tier)
        {
            // Each tier maps to a fixed color except Cataclysmic. Its color follows the string in
            // CataclysmIntegration.ActiveEvent, with a blue fallback for any other event. Tiers
            // not listed, Feral included, get the pale green default.
            switch (tier)
            {
                case CreatureTier.Undead: return new Color(0.15f, 0.95f, 0.4f);
                case CreatureTier.Supreme: return new Color(0.95f, 0.15f, 0.85f);
                case CreatureTier.Cataclysmic:
                    string e = CataclysmIntegration.ActiveEvent;
                    if (e == "MeteorShower") return new Color(1f, 0.25f, 0f);
                    if (e == "Blizzard") return new Color(0.35f, 0.9f, 1f);
                    if (e == "ToxicFog") return new Color(0.2f, 1f, 0.25f);
                    if (e == "MagicalAurora") return new Color(0.85f, 0.4f, 1f);
                    return new Color(0.2f, 0.7f, 1f);
                case CreatureTier.Ancestral: return new Color(0.85f, 0.95f, 1f);

                // Nuevos Tiers Definitivos:
                case CreatureTier.Infernal: return new Color(1f, 0.15f, 0f);          // Fuego rojo intenso
                case CreatureTier.Astral: return new Color(0.7f, 0.25f, 1f);          // Púrpura celestial/cósmico
                case CreatureTier.Primal: return new Color(1f, 0.5f, 0.05f);          // Naranja solar primal
                case CreatureTier.Frostborn: return new Color(0.25f, 0.85f, 1f);       // Azul glacial brillante
                case CreatureTier.Apex: return new Color(0.95f, 0.15f, 0.08f);         // Rojo carmesí depredador
                case CreatureTier.Alpha: return new Color(1f, 0.72f, 0.15f);           // Oro líder alfa

                default: return new Color(0.6f, 0.9f, 0.6f);
            }
        }

        // ========================================================================
        // AUTO-REPARACIÓN DE APARIENCIA NECRÓTICA (No-Muerto)
        // ========================================================================
        private Renderer[] cachedBodyRenderers = null;
        private float nextRendererScan = 0f;

        /// <summary>
        /// Rescans the body at most every 10 seconds unless forceRefresh is set, preferring the
        /// character's visual child and falling back to its root. Inactive children are included,
        /// and with no character the result is an empty array rather than null.
        /// </summary>
        private Renderer[] GetBodyRenderers(bool forceRefresh = false)
        {
            if (cachedBodyRenderers == null || forceRefresh || Time.time >= nextRendererScan)
            {
                nextRendererScan = Time.time + 10f;
                GameObject visual = character ? character.GetVisual() : null;
                GameObject root = visual ? visual : (character ? character.gameObject : null);
                cachedBodyRenderers = root ? root.GetComponentsInChildren<Renderer>(true) : new Renderer[0];
            }
            return cachedBodyRenderers;
        }

        private void EnsureUndeadAppearance()
        {
            // When AttributeSkinCompatibility reports it owns the skin, only the eyes are
            // maintained and body colors are left alone.
            if (AttributeSkinCompatibility.OwnsSkin(character))
            {
                EnsureUndeadEyes();
                return;
            }
            if (!character)
            {
                return;
            }
            EnsureUndeadEyes();

            Renderer[] renderers = GetBodyRenderers();
            bool needsReapply = false;
            // Particle, trail, aura and eye renderers are not body surfaces and are skipped. The
            // first shared material whose color differs from NecroticSkinTint by more than 0.05 in
            // red, green or blue triggers one full reapply. Reading sharedMaterial does not create
            // material copies. Example: a red of 0.50 against 0.26 differs by 0.24 and forces the
            // reapply.
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer r = renderers[i];
                if (!r) continue;
                if (r is ParticleSystemRenderer || r is TrailRenderer) continue;
                if (auraRoot && r.transform.IsChildOf(auraRoot.transform)) continue;
                if (undeadEyesInstance && r.transform.IsChildOf(undeadEyesInstance.transform)) continue;

                try
                {
                    Material sm = r.sharedMaterial;
                    if (sm == null) continue;

                    Color currentColor = sm.color;
                    if (Mathf.Abs(currentColor.r - NecroticSkinTint.r) > 0.05f ||
                        Mathf.Abs(currentColor.g - NecroticSkinTint.g) > 0.05f ||
                        Mathf.Abs(currentColor.b - NecroticSkinTint.b) > 0.05f)
                    {
                        needsReapply = true;
                        break;
                    }
                }
                catch { }
            }

            if (needsReapply)
            {
                ApplyUndeadAppearance();
            }
        }

        private void ApplyUndeadAppearance()
        {
            if (AttributeSkinCompatibility.OwnsSkin(character))
            {
                EnsureUndeadEyes();
                return;
            }
            if (!character)
            {
                return;
            }

            // Forces a fresh renderer scan so renderers created since the last scan are tinted
            // too.
            Renderer[] renderers = GetBodyRenderers(forceRefresh: true);

            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer r = renderers[i];
                if (!r) continue;

                // Saltar renderizadores que no sean la apariencia física del cuerpo
                if (r is ParticleSystemRenderer || r is TrailRenderer) continue;
                if (auraRoot && r.transform.IsChildOf(auraRoot.transform)) continue;
                if (undeadEyesInstance && r.transform.IsChildOf(undeadEyesInstance.transform)) continue;

                try
                {
                    // Reading Renderer.materials gives this renderer its own material instances,
                    // so the tint affects only this creature. The instances are edited in place
                    // without assigning the array back. A failure on one renderer is swallowed and
                    // the loop moves on.
                    Material[] mats = r.materials;
                    if (mats == null) continue;
                    foreach (Material mat in mats)
                    {
                        if (mat == null) continue;
                        mat.color = NecroticSkinTint;
                        if (mat.HasProperty("_Color"))
                        {
                            mat.SetColor("_Color", NecroticSkinTint);
                        }
                        if (mat.HasProperty("_EmissionColor"))
                        {
                            mat.SetColor("_EmissionColor", UnityEngine.Color.black);
                            mat.DisableKeyword("_EMISSION");
                        }
                    }
                }
                catch { }
            }

            // Garantizar que los ojos verdes no-muertos existan y estén activos
            EnsureUndeadEyes();
        }

        private void EnsureUndeadEyes()
        {
            if (!character) return;

            // The eyes hang from the character's eye transform when it has one, otherwise from the
            // root. With an eye transform they sit 0.15 forward and 0.05 up. Without one they sit
            // above the body at 1.2 times the radius, at least 0.6, and 0.25 forward, so a radius
            // of 1 puts them 1.2 up.
            Transform eyeAnchor = character.m_eye ? character.m_eye : character.transform;

            // Crear el objeto de ojos verdes si no existe
            if (!undeadEyesInstance)
            {
                undeadEyesInstance = new GameObject("TM_UndeadEyes");
                undeadEyesInstance.transform.SetParent(eyeAnchor, false);

                Vector3 gp;
                if (character.m_eye)
                {
                    gp = Vector3.forward * 0.15f + Vector3.up * 0.05f;
                }
                else
                {
                    gp = Vector3.up * Mathf.Max(0.6f, character.GetRadius() * 1.2f) + Vector3.forward * 0.25f;
                }
                undeadEyesInstance.transform.localPosition = gp;

                // Añadir luz verde muy tenue, ligera e intuitiva
                UnityEngine.Light eyeLight = undeadEyesInstance.AddComponent<UnityEngine.Light>();
                // This small light is not part of the aura budget and SetLightActive never touches
                // it; only Cleanup or the OnDeath sweep destroy it.
                eyeLight.type = UnityEngine.LightType.Point;
                eyeLight.color = UndeadEyeLightColor;
                eyeLight.range = 0.65f;
                eyeLight.intensity = 0.4f;
                eyeLight.shadows = UnityEngine.LightShadows.None;
            }
            else
            {
                // Re-parent de forma segura por si cambia el ancla de los ojos
                if (undeadEyesInstance.transform.parent != eyeAnchor)
                {
                    undeadEyesInstance.transform.SetParent(eyeAnchor, false);
                }
                // Later calls re-enable the eye light and reassert its color, range and intensity,
                // so changes made elsewhere are undone on each undead check.
                UnityEngine.Light eyeLight = undeadEyesInstance.GetComponent<UnityEngine.Light>();
                if (eyeLight)
                {
                    if (!eyeLight.enabled) eyeLight.enabled = true;
                    eyeLight.color = UndeadEyeLightColor;
                    eyeLight.range = 0.65f;
                    eyeLight.intensity = 0.4f;
                }
            }
        }

        /// <summary>
        /// This body tint is what ApplyUndeadAppearance writes and what EnsureUndeadAppearance
        /// compares against with a 0.05 tolerance per channel.
        /// </summary>
        private static readonly UnityEngine.Color NecroticSkinTint = new UnityEngine.Color(0.26f, 0.30f, 0.25f, 1.0f);
        private static readonly UnityEngine.Color NecroticEmissionTint = UnityEngine.Color.black; // Sin emisión: los ojos verdes ya dan la luz necrótica
        private static readonly UnityEngine.Color UndeadEyeLightColor = new UnityEngine.Color(0.30f, 0.75f, 0.40f); // Verde ligero e intuitivo


        internal void Cleanup()
        {
            // The budget slot is released first; then the aura and eye objects are turned off and
            // destroyed and their fields nulled. Calling Cleanup again, for example from OnDestroy
            // after Update or RefreshVisuals, does nothing more, and the next RefreshVisuals
            // rebuilds from scratch.
            if (isCountingLight)
            {
                s_activeLightCount = Mathf.Max(0, s_activeLightCount - 1);
                isCountingLight = false;
            }
            if (auraLight)
            {
                auraLight.enabled = false;
                auraLight.intensity = 0f;
            }
            if (vfxInstance)
            {
                Destroy(vfxInstance);
                vfxInstance = null;
            }
            if (auraRoot)
            {
                auraRoot.SetActive(false);
                Destroy(auraRoot);
                auraRoot = null;
                auraLight = null;
            }
            if (undeadEyesInstance)
            {
                Destroy(undeadEyesInstance);
                undeadEyesInstance = null;
            }
        }

        private void OnDestroy()
        {
            // Covers removals that bypass the explicit paths, such as the whole GameObject being
            // destroyed, so the shared light count is still returned.
            Cleanup();
        }
    }

    /// <summary>Otorgamiento y manejo lógico del Tier Undead (No-Muerto).</summary>
    internal static class UndeadSystem
    {
        /// <summary>
        /// The undead flag is an int in the creature's ZDO under this hashed key. A value of 1
        /// means undead; any other value, or no ZDO, means not undead.
        /// </summary>
        private static readonly int IsUndeadKey = "TM_IsUndead".GetStableHashCode();

        internal static bool IsUndead(Character c)
        {
            if (!c) return false;
            ZDO z = CompanionState.Zdo(c);
            return z != null && z.GetInt(IsUndeadKey, 0) == 1;
        }

        internal static void SetUndead(Character c, bool undead)
        {
            if (!c) return;
            ZDO z = CompanionState.Zdo(c);
            if (z != null)
            {
                // The tier is invalidated even when there is no ZDO to write to.
                z.Set(IsUndeadKey, undead ? 1 : 0);
            }
            SupremeTierEngine.InvalidateTier(c);
        }

        /// <summary>Reaplica el aspecto No-Muerto del aura (tinte necrótico y ojos verdes).</summary>
        internal static void ApplyUndeadVisuals(Character c)
        {
            // Only flagged creatures are touched; Ensure adds the aura component if needed, and
            // RefreshVisuals then takes its undead path.
            if (IsUndead(c)) TierVisualAura.Ensure(c)?.RefreshVisuals();
        }

        /// <summary>Reanima a una criatura derrotada convirtiéndola en un Guerrero Esqueleto.</summary>
        internal static Character TryReanimateDefeated(Character victim, bool wasTamed = false, long ownerId = 0, int group = 0)
        {
            // Sólo personajes y bestias tamed/wild normales (excluye bosses)
            if (BiomeLordsPolicy.IsBlocked(victim))
            {
                return null;
            }
            // Checks run before any random roll: blocked creatures, players, bosses, a disabled
            // config switch, creatures that are already undead and peaceful ones all return null.
            if (!victim || victim.IsPlayer() || victim.IsBoss()) return null;
            if (!TameMateConfig.UndeadReanimationEnabled.Value) return null;
            if (IsUndead(victim)) return null; // Ya es no-muerto

            // Las criaturas pacíficas o neutrales no renacen ni despiertan
            if (SupremeTierEngine.IsPeaceful(victim)) return null;

            // Probabilidad condicional (Tirada aleatoria): más alta de noche y en Luna de Sangre
            float chance = TameMateConfig.UndeadBaseChance.Value;
            // The chance is the configured base plus 0.04 at night and 0.08 during a blood moon,
            // and the roll fails when Random.value exceeds it. Example: a base of 0.10 at night in
            // a blood moon gives 0.22, so a roll of 0.30 returns null and 0.15 continues.
            if (EnvMan.instance && EnvMan.IsNight())
            {
                chance += 0.04f;
            }
            if (BloodMoonManager.IsActive)
            {
                chance += 0.08f;
            }
            if (UnityEngine.Random.value > chance) return null;

            // Resolver el prefab de origen
            string prefabBase = victim.name.Replace("(Clone)", "").Trim();
            // The prefab is found by the victim's name with the (Clone) suffix removed, looked up
            // in ZNetScene first and then in Jotunn's PrefabManager; if neither has it, no
            // creature is created.
            GameObject prefabOrigin = ZNetScene.instance?.GetPrefab(prefabBase) ?? PrefabManager.Instance?.GetPrefab(prefabBase);
            if (!prefabOrigin) return null;

            // Instanciar la criatura reanimada en su posición
            Vector3 pos = victim.transform.position + Vector3.up * 0.2f;
            Quaternion rot = victim.transform.rotation;

            // A fresh copy of the prefab is spawned 0.2 above the victim with the victim's
            // rotation, instead of reusing the dying object.
            GameObject go = UnityEngine.Object.Instantiate(prefabOrigin, pos, rot);
            Character reanimated = go.GetComponent<Character>();
            if (reanimated)
            {
                // Mantener nivel y marcar como no-muerto Tier Undead definitivo
                reanimated.SetLevel(SpecialTiers.PreserveLevel(victim.GetLevel(), 1, int.MaxValue));
                // The order matters. Level and copied data are set first, then the undead flag
                // with its tier invalidation, and only then health, scale and the aura refresh,
                // which depend on the tier.
                SpecialTiers.CopyReanimated(reanimated, (int)CreatureTier.Undead, victim);
                SetUndead(reanimated, true);
                SupremeTierEngine.EnsureTierHealthAndScale(reanimated, forceUpdate: true);
                TierVisualAura.Ensure(reanimated)?.RefreshVisuals();

                // Instanciar efecto de cadáveres necróticos / invocación
                var vPrefab = ZNetScene.instance?.GetPrefab("vfx_draugr_spawn") ?? ZNetScene.instance?.GetPrefab("vfx_corpse_destruction");
                if (vPrefab)
                {
                    UnityEngine.Object.Instantiate(vPrefab, pos, Quaternion.identity);
                }

                // The tamed branch is taken when either the caller says the victim was tamed or
                // the victim still reports being tamed.
                if (wasTamed || victim.IsTamed())
                {
                    reanimated.SetTamed(true);
                    // Aseguramos la facción local de Amigo/Tame para mantener su fidelidad de compañía
                    reanimated.m_faction = Character.Faction.Players;

                    // Restaurar salud
                    float bh = reanimated.GetMaxHealthBase() * reanimated.GetLevel();
                    float im = SupremeTierEngine.GetTierHealthMultiplier(reanimated);
                    // Health is the base maximum times level times the tier multiplier, never
                    // under 40. Base 100, level 2 and multiplier 1.5 give 300, while base 10 at
                    // level 1 with multiplier 1 is raised to 40.
                    float final = Mathf.Max(bh * im, 40f);
                    reanimated.SetMaxHealth(final);
                    reanimated.SetHealth(final);

                    // Enlazar en Hirdmanni (CompanionState - ZDO) con fallback en caso de valor 0
                    CompanionState.Initialize(reanimated);
                    ZDO z = CompanionState.Zdo(reanimated);
                    // The owner falls back to the local player's ID when none is passed. A zero
                    // owner is not written, and a group is written only when positive, clamped to
                    // at most 8.
                    long owner = ownerId != 0 ? ownerId : (Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0);
                    if (z != null)
                    {
                        if (owner != 0) z.Set(CompanionState.OwnerKey, owner);
                        if (group > 0) z.Set(CompanionState.GroupKey, Mathf.Clamp(group, 0, 8));
                        z.Set(CompanionState.OrderKey, 1);      // Follow
                        z.Set(CompanionState.StanceKey, 2);     // Defensive
                    }

                    // Transferir saddlebags de la bestia original
                    CompanionSaddlebags.TransferToReanimated(victim, reanimated);

                    // Limpiar ultimo daño recibido
                    CompanionNet.ClearCombat(reanimated);

                    // Mantenernos como seguidores de Hirdmanni
                    MonsterAI ai = reanimated.GetComponent<MonsterAI>();
                    if (ai && Player.m_localPlayer)
                    {
                        ai.SetFollowTarget(Player.m_localPlayer.gameObject);
                    }

                    // The announcement is shown only to a local player within 35 m of the spawn
                    // point.
                    if (Player.m_localPlayer && Vector3.Distance(Player.m_localPlayer.transform.position, pos) <= 35f)
                    {
                        Player.m_localPlayer.Message(MessageHud.MessageType.Center, $"<color=#55FF88>💀 ¡{victim.GetHoverName()} ha renacido como tu Compañero No-Muerto conservando su inventario!</color>");
                    }

                    TameMateRavenAdvice.OnCompanionReanimatedAsUndead(victim, reanimated);
                    Plugin.Log?.LogInfo($"Compañero {prefabBase} reanimado con éxito como No-Muerto leal [Undead].");
                }
                else
                {
                    reanimated.SetTamed(false);
                    // Pone a los esqueletos en la facción hostil a los personajes
                    reanimated.m_faction = Character.Faction.Undead;

                    // Restaurar salud
                    float bh = reanimated.GetMaxHealthBase() * reanimated.GetLevel();
                    float im = SupremeTierEngine.GetTierHealthMultiplier(reanimated);
                    float final = Mathf.Max(bh * im, 40f);
                    reanimated.SetMaxHealth(final);
                    reanimated.SetHealth(final);

                    // Health and a zeroed last-feeding time are written to the ZDO only when the
                    // network view is valid and owned by this client.
                    ZNetView znv = reanimated.GetComponent<ZNetView>();
                    if (znv && znv.IsValid() && znv.IsOwner())
                    {
                        znv.GetZDO()?.Set(ZDOVars.s_health, final);
                        znv.GetZDO()?.Set(ZDOVars.s_tameLastFeeding, 0L);
                    }

                    // The wild revenant loses its fear of fire and its flee triggers. It gets
                    // view, hearing and alert ranges of at least 28, 22 and 25, and is alerted at
                    // once when a local player exists.
                    BaseAI ba = reanimated.GetBaseAI();
                    if (ba)
                    {
                        ba.m_avoidFire = false;
                        ba.m_afraidOfFire = false;
                        ba.m_viewRange = Mathf.Max(ba.m_viewRange, 28f);
                        ba.m_hearRange = Mathf.Max(ba.m_hearRange, 22f);
                        if (ba is MonsterAI mai)
                        {
                            mai.m_fleeIfHurtWhenTargetCantBeReached = false;
                            mai.m_fleeIfNotAlerted = false;
                            mai.m_fleeIfLowHealth = 0f;
                            mai.m_fleeTimeSinceHurt = 0f;
                            mai.m_alertRange = Mathf.Max(mai.m_alertRange, 25f);
                        }

                        // Forzar atención inmediata
                        if (Player.m_localPlayer)
                        {
                            ba.Alert();
                        }
                    }

                    if (Player.m_localPlayer && Vector3.Distance(Player.m_localPlayer.transform.position, pos) <= 35f)
                    {
                        Player.m_localPlayer.Message(MessageHud.MessageType.Center, $"<color=#FF5555>💀 ¡{victim.GetHoverName()} ha renacido como No-Muerto hostil [Undead]!</color>");
                    }

                    Plugin.Log?.LogInfo($"Criatura salvaje {prefabBase} reanimada con éxito como Tier Undead.");
                }
            }
            return reanimated;
        }

        /// <summary>Intenta revivir a un compañero derrotado gastando un Elixir Undead consumible para conservar su tier,
        /// convirtiéndolo en un guerrero No-Muerto.</summary>
        internal static bool TryReviveCompanionAsUndead(Character companion)
        {
            // A tamed, non-player companion that is not yet undead and a local player carrying the
            // elixir are both required; every failed check returns false before anything is
            // consumed.
            if (!companion || !companion.IsTamed() || companion.IsPlayer()) return false;
            if (IsUndead(companion)) return false; // Ya no es un compañero normal
            Player p = Player.m_localPlayer;
            if (!p) return false;

            // Verificar y consumir 1 Elixir Undead
            var inv = p.GetInventory();
            if (inv == null || !RevisionRuntime.HasInventoryPrefab(inv, "TM_Elixir_Undead", false))
            {
                return false; // Pocion no encontrada
            }
            // One elixir is consumed before the conversion; no step after this has a failure exit,
            // so the method returns true from here on.
            SpecialTiers.ConsumePrefab(inv, "TM_Elixir_Undead", 1, 0, false);

            // Evaluar reanimación conservando su Tier original y subiendo a Tier 11 (No-Muerto)
            CreatureTier origTier = (CreatureTier)Math.Max((int)SupremeTierEngine.GetTier(companion), 0);
            // The original tier, floored at 0 and clamped to the range 1 through 10, is used only
            // in the messages; the creature itself is moved to the Undead tier below. Example: a
            // tier value of 0 is reported as 1, and 12 as 10.
            CreatureTier target = (CreatureTier)Mathf.Clamp((int)origTier, 1, 10);

            // Mantener como domesticado y en la facción de los jugadores
            companion.SetTamed(true);
            companion.m_faction = Character.Faction.Players;

            // Evolucionar a tier 11 No-Muerto
            SpecialTiers.EvolutionTier(companion, (int)CreatureTier.Undead);
            // The flag is written after the evolution and before health scaling and the aura
            // refresh, so both of those run with the undead state already set.
            SetUndead(companion, true);

            // Restaurar comportamiento pacífico de seguimiento
            ZDO z = CompanionState.Zdo(companion);
            if (z != null)
            {
                z.Set(CompanionState.OrderKey, 1);      // Follow
                z.Set(CompanionState.StanceKey, 2);     // Defensive
            }
            CompanionNet.ClearCombat(companion);
            MonsterAI ai = companion.GetComponent<MonsterAI>();
            if (ai && p)
            {
                ai.SetFollowTarget(p.gameObject);
            }

            // Reescalar vida máxima y curar
            SupremeTierEngine.EnsureTierHealthAndScale(companion, forceUpdate: true);
            // After rescaling, the companion is healed by its full new maximum health.
            companion.Heal(companion.GetMaxHealth(), true);

            // Aplicar efecto visual necro
            TierVisualAura.Ensure(companion)?.RefreshVisuals();

            // Efecto VFX de revivencia
            Vector3 pos = companion.transform.position + Vector3.up * 0.5f;
            // The revival effect plays 0.5 above the companion only if the prefab exists.
            var vPrefab = ZNetScene.instance?.GetPrefab("vfx_draugr_spawn");
            if (vPrefab)
            {
                UnityEngine.Object.Instantiate(vPrefab, pos, Quaternion.identity);
            }

            // Notificar reanimación
            string msgUndead = $"<color=#55FF88>☠️ ¡{companion.GetHoverName()} ha desafiado la muerte!\nSe ha reanimado conservando Tier {target} [No-Muerto].</color>";
            p.Message(MessageHud.MessageType.Center, msgUndead);
            Plugin.Log?.LogInfo($"Compañero {companion.GetHoverName()} resucitado conservando Tier {target} [Undead].");
            return true;
        }
    }
}
