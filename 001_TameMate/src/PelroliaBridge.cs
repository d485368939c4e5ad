/*
 * Connects companion features to other loaded BepInEx plugins: Init checks each plugin's GUID in
 * the chainloader, then Harmony patches the plugin's methods and this class calls its members
 * through reflection. For the chest plugin, it disables its refill method, clears a U key binding
 * and skips its Update while the command wheel or guidebook is open. After the chest plugin's send
 * method runs, it moves items from nearby tamed companions' saddlebags into the destinations that
 * plugin picks. For the corpse-return plugin, it brings tamed non-boss creatures to the player,
 * heals weak ones and records a shield end time that a Character.Damage prefix reads to block
 * damage for 15 seconds. The remaining two hooks only set flags, which the read-only properties
 * expose.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TameMate
{
    /// <summary>
    /// All state is static, and the reflection members below stay null unless HookCofreFijo finds
    /// them, so OffloadCompanionSaddlebags checks them before each use.
    /// </summary>
    internal static class PelroliaBridge
    {
        /// <summary>
        /// Each flag becomes true only at the end of its hook; if an exception is thrown partway
        /// through, patches applied before it remain but the flag stays false.
        /// </summary>
        private static bool s_cofreFijoActive = false;
        private static bool s_regresoActive = false;
        private static bool s_mesaActive = false;
        private static bool s_crafteoActive = false;
        /// <summary>
        /// Value of the chest plugin's static Instancia field at hook time, used as the call target
        /// when ReunirDestinos is not static.
        /// </summary>
        private static object s_cofreFijoInstance = null;
        private static MethodInfo s_reunirDestinosMethod = null;
        private static MethodInfo s_elegirDestinoMethod = null;
        private static MethodInfo s_moverMethod = null;
        /// <summary>
        /// Fields of the plugin's nested Destino type, read from each object ElegirDestino returns
        /// to get the target inventory and the Container that owns it.
        /// </summary>
        private static FieldInfo s_destinoInventarioField = null;
        private static FieldInfo s_destinoCofreField = null;
        /// <summary>
        /// Resolved when the type initializes, whether or not any plugin is loaded; it is the
        /// fallback save for destination chests and the only save used for companion containers.
        /// </summary>
        private static readonly MethodInfo s_containerSaveMethod = AccessTools.Method(typeof(Container), "Save");
        /// <summary>
        /// Save method the chest plugin publishes in its static MetodoGuardarCofre field; when set,
        /// it replaces Container.Save for destination chests.
        /// </summary>
        private static MethodInfo s_metodoGuardarCofreMethod = null;

        /// <summary>
        /// Maps a tamed character's Unity instance ID to the Time.time at which its shield ends;
        /// the rescue coroutine writes it and the damage prefix reads and prunes it.
        /// </summary>
        private static readonly Dictionary<int, float> s_companionGodShieldUntil = new Dictionary<int, float>();

        internal static void Init(Harmony harmony)
        {
            if (harmony == null) return;

            // The hooks catch their own errors, so this catch mainly covers the chainloader
            // lookups; each hook runs only if its GUID is registered.
            try
            {
                if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("velratec.cofrefijo"))
                {
                    HookCofreFijo(harmony);
                }

                if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("velratec.regresoalcadaver"))
                {
                    HookRegresoAlCadaver(harmony);
                }

                if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("velratec.mesadetrabajo"))
                {
                    HookMesaDeTrabajo(harmony);
                }

                if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("velratec.crafteoportandas"))
                {
                    HookCrafteoPorTandas(harmony);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[PelroliaBridge] Advertencia inicializando puente: " + ex.Message);
            }
        }

        private static void HookCofreFijo(Harmony harmony)
        {
            try
            {
                // If the type cannot be resolved from its assembly-qualified name, this returns
                // without patching or setting the flag.
                Type t = AccessTools.TypeByName("CofreFijo.CofreFijoPlugin, CofreFijo");
                if (t == null) return;

                // 1. Desactivar el rellenado local automático de cofres
                MethodInfo rellenarMethod = AccessTools.Method(t, "Rellenar");
                if (rellenarMethod != null)
                {
                    // The prefix returns false, so the plugin's refill never runs while this
                    // bridge is loaded.
                    MethodInfo prefix = AccessTools.Method(typeof(PelroliaBridge), nameof(CofreFijo_Rellenar_Prefix));
                    harmony.Patch(rellenarMethod, prefix: new HarmonyMethod(prefix));
                }

                // 1.5 Liberar la tecla U anulando permanentemente el _teclaRellenar de CofreFijo
                FieldInfo teclaRellenarField = AccessTools.Field(t, "_teclaRellenar");
                // Only a binding set to U is changed to None; any other key the user chose stays
                // as it is.
                if (teclaRellenarField != null)
                {
                    // The static Instancia must already exist when Init runs; if it is null, the
                    // key binding is not touched.
                    object instCofre = AccessTools.Field(t, "Instancia")?.GetValue(null);
                    if (instCofre != null)
                    {
                        var entryRel = teclaRellenarField.GetValue(instCofre) as BepInEx.Configuration.ConfigEntry<UnityEngine.KeyCode>;
                        if (entryRel != null && entryRel.Value == UnityEngine.KeyCode.U)
                        {
                            entryRel.Value = UnityEngine.KeyCode.None;
                            Plugin.Log?.LogInfo("[PelroliaBridge] 'TeclaRellenar' de CofreFijo reasignada a None para liberar 'U' exclusivamente para la Rueda Rúnica.");
                        }
                    }
                }

                MethodInfo updateMethod = AccessTools.Method(t, "Update");
                if (updateMethod != null)
                {
                    MethodInfo prefixUpdate = AccessTools.Method(typeof(PelroliaBridge), nameof(CofreFijo_Update_Prefix));
                    harmony.Patch(updateMethod, prefix: new HarmonyMethod(prefixUpdate));
                }

                // 2. Parchar Enviar para descargar mochilas de compañeros cercanos al cofre
                MethodInfo enviarMethod = AccessTools.Method(t, "Enviar");
                if (enviarMethod != null)
                {
                    // Harmony binds the postfix's jugador parameter by name, so that name has to
                    // match the patched method's parameter.
                    MethodInfo postfix = AccessTools.Method(typeof(PelroliaBridge), nameof(CofreFijo_Enviar_Postfix));
                    harmony.Patch(enviarMethod, postfix: new HarmonyMethod(postfix));
                }

                // Extraer instancia estática y métodos reflexivos
                s_cofreFijoInstance = AccessTools.Field(t, "Instancia")?.GetValue(null);
                // Mover and ReunirDestinos are looked up by exact parameter types; if the
                // signature differs, the result is null and every saddlebag move is skipped.
                s_reunirDestinosMethod = AccessTools.Method(t, "ReunirDestinos", new Type[] { typeof(Player) });
                s_elegirDestinoMethod = AccessTools.Method(t, "ElegirDestino");
                s_moverMethod = AccessTools.Method(t, "Mover", new Type[] { typeof(Inventory), typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int) });
                
                Type destinoType = AccessTools.Inner(t, "Destino");
                if (destinoType != null)
                {
                    s_destinoInventarioField = AccessTools.Field(destinoType, "Inventario");
                    s_destinoCofreField = AccessTools.Field(destinoType, "Cofre");
                }

                s_metodoGuardarCofreMethod = AccessTools.Field(t, "MetodoGuardarCofre")?.GetValue(null) as MethodInfo;

                s_cofreFijoActive = true;
                Plugin.Log?.LogInfo("[PelroliaBridge] Mod 'CofreFijo' conectado y armonizado con éxito (Alforjas + Bloqueo Rellenar en 'U').");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[PelroliaBridge] Error enganchando CofreFijo: " + ex.Message);
            }
        }

        /// <summary>
        /// Returning false from a Harmony prefix skips the original method on every call.
        /// </summary>
        private static bool CofreFijo_Rellenar_Prefix()
        {
            return false; // Anula el rellenado local automático de cofres
        }

        /// <summary>
        /// Skipping Update stops all of the plugin's per-frame work, not only its key checks, for
        /// as long as either UI is open.
        /// </summary>
        private static bool CofreFijo_Update_Prefix()
        {
            if (CommandWheel.IsOpen || TameMateGuidebook.IsOpen)
            {
                return false; // Omite por completo la detección de pulsaciones de C# de CofreFijo (liberando 'U' para la Rueda)
            }
            return true;
        }

        /// <summary>
        /// Runs after every send call, whether or not that call moved anything; offload errors are
        /// logged here instead of propagating into the patched method.
        /// </summary>
        private static void CofreFijo_Enviar_Postfix(Player jugador)
        {
            if (!jugador) return;

            try
            {
                OffloadCompanionSaddlebags(jugador);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[PelroliaBridge] Error en auto-vaciado de alforjas de compañeros: " + ex.Message);
            }
        }

        /// <summary>
        /// Destinations are gathered once per call; then each tamed companion's saddlebag is
        /// emptied one whole stack at a time, and each changed chest and companion is saved once
        /// through the two sets.
        /// </summary>
        private static void OffloadCompanionSaddlebags(Player player)
        {
            List<Character> nearby = CompanionRuntime.Nearby(25.0f, -1);
            if (nearby == null || nearby.Count == 0) return;

            int movedCount = 0;
            HashSet<Container> touchedContainers = new HashSet<Container>();
            HashSet<Character> touchedChars = new HashSet<Character>();

            if (s_reunirDestinosMethod != null && s_elegirDestinoMethod != null && s_moverMethod != null)
            {
                // ReunirDestinos is invoked statically when it is static, otherwise on the stored
                // instance; an exception from Invoke reaches the caller's catch and is logged.
                object targetInst = s_reunirDestinosMethod.IsStatic ? null : s_cofreFijoInstance;
                System.Collections.IList destinations = s_reunirDestinosMethod.Invoke(targetInst, new object[] { player }) as System.Collections.IList;

                if (destinations != null && destinations.Count > 0)
                {
                    foreach (Character c in nearby)
                    {
                        if (!c || !c.IsTamed()) continue;

                        Inventory srcInv = CompanionSaddlebags.GetInventory(c, true);
                        if (srcInv == null || srcInv.NrOfItems() == 0) continue;

                        // Procesar cada ítem de las alforjas del compañero
                        List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>(srcInv.GetAllItems());
                        foreach (ItemDrop.ItemData item in items)
                        {
                            if (item == null || item.m_shared == null) continue;

                            // The full stack size goes to both ElegirDestino and Mover, so every
                            // item is offered as a whole stack.
                            int stack = item.m_stack;
                            object bestDest = s_elegirDestinoMethod.Invoke(null, new object[] { destinations, item, stack });
                            
                            if (bestDest != null)
                            {
                                Inventory dstInv = s_destinoInventarioField?.GetValue(bestDest) as Inventory;
                                Container dstCont = s_destinoCofreField?.GetValue(bestDest) as Container;

                                if (dstInv != null)
                                {
                                    // The boxed result is cast to bool; only a reported success
                                    // counts the move and marks its chest and companion for
                                    // saving.
                                    bool success = (bool)s_moverMethod.Invoke(null, new object[] { srcInv, dstInv, item, stack });
                                    if (success)
                                    {
                                        movedCount++;
                                        // A destination without a Container is still counted, but
                                        // no chest save is made for it.
                                        if (dstCont != null)
                                        {
                                            touchedContainers.Add(dstCont);
                                        }
                                        touchedChars.Add(c);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Guardar cofres de destino modificados
            foreach (Container cont in touchedContainers)
            {
                if (cont != null)
                {
                    // The plugin's saver is called statically with the chest as argument, or as an
                    // instance method on the chest, depending on how it is declared.
                    if (s_metodoGuardarCofreMethod != null)
                    {
                        if (s_metodoGuardarCofreMethod.IsStatic)
                        {
                            s_metodoGuardarCofreMethod.Invoke(null, new object[] { cont });
                        }
                        else
                        {
                            s_metodoGuardarCofreMethod.Invoke(cont, null);
                        }
                    }
                    else
                    {
                        s_containerSaveMethod?.Invoke(cont, null);
                    }
                }
            }

            // Guardar persistencia de los inventarios de los compañeros vaciados
            foreach (Character c in touchedChars)
            {
                // Only a Container on the companion's own GameObject is saved; a companion without
                // one gets no save here.
                Container comp = c ? c.GetComponent<Container>() : null;
                if (comp != null)
                {
                    s_containerSaveMethod?.Invoke(comp, null);
                }
            }

            // For example, three successful moves show "Alforjas de compañeros: 3 objeto(s)
            // guardado(s) en cofres." and trigger the raven advice once.
            if (movedCount > 0)
            {
                string msg = $"Alforjas de compañeros: {movedCount} objeto(s) guardado(s) en cofres.";
                player.Message(MessageHud.MessageType.Center, msg);
                TameMateRavenAdvice.TriggerPelroliaSynergyAdvice();
            }
        }

        /// <summary>
        /// The Character.Damage patch covers every character and exists only when this plugin is
        /// present, so the shield cannot block damage without it.
        /// </summary>
        private static void HookRegresoAlCadaver(Harmony harmony)
        {
            try
            {
                Type t = AccessTools.TypeByName("RegresoAlCadaver.Regreso, RegresoAlCadaver");
                if (t == null) return;

                MethodInfo intentarMethod = AccessTools.Method(t, "Intentar", new Type[] { typeof(Player) });
                if (intentarMethod != null)
                {
                    MethodInfo postfix = AccessTools.Method(typeof(PelroliaBridge), nameof(RegresoAlCadaver_Intentar_Postfix));
                    harmony.Patch(intentarMethod, postfix: new HarmonyMethod(postfix));
                }

                MethodInfo damageMethod = AccessTools.Method(typeof(Character), "Damage");
                if (damageMethod != null)
                {
                    MethodInfo prefix = AccessTools.Method(typeof(PelroliaBridge), nameof(Companion_Damage_Shield_Prefix));
                    harmony.Patch(damageMethod, prefix: new HarmonyMethod(prefix));
                }

                s_regresoActive = true;
                Plugin.Log?.LogInfo("[PelroliaBridge] Mod 'RegresoAlCadaver' conectado con éxito (Rescate y Escudo Divino de Compañeros en F9).");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[PelroliaBridge] Error enganchando RegresoAlCadaver: " + ex.Message);
            }
        }

        /// <summary>
        /// The coroutine runs on the player component, so Unity stops it if that component is
        /// destroyed.
        /// </summary>
        private static void RegresoAlCadaver_Intentar_Postfix(Player jugador)
        {
            if (!jugador) return;
            jugador.StartCoroutine(RescueCompanionsAtCorpseRoutine(jugador));
        }

        private static System.Collections.IEnumerator RescueCompanionsAtCorpseRoutine(Player jugador)
        {
            yield return new WaitForSeconds(0.4f); // Esperar a que el jugador aparezca en el sitio

            // The player may have been destroyed during the wait, so it is checked again before
            // use.
            if (!jugador) yield break;

            Vector3 teleportPos = jugador.transform.position;
            float shieldDuration = 15.0f;
            // One expiry time is shared, so every companion rescued in this pass loses its shield
            // at the same moment.
            float expiryTime = Time.time + shieldDuration;

            int rescuedCount = 0;
            foreach (Character c in Character.GetAllCharacters())
            {
                // Bosses are skipped even when tamed.
                if (!c || !c.IsTamed() || c.IsBoss()) continue;

                MonsterAI ai = c.GetComponent<MonsterAI>();
                bool isFollowing = (ai != null && ai.GetFollowTarget() == jugador.gameObject);
                float dist = Vector3.SqrMagnitude(c.transform.position - teleportPos);

                // Distances are squared: 2025 is 45², so a follower of this player qualifies at
                // any range and any other tamed creature qualifies within 45 units. For example, a
                // companion 10 units away (100) is shielded but not moved, and one 20 units away
                // (400) is also moved because 400 is above 144.
                if (isFollowing || dist <= 2025.0f) // 45m de radio
                {
                    // Activar Escudo Divino
                    s_companionGodShieldUntil[c.GetInstanceID()] = expiryTime;

                    // Curación del 25% si la salud está por debajo del 35%
                    float maxHp = c.GetMaxHealth();
                    // For example, with 400 max health and 120 current, 120 < 140, so 100 is
                    // healed; at 150 nothing is healed.
                    if (c.GetHealth() < maxHp * 0.35f)
                    {
                        c.Heal(maxHp * 0.25f, true);
                    }

                    // Teletransportar junto al cadáver
                    if (dist > 144.0f) // > 12m
                    {
                        // The random offset puts the companion up to 3.5 units from the player
                        // horizontally, with the height fixed 0.2 above the player's.
                        Vector3 offset = UnityEngine.Random.insideUnitSphere * 3.5f;
                        offset.y = 0.2f;
                        c.transform.position = teleportPos + offset;
                    }

                    rescuedCount++;
                }
            }

            if (rescuedCount > 0)
            {
                jugador.Message(MessageHud.MessageType.Center, $"🛡\uFE0F {rescuedCount} compañero(s) rescatado(s) con Escudo Divino (15s)");
                TameMateRavenAdvice.TriggerPelroliaSynergyAdvice();
            }
        }

        /// <summary>
        /// Untamed characters, and tamed ones with no entry or an expired entry, take damage
        /// normally; returning false skips the original Damage.
        /// </summary>
        private static bool Companion_Damage_Shield_Prefix(Character __instance, HitData hit)
        {
            if (__instance == null || !__instance.IsTamed()) return true;

            int id = __instance.GetInstanceID();
            if (s_companionGodShieldUntil.TryGetValue(id, out float expiry))
            {
                if (Time.time < expiry)
                {
                    // Escudo Divino activo: Ignorar daño
                    if (hit != null)
                    {
                        hit.ApplyArmor(99999.0f); // Nullifica el daño completamente
                    }
                    return false; // Omite el daño original
                }
                else
                {
                    // Entries are removed only here, on the first hit after expiry; a companion
                    // that is not hit again keeps its entry.
                    s_companionGodShieldUntil.Remove(id);
                }
            }

            return true;
        }

        /// <summary>
        /// Only sets the flag and logs; no patches are applied for this plugin.
        /// </summary>
        private static void HookMesaDeTrabajo(Harmony harmony)
        {
            s_mesaActive = true;
            Plugin.Log?.LogInfo("[PelroliaBridge] Mod 'MesaDeTrabajo' conectado y armonizado.");
        }

        /// <summary>
        /// Only sets the flag and logs; no patches are applied for this plugin.
        /// </summary>
        private static void HookCrafteoPorTandas(Harmony harmony)
        {
            s_crafteoActive = true;
            Plugin.Log?.LogInfo("[PelroliaBridge] Mod 'CrafteoPorTandas' conectado y armonizado.");
        }

        /// <summary>
        /// Each property is true only after its plugin was found and its hook ran to the end.
        /// </summary>
        internal static bool IsCofreFijoActive => s_cofreFijoActive;
        internal static bool IsRegresoActive => s_regresoActive;
        internal static bool IsMesaActive => s_mesaActive;
        internal static bool IsCrafteoActive => s_crafteoActive;
    }
}
