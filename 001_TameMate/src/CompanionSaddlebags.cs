using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TameMate
{
    /// <summary>
    /// Sistema de alforjas: cada companera tiene su propio Container. El Container es un
    /// componente real de Valheim, y todos los clientes abren las mismas alforjas porque la
    /// carga de su inventario vive en el ZDO (Container.Load lee el campo del propio ZDO).
    /// </summary>
    internal static class CompanionSaddlebags
    {
        // ---------- DIMENSIONES SEGUN TAMANIO ----------

        /// <summary>
        /// Las alforjas escalan con el tamaño de la companera: 3x2 para las pequeñas, hasta
        /// 8x4 (32 slots) para las colosales.
        /// </summary>
        internal static (int width, int height) GetDimensions(Character c)
        {
            // Without a character there are no measurements to go by, so the bag falls back to the
            // smallest 3x2 size.
            if (!c) return (3, 2);
            float h = c.GetHeight();
            float r = c.GetRadius();
            // Height or radius alone is enough to reach a tier, so a squat, wide creature still
            // gets a large bag. Example: height 1.0 with radius 1.6 gives 6x4, which is 24 slots.
            if (h >= 4.0f || r >= 2.2f) return (8, 4); // colosales: 32 slots
            if (h >= 2.2f || r >= 1.5f) return (6, 4); // grandes: 24 slots
            if (h >= 1.2f || r >= 0.9f) return (4, 3); // medianas: 12 slots
            return (3, 2); // bebe/pequeña: 6 slots
        }

        private static readonly FieldInfo InvWidthField = AccessTools.Field(typeof(Inventory), "m_width");
        private static readonly FieldInfo InvHeightField = AccessTools.Field(typeof(Inventory), "m_height");
        private static readonly FieldInfo InvNameField = AccessTools.Field(typeof(Inventory), "m_name");

        /// <summary>
        /// Aplica dimensiones, nombre y politicas al Container y a su inventario interno.
        /// </summary>
        internal static void ApplyDimensions(Container container, Character c)
        {
            if (!container || !c) return;
            var (w, h) = GetDimensions(c);
            // Container.m_width and m_height are only read when the inventory is created, so an
            // inventory that already exists also has its private fields written below.
            container.m_width = w;
            container.m_height = h;
            container.m_name = "Alforjas de " + c.GetHoverName();
            container.m_privacy = Container.PrivacySetting.Public;
            container.m_checkGuardStone = false;
            // The bag belongs to a creature, not a placed chest, so it is left out of ward checks
            // and is never destroyed when it empties.
            container.m_autoDestroyEmpty = false;

            var inv = container.GetInventory();
            if (inv == null) return;
            // These fields are reached by reflection. If a field is missing, the null-conditional
            // call skips that write without throwing.
            InvNameField?.SetValue(inv, container.m_name);
            InvWidthField?.SetValue(inv, w);
            InvHeightField?.SetValue(inv, h);
        }

        private static readonly MethodInfo ContainerLoadMethod = AccessTools.Method(typeof(Container), "Load");
        private static readonly MethodInfo ContainerSaveMethod = AccessTools.Method(typeof(Container), "Save");
        private static readonly FieldInfo ContainerInUseField = AccessTools.Field(typeof(Container), "m_inUse");
        private static readonly FieldInfo ContainerLastRevisionField = AccessTools.Field(typeof(Container), "m_lastRevision");
        private static readonly FieldInfo ContainerLastDataStringField = AccessTools.Field(typeof(Container), "m_lastDataString");
        internal static readonly int BackupSaddlebagsKey = "tm_saddlebags".GetStableHashCode();
        private static readonly HashSet<int> s_loadedContainers = new HashSet<int>();

        /// <summary>
        /// Fuerza la carga inmediata del inventario de un container desde su ZDO (s_items),
        /// repoblando el Inventory interno y refrescando cache/revision. Si s_items esta
        /// vacio, se restaura desde la copia de respaldo.
        /// </summary>
        internal static void ForceLoad(Container container, Character c)
        {
            if (!container || !c) return;
            ApplyDimensions(container, c);

            var z = CompanionState.Zdo(c);
            if (z == null) return;
            string forRead = z.GetString(ZDOVars.s_items, string.Empty);
            string backup = z.GetString(BackupSaddlebagsKey, string.Empty);
            // An empty live item field together with a non-empty backup means the items were
            // wiped, so the backup is copied back before loading.
            if (string.IsNullOrEmpty(forRead) && !string.IsNullOrEmpty(backup))
            {
                z.Set(ZDOVars.s_items, backup);
                forRead = backup;
            }

            var inv = container.GetInventory();
            if (!string.IsNullOrEmpty(forRead) && inv != null)
            {
                // Load is not called while the container is marked in use. The flag is cleared for
                // the call and restored in finally, even if Load throws.
                bool savedInUse = ContainerInUseField != null && (bool)ContainerInUseField.GetValue(container);
                try
                {
                    if (savedInUse) ContainerInUseField.SetValue(container, false);
                    // Only an empty inventory gets this reset. The impossible revision and blank
                    // cached string make Load treat the ZDO data as new instead of skipping it as
                    // already seen.
                    if (inv.NrOfItems() == 0)
                    {
                        ContainerLastRevisionField?.SetValue(container, uint.MaxValue);
                        ContainerLastDataStringField?.SetValue(container, string.Empty);
                    }
                    ContainerLoadMethod?.Invoke(container, null);
                }
                catch (Exception e)
                {
                    Plugin.Log?.LogWarning($"Error cargando alforjas de {c.name}: {e.Message}");
                }
                finally
                {
                    if (savedInUse && ContainerInUseField != null) ContainerInUseField.SetValue(container, true);
                }
            }

            // The first data read becomes the backup. A backup that already exists is left for the
            // Save postfix to keep current.
            if (!string.IsNullOrEmpty(forRead) && string.IsNullOrEmpty(backup))
                z.Set(BackupSaddlebagsKey, forRead);
            // The container counts as loaded even if Load failed or there was no data, so Ensure
            // will not force another load unless the bag shows up empty while the ZDO still holds
            // items.
            s_loadedContainers.Add(container.GetInstanceID());
        }

        internal static bool IsContainerLoaded(Container container)
        {
            return container != null && s_loadedContainers.Contains(container.GetInstanceID());
        }

        /// <summary>Crea el Container si la companera no lo tiene (con su tamanio y estado) y lo carga desde el ZDO.</summary>
        internal static Container Ensure(Character c)
        {
            if (!c || !c.IsTamed()) return null;
            var container = c.GetComponent<Container>();
            if (container == null)
            {
                container = c.gameObject.AddComponent<Container>();
            }
            ApplyDimensions(container, c);

            // Si alguna vez lo reseteamos, lo cargamos desde el ZDO
            var inv = container.GetInventory();
            var z = CompanionState.Zdo(c);
            bool zHasItems = z != null &&
                (!string.IsNullOrEmpty(z.GetString(ZDOVars.s_items, string.Empty)) ||
                 !string.IsNullOrEmpty(z.GetString(BackupSaddlebagsKey, string.Empty)));
            // A load is also repeated when the bag is empty, the ZDO still holds items, and nobody
            // has it open. Opening is excluded so a player's live edits are never overwritten.
            if (!IsContainerLoaded(container) ||
                (inv != null && inv.NrOfItems() == 0 && zHasItems && !container.IsInUse()))
            {
                ForceLoad(container, c);
            }
            return container;
        }

        /// <summary>Inventario de las alforjas. <paramref name="claimOwnership"/> reclama antes la propiedad del ZNetView.</summary>
        internal static Inventory GetInventory(Character c, bool claimOwnership = false)
        {
            if (!c || !c.IsTamed()) return null;
            if (claimOwnership)
            {
                var nv = c.GetComponent<ZNetView>();
                // Ownership is claimed first, so later edits to the inventory are made by the peer
                // that owns the ZDO.
                if (nv && nv.IsValid() && !nv.IsOwner()) nv.ClaimOwnership();
            }
            var container = Ensure(c);
            return container ? container.GetInventory() : null;
        }

        /// <summary>
        /// Abre las alforjas de la companera en el InventoryGui, tras reclamar la propiedad
        /// de su ZNetView y cargar el inventario desde el ZDO.
        /// </summary>
        internal static bool Open(Player player, Character c)
        {
            if (!player || !c || !c.IsTamed()) return false;
            var nv = c.GetComponent<ZNetView>();
            // Ownership is taken before the forced load, so this client reads, and later saves,
            // the authoritative data.
            if (nv && nv.IsValid() && !nv.IsOwner()) nv.ClaimOwnership();

            var container = Ensure(c);
            if (!container) return false;
            ForceLoad(container, c);

            // The in-use check comes after ForceLoad, because ForceLoad puts the flag back exactly
            // as it found it.
            if (container.IsInUse())
            {
                // Otro jugador (o otro menú) tiene las alforjas abiertas.
                player.Message(MessageHud.MessageType.Center, "$msg_inuse");
                return false;
            }
            container.SetInUse(true);

            // Abrir directamente las alforjas en el InventoryGui.
            if (InventoryGui.instance != null)
            {
                InventoryGui.instance.Show(container, 1);
                WhistleAudio.Emit(WhistleKind.Regroup);
                return true;
            }
            return false;
        }

        /// <summary>Guarda al momento el Container de la companera en su ZDO.</summary>
        internal static void SaveNow(Character c)
        {
            if (!c) return;
            var container = c.GetComponent<Container>();
            if (!container) return;
            var nv = c.GetComponent<ZNetView>();
            // Only the owner's Save should write the ZDO, so ownership is claimed first.
            if (nv && nv.IsValid() && !nv.IsOwner()) nv.ClaimOwnership();
            ContainerSaveMethod?.Invoke(container, null);
        }

        /// <summary>
        /// Pasa las alforjas y el equipo visible de una companera a su version reanimada.
        /// Si no se pudo pasar la carga, los objetos de la original caen al suelo.
        /// </summary>
        internal static void TransferToReanimated(Character from, Character to)
        {
            if (!from || !to) return;
            var fromZdo = CompanionState.Zdo(from);
            var toZdo = CompanionState.Zdo(to);
            if (fromZdo == null || toZdo == null) return;

            var fromContainer = from.GetComponent<Container>();
            var toContainer = Ensure(to);
            bool transferred = false;
            if (fromContainer != null && toContainer != null)
            {
                var fromInv = fromContainer.GetInventory();
                var toInv = toContainer.GetInventory();
                if (fromInv != null && toInv != null && fromInv.NrOfItems() > 0)
                {
                    // The target bag is cleared first, so its own starting contents are not mixed
                    // with the copied items. Clones are added so the two inventories never share
                    // item objects.
                    toInv.RemoveAll();
                    foreach (var item in fromInv.GetAllItems())
                    {
                        if (item != null) toInv.AddItem(item.Clone());
                    }
                    SaveNow(to);
                    transferred = true;
                }
            }

            // When the source inventory is empty or missing, the raw ZDO data is copied instead,
            // using the live item field first and the backup second.
            if (!transferred)
            {
                string data = fromZdo.GetString(ZDOVars.s_items, string.Empty);
                if (string.IsNullOrEmpty(data))
                    data = fromZdo.GetString(BackupSaddlebagsKey, string.Empty);
                if (!string.IsNullOrEmpty(data))
                {
                    toZdo.Set(ZDOVars.s_items, data);
                    // Both fields are set, so the ForceLoad below finds data whether it reads the
                    // live field or the backup.
                    toZdo.Set(BackupSaddlebagsKey, data);
                    if (toContainer != null)
                    {
                        ForceLoad(toContainer, to);
                        transferred = true;
                    }
                }
            }

            var equipmentKeys = new[]
            {
                CompanionEquipment.EquippedRightKey,
                CompanionEquipment.EquippedLeftKey,
                CompanionEquipment.EquippedHelmetKey,
                CompanionEquipment.EquippedChestKey,
                CompanionEquipment.EquippedLegsKey,
                CompanionEquipment.EquippedShoulderKey
            };
            foreach (int key in equipmentKeys)
            {
                string value = fromZdo.GetString(key, string.Empty);
                // Empty equipment slots are skipped, so they never overwrite whatever the revived
                // companion already has.
                if (!string.IsNullOrEmpty(value)) toZdo.Set(key, value);
            }

            // The items are dropped only when neither path could move them, so nothing is lost and
            // nothing is duplicated.
            if (!transferred && fromContainer != null)
            {
                var leftover = fromContainer.GetInventory();
                if (leftover != null && leftover.NrOfItems() > 0) DropOnDeath(from);
            }
            CompanionEquipment.RefreshVisualEquipment(to);
        }

        /// <summary>Suelta en el suelo todo lo que llevan las alforjas y vacia su carga en el ZDO.</summary>
        internal static void DropOnDeath(Character c)
        {
            if (!c) return;
            var container = Ensure(c);
            if (!container) return;
            var inv = container.GetInventory();
            if (inv == null || inv.NrOfItems() == 0) return;

            Vector3 dropPos = c.transform.position + Vector3.up * 0.75f;
            List<ItemDrop.ItemData> items = inv.GetAllItems();
            // The loop walks backward and reads the list only, then clears everything at once with
            // RemoveAll.
            for (int i = items.Count - 1; i >= 0; i--)
            {
                var item = items[i];
                if (item != null)
                    ItemDrop.DropItem(item, item.m_stack, dropPos + UnityEngine.Random.insideUnitSphere * 0.4f, Quaternion.identity);
            }
            inv.RemoveAll();

            var z = CompanionState.Zdo(c);
            if (z != null)
            {
                // Both the live field and the backup are cleared. Otherwise a later load would
                // restore the items that were just dropped.
                z.Set(ZDOVars.s_items, string.Empty);
                z.Set(BackupSaddlebagsKey, string.Empty);
            }
        }
    }

    /// <summary>
    /// Ajusta dimensiones, nombre y politicas de las alforjas antes del Awake del Container
    /// de una companera, y despues fuerza la carga de su inventario desde el ZDO.
    /// </summary>
    [HarmonyPatch(typeof(Container), "Awake")]
    internal static class SaddlebagContainerAwakePatch
    {
        /// <summary>
        /// The prefix runs before Awake creates the inventory, so the inventory is built at the
        /// size meant for the companion.
        /// </summary>
        private static void Prefix(Container __instance)
        {
            if (__instance == null) return;
            var c = __instance.GetComponent<Character>();
            // Player characters keep their normal container behavior.
            if (c == null || c.IsPlayer()) return;
            var (w, h) = CompanionSaddlebags.GetDimensions(c);
            __instance.m_width = w;
            __instance.m_height = h;
            __instance.m_name = "Alforjas de " + c.GetHoverName();
            __instance.m_privacy = Container.PrivacySetting.Public;
            __instance.m_checkGuardStone = false;
            __instance.m_autoDestroyEmpty = false;
        }

        private static void Postfix(Container __instance)
        {
            if (__instance == null) return;
            var c = __instance.GetComponent<Character>();
            if (c == null || c.IsPlayer()) return;
            CompanionSaddlebags.ForceLoad(__instance, c);
        }
    }

    [HarmonyPatch(typeof(Container), "Save")]
    internal static class SaddlebagContainerSavePatch
    {
        // Si el container esta vacio sin haberse cargado pero el ZDO aun tiene items, no se
        // guarda el vacio: se carga desde el ZDO. Tras cada Save se actualiza la copia de
        // respaldo de la carga.
        private static bool Prefix(Container __instance)
        {
            if (__instance == null) return true;
            var c = __instance.GetComponent<Character>();
            if (c == null || c.IsPlayer()) return true;
            var inv = __instance.GetInventory();
            var z = CompanionState.Zdo(c);
            // An empty bag that has never loaded is in a state Save must not persist. Saving it
            // would overwrite real items in the ZDO with nothing.
            if (inv != null && z != null && inv.NrOfItems() == 0 && !CompanionSaddlebags.IsContainerLoaded(__instance))
            {
                string forRead = z.GetString(ZDOVars.s_items, string.Empty);
                string backup = z.GetString(CompanionSaddlebags.BackupSaddlebagsKey, string.Empty);
                if (!string.IsNullOrEmpty(forRead) || !string.IsNullOrEmpty(backup))
                {
                    CompanionSaddlebags.ForceLoad(__instance, c);
                    // Returning false skips the original Save. This pass only loads the data.
                    return false;
                }
            }
            return true;
        }

        private static void Postfix(Container __instance)
        {
            if (__instance == null) return;
            var c = __instance.GetComponent<Character>();
            if (c == null || c.IsPlayer()) return;
            var z = CompanionState.Zdo(c);
            if (z == null) return;
            string itemsData = z.GetString(ZDOVars.s_items, string.Empty);
            var inv = __instance.GetInventory();
            // The backup follows non-empty data. It is cleared only when the empty bag was really
            // loaded, meaning the player emptied it.
            if (!string.IsNullOrEmpty(itemsData) ||
                (inv != null && inv.NrOfItems() == 0 && CompanionSaddlebags.IsContainerLoaded(__instance)))
                z.Set(CompanionSaddlebags.BackupSaddlebagsKey, itemsData);
        }
    }
}
