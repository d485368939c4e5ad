using System;
using System.Collections.Generic;
using UnityEngine;

namespace TameMate
{
    /// <summary>
    /// Equipo de las companeras humanoides: cada ranura guarda en el ZDO el nombre del prefab
    /// equipado (tm_eq_right, tm_eq_left, tm_eq_helm, tm_eq_chest, tm_eq_legs, tm_eq_shoulder),
    /// asi que el equipo viaja con la criatura y lo ven todos los clientes. El arma suma su dano
    /// a los golpes de la companera y la armadura reduce el dano recibido.
    /// </summary>
    /// <remarks>
    /// SoldaVia (EquipmentCompatibility*) and Lineages (CompanionEquipmentData) patch these
    /// methods by name, binding the parameter names used here (player, c, item, fromInventory,
    /// prefabName, slot). Each method name has one overload only.
    /// </remarks>
    internal static class CompanionEquipment
    {
        // Names stored as strings; 0 or empty means the slot is free.
        internal static readonly int EquippedRightKey = "tm_eq_right".GetStableHashCode();
        internal static readonly int EquippedLeftKey = "tm_eq_left".GetStableHashCode();
        internal static readonly int EquippedHelmetKey = "tm_eq_helm".GetStableHashCode();
        internal static readonly int EquippedChestKey = "tm_eq_chest".GetStableHashCode();
        internal static readonly int EquippedLegsKey = "tm_eq_legs".GetStableHashCode();
        internal static readonly int EquippedShoulderKey = "tm_eq_shoulder".GetStableHashCode();

        private const string VisualPrefix = "TM_Visual_";

        // Armour is read on every hit a companion takes, so the sum is kept for two seconds per
        // instance. Equip, unequip and death clear the entry at once.
        private struct ArmorCacheEntry { public float Value; public float Expiry; }
        private static readonly Dictionary<int, ArmorCacheEntry> s_armorCache = new Dictionary<int, ArmorCacheEntry>(64);

        // Declared after the six keys, so it is filled from their values.
        private static readonly int[] AllKeys = { EquippedRightKey, EquippedLeftKey, EquippedHelmetKey, EquippedChestKey, EquippedLegsKey, EquippedShoulderKey };

        // What a dying companion wears, in AllKeys order, read by the death prefix on the owner:
        // the game detaches the view before the OnDeath postfix drops the gear.
        private static readonly Dictionary<int, string[]> s_wornAtDeath = new Dictionary<int, string[]>();

        // ---------- CONSULTAS ----------

        /// <summary>Companeras con cuerpo humanoide (Greyling, Greydwarf, Draugr...), nunca jugadores.</summary>
        internal static bool IsHumanoid(Character c)
        {
            return c && !c.IsPlayer() && c is Humanoid;
        }

        internal static string GetEquippedRightPrefab(Character c) { return Read(c, EquippedRightKey); }
        internal static string GetEquippedLeftPrefab(Character c) { return Read(c, EquippedLeftKey); }
        internal static string GetEquippedHelmetPrefab(Character c) { return Read(c, EquippedHelmetKey); }
        internal static string GetEquippedChestPrefab(Character c) { return Read(c, EquippedChestKey); }
        internal static string GetEquippedLegsPrefab(Character c) { return Read(c, EquippedLegsKey); }
        internal static string GetEquippedShoulderPrefab(Character c) { return Read(c, EquippedShoulderKey); }

        private static string Read(Character c, int key)
        {
            ZDO zdo = CompanionState.Zdo(c);
            return zdo != null ? zdo.GetString(key, string.Empty) : string.Empty;
        }

        /// <summary>
        /// Weapons, bows and tools go in the right hand; shields and torches in the left. Any other
        /// item type (food, trophies, utility) has no slot and returns 0.
        /// </summary>
        private static int SlotKey(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return 0;
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Tool:
                    return EquippedRightKey;
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Torch:
                    return EquippedLeftKey;
                case ItemDrop.ItemData.ItemType.Helmet: return EquippedHelmetKey;
                case ItemDrop.ItemData.ItemType.Chest: return EquippedChestKey;
                case ItemDrop.ItemData.ItemType.Legs: return EquippedLegsKey;
                case ItemDrop.ItemData.ItemType.Shoulder: return EquippedShoulderKey;
                default: return 0;
            }
        }

        /// <summary>ObjectDB first, then the network scene. Null when neither knows the name.</summary>
        private static GameObject ResolvePrefab(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName)) return null;
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            if (prefab == null && ZNetScene.instance != null) prefab = ZNetScene.instance.GetPrefab(prefabName);
            return prefab;
        }

        /// <summary>The prefab's own item data, for reading only (never handed out).</summary>
        private static ItemDrop.ItemData ResolveItem(string prefabName)
        {
            GameObject prefab = ResolvePrefab(prefabName);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            return drop != null ? drop.m_itemData : null;
        }

        /// <summary>A fresh single item of the stored prefab, to give back or drop.</summary>
        private static ItemDrop.ItemData CreateItem(string prefabName)
        {
            GameObject prefab = ResolvePrefab(prefabName);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null || drop.m_itemData == null) return null;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = 1;
            return item;
        }

        private static string DisplayName(ItemDrop.ItemData item, string fallback)
        {
            string name = item != null && item.m_shared != null ? item.m_shared.m_name : fallback;
            return Localization.instance != null ? Localization.instance.Localize(name) : name;
        }

        /// <summary>
        /// Nivel de companera necesario para equipar el objeto, nunca menor que 1. Escudos por
        /// bloqueo, armaduras por armadura, herramientas por tier y armas por dano base.
        /// Ejemplo: un hacha de piedra (unos 20 de dano) pide nivel 3.
        /// </summary>
        internal static int GetRequiredLevel(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return 1;
            var shared = item.m_shared;
            switch (shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Shield:
                    return Mathf.Max(1, Mathf.RoundToInt(shared.m_blockPower / 8f));
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Shoulder:
                    return Mathf.Max(1, Mathf.RoundToInt(shared.m_armor / 2f));
                case ItemDrop.ItemData.ItemType.Tool:
                    return Mathf.Max(1, shared.m_toolTier * 5);
            }
            HitData.DamageTypes d = shared.m_damages;
            // Chop and pickaxe count only when the item has no combat damage at all.
            float combat = d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;
            if (combat <= 0f) combat = Mathf.Max(d.m_chop, d.m_pickaxe);
            return Mathf.Max(1, Mathf.RoundToInt(combat / 7f));
        }

        // ---------- EQUIPAR / DESEQUIPAR ----------

        /// <summary>
        /// Equipa el objeto en la ranura que le corresponde. With fromInventory false the item
        /// must be in the player's inventory and one unit is taken from it; with true the caller
        /// has already taken it (saddlebags). Whatever was in the slot goes back to the player,
        /// or to the saddlebags, or to the ground. Items with no slot return false quietly so
        /// the original UseItem (feeding) still runs.
        /// </summary>
        internal static bool TryEquip(Player player, Character c, ItemDrop.ItemData item, bool fromInventory)
        {
            if (!c || !c.IsTamed() || item == null || item.m_shared == null) return false;
            int key = SlotKey(item);
            if (key == 0) return false;

            if (!IsHumanoid(c))
            {
                if (player) player.Message(MessageHud.MessageType.Center, SoldaVia.ModLanguage.IsEnglish
                    ? "Only humanoid companions can wear equipment."
                    : "Solo las compañeras humanoides pueden llevar equipo.");
                return false;
            }

            int required = GetRequiredLevel(item);
            int level = CompanionState.Level(c);
            if (level < required)
            {
                if (player) player.Message(MessageHud.MessageType.Center, string.Format(SoldaVia.ModLanguage.IsEnglish
                    ? "{0} needs level {1} to equip {2} (level {3})."
                    : "{0} necesita nivel {1} para equipar {2} (nivel {3}).", c.GetHoverName(), required, DisplayName(item, "?"), level));
                return false;
            }

            // The stored identity is the drop prefab's name; an item without one cannot be
            // restored later and is refused.
            if (item.m_dropPrefab == null) return false;
            string name = item.m_dropPrefab.name;

            ZNetView nv = CompanionState.NetView(c);
            if (nv && nv.IsValid() && !nv.IsOwner()) nv.ClaimOwnership();
            ZDO zdo = CompanionState.Zdo(c);
            if (zdo == null) return false;

            if (!fromInventory)
            {
                Inventory inv = player ? player.GetInventory() : null;
                if (inv == null || !inv.ContainsItem(item) || !inv.RemoveOneItem(item)) return false;
            }

            string previous = zdo.GetString(key, string.Empty);
            zdo.Set(key, name);
            if (!string.IsNullOrEmpty(previous)) ReturnItem(player, c, CreateItem(previous));

            InvalidateArmorCache(c);
            RefreshVisualEquipment(c);
            TameHoverPatch.InvalidateCache();
            if (player)
            {
                WhistleAudio.Emit(WhistleKind.Equip);
                player.Message(MessageHud.MessageType.TopLeft, string.Format(SoldaVia.ModLanguage.IsEnglish
                    ? "{0} equipped {1}" : "{0} se equipa {1}", c.GetHoverName(), DisplayName(item, name)), 0, item.GetIcon());
            }
            return true;
        }

        /// <summary>
        /// Alt + E: devuelve todo el equipo al jugador (o lo suelta si no cabe) y vacia las
        /// ranuras. False when nothing was equipped, so the normal interaction goes on.
        /// </summary>
        internal static bool TryUnequipAll(Player player, Character c)
        {
            if (!player || !c || !c.IsTamed()) return false;
            ZNetView nv = CompanionState.NetView(c);
            if (nv && nv.IsValid() && !nv.IsOwner()) nv.ClaimOwnership();
            ZDO zdo = CompanionState.Zdo(c);
            if (zdo == null) return false;

            int removed = 0;
            foreach (int key in AllKeys)
            {
                string name = zdo.GetString(key, string.Empty);
                if (string.IsNullOrEmpty(name)) continue;
                zdo.Set(key, string.Empty);
                ItemDrop.ItemData item = CreateItem(name);
                // A prefab that no longer exists (removed mod) is only cleared.
                if (item != null) ReturnItem(player, c, item);
                removed++;
            }
            if (removed == 0) return false;

            InvalidateArmorCache(c);
            RefreshVisualEquipment(c);
            TameHoverPatch.InvalidateCache();
            WhistleAudio.Emit(WhistleKind.Unequip);
            player.Message(MessageHud.MessageType.Center, SoldaVia.ModLanguage.IsEnglish
                ? "Equipment removed from " + c.GetHoverName() + "."
                : "Has retirado el equipo de " + c.GetHoverName() + ".");
            return true;
        }

        /// <summary>
        /// Fills every empty slot with the best item in the saddlebags that the companion's
        /// level allows. The item moves out of the saddlebags only when the equip succeeded.
        /// </summary>
        internal static void AutoEquipFromInventory(Character c)
        {
            if (!c || !c.IsTamed() || !IsHumanoid(c)) return;
            ZDO zdo = CompanionState.Zdo(c);
            Inventory bags = CompanionSaddlebags.GetInventory(c, true);
            if (zdo == null || bags == null) return;
            int level = CompanionState.Level(c);
            bool changed = false;
            foreach (int key in AllKeys)
            {
                if (!string.IsNullOrEmpty(zdo.GetString(key, string.Empty))) continue;
                ItemDrop.ItemData best = null;
                float bestScore = 0f;
                foreach (ItemDrop.ItemData candidate in bags.GetAllItems())
                {
                    if (candidate == null || candidate.m_dropPrefab == null || SlotKey(candidate) != key) continue;
                    if (GetRequiredLevel(candidate) > level) continue;
                    float score = Score(candidate);
                    if (best == null || score > bestScore) { best = candidate; bestScore = score; }
                }
                if (best != null && TryEquip(null, c, best, true))
                {
                    bags.RemoveOneItem(best);
                    changed = true;
                }
            }
            if (changed) CompanionSaddlebags.SaveNow(c);
        }

        // Armour for armour pieces, block power for shields, total damage for the rest.
        private static float Score(ItemDrop.ItemData item)
        {
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Shield: return item.GetBaseBlockPower();
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Shoulder: return item.GetArmor();
                default: return item.GetDamage().GetTotalDamage();
            }
        }

        /// <summary>
        /// To the player's inventory when it fits; otherwise into the saddlebags; otherwise onto
        /// the ground beside the companion.
        /// </summary>
        private static void ReturnItem(Player player, Character c, ItemDrop.ItemData item)
        {
            if (item == null) return;
            Inventory inv = player ? player.GetInventory() : null;
            if (inv != null && inv.CanAddItem(item, item.m_stack) && inv.AddItem(item)) return;
            Inventory bags = CompanionSaddlebags.GetInventory(c, true);
            if (bags != null && bags.CanAddItem(item, item.m_stack) && bags.AddItem(item))
            {
                CompanionSaddlebags.SaveNow(c);
                return;
            }
            Vector3 pos = c ? c.transform.position + Vector3.up * 0.5f : (player ? player.transform.position + Vector3.up * 0.5f : Vector3.zero);
            ItemDrop.DropItem(item, item.m_stack, pos, Quaternion.identity);
        }

        // ---------- VISUALES ----------

        /// <summary>
        /// Vuelve a mostrar el equipo guardado en el ZDO: las criaturas con VisEquipment usan
        /// sus anclajes nativos; las demas reciben hijos TM_Visual_ en las manos y la cabeza.
        /// </summary>
        internal static void RefreshVisualEquipment(Character c)
        {
            if (!c || !c.IsTamed()) return;
            ZDO zdo = CompanionState.Zdo(c);
            if (zdo == null) return;
            string right = zdo.GetString(EquippedRightKey, string.Empty);
            string left = zdo.GetString(EquippedLeftKey, string.Empty);
            string helmet = zdo.GetString(EquippedHelmetKey, string.Empty);

            VisEquipment vis = c.GetComponentInChildren<VisEquipment>();
            if (vis != null)
            {
                vis.SetRightItem(Hash(right), 1);
                ApplyColossalWeaponScale(c, vis);
                vis.SetLeftItem(Hash(left), 0, 1);
                vis.SetHelmetItem(Hash(helmet));
                vis.SetChestItem(Hash(zdo.GetString(EquippedChestKey, string.Empty)));
                vis.SetLegItem(Hash(zdo.GetString(EquippedLegsKey, string.Empty)));
                vis.SetShoulderItem(Hash(zdo.GetString(EquippedShoulderKey, string.Empty)), 0, 0);
            }

            ClearAttachedVisuals(c);
            if (!string.IsNullOrEmpty(right)) AttachVisual(c, right, "right");
            if (!string.IsNullOrEmpty(left)) AttachVisual(c, left, "left");
            if (!string.IsNullOrEmpty(helmet)) AttachVisual(c, helmet, "helmet");
        }

        private static int Hash(string prefabName)
        {
            return string.IsNullOrEmpty(prefabName) ? 0 : prefabName.GetStableHashCode();
        }

        /// <summary>
        /// Attaches the item's "attach" model (the visual child every item prefab carries, with
        /// no network view) under the matching bone, named TM_Visual_ + slot. Creatures whose
        /// VisEquipment has that anchor already show it natively and get nothing here.
        /// </summary>
        internal static void AttachVisual(Character c, string prefabName, string slot)
        {
            if (!c || string.IsNullOrEmpty(prefabName) || string.IsNullOrEmpty(slot)) return;
            VisEquipment vis = c.GetComponentInChildren<VisEquipment>();
            if (vis != null && (slot == "helmet" || (slot == "right" ? vis.m_rightHand != null : vis.m_leftHand != null))) return;

            GameObject prefab = ResolvePrefab(prefabName);
            Transform model = prefab != null ? prefab.transform.Find("attach") : null;
            if (model == null) return;

            Transform parent = FindBone(c, slot);
            if (parent == null) parent = c.transform;
            GameObject visual = UnityEngine.Object.Instantiate(model.gameObject, parent.position, parent.rotation);
            visual.name = VisualPrefix + slot;
            visual.transform.SetParent(parent, false);
            visual.transform.localPosition = Vector3.zero;
            visual.transform.localScale = model.localScale;
            // The copy is only a picture: its colliders would push or block the companion.
            foreach (Collider col in visual.GetComponentsInChildren<Collider>(true)) col.enabled = false;
        }

        // Bone names differ per rig, so a name fragment is matched case-insensitively.
        private static Transform FindBone(Character c, string slot)
        {
            string[] names = slot == "right" ? new[] { "RightHand", "Hand_R", "hand.r", "r_hand" }
                : slot == "left" ? new[] { "LeftHand", "Hand_L", "hand.l", "l_hand" }
                : new[] { "Head" };
            foreach (Transform t in c.GetComponentsInChildren<Transform>(true))
            {
                if (t == null || t.name.StartsWith(VisualPrefix, StringComparison.Ordinal)) continue;
                foreach (string n in names)
                    if (t.name.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0) return t;
            }
            return null;
        }

        internal static void ClearAttachedVisuals(Character c)
        {
            if (!c) return;
            foreach (Transform t in c.GetComponentsInChildren<Transform>(true))
            {
                if (t != null && t.name.StartsWith(VisualPrefix, StringComparison.Ordinal))
                    UnityEngine.Object.Destroy(t.gameObject);
            }
        }

        /// <summary>
        /// Colossal companions (the same size class as the 8x4 saddlebags: height 4+ or radius
        /// 2.2+) would hold a normal weapon like a toothpick, so the right-hand models grow with
        /// the body, up to three times. Smaller companions are left as they are.
        /// </summary>
        internal static void ApplyColossalWeaponScale(Character c, VisEquipment vis)
        {
            if (!c || vis == null || vis.m_rightHand == null) return;
            float height = c.GetHeight();
            if (height < 4f && c.GetRadius() < 2.2f) return;
            float factor = Mathf.Clamp(height / 2.5f, 1f, 3f);
            foreach (Transform child in vis.m_rightHand)
                if (child != null) child.localScale = Vector3.one * factor;
        }

        // ---------- HOVER ----------

        /// <summary>
        /// Lineas del hover: piezas equipadas, armadura y dano de arma que suman, y el atajo
        /// Alt + E. Empty when nothing is equipped.
        /// </summary>
        internal static string GetEquipmentHoverSummary(Character c)
        {
            if (!c || !c.IsTamed()) return string.Empty;
            ZDO zdo = CompanionState.Zdo(c);
            if (zdo == null) return string.Empty;
            bool english = SoldaVia.ModLanguage.IsEnglish;
            var names = new List<string>(6);
            foreach (int key in AllKeys)
            {
                string prefab = zdo.GetString(key, string.Empty);
                if (!string.IsNullOrEmpty(prefab)) names.Add(DisplayName(ResolveItem(prefab), prefab));
            }
            if (names.Count == 0) return string.Empty;

            var sb = new System.Text.StringBuilder(160);
            sb.Append(english ? "\n<color=#FFE082>Equipment:</color> " : "\n<color=#FFE082>Equipo:</color> ").Append(string.Join(", ", names.ToArray()));
            float armor = GetTotalEquippedArmor(c);
            ItemDrop.ItemData weapon = ResolveItem(zdo.GetString(EquippedRightKey, string.Empty));
            float damage = weapon != null ? weapon.GetDamage().GetTotalDamage() : 0f;
            if (armor > 0f || damage > 0f)
            {
                sb.Append('\n');
                if (armor > 0f) sb.Append(english ? "Armor +" : "Armadura +").Append(Mathf.RoundToInt(armor));
                if (armor > 0f && damage > 0f) sb.Append(" · ");
                if (damage > 0f) sb.Append(english ? "Weapon damage +" : "Daño de arma +").Append(Mathf.RoundToInt(damage));
            }
            sb.Append(english ? "\n[<color=#FFE082>Alt + E</color>] Remove equipment" : "\n[<color=#FFE082>Alt + E</color>] Retirar equipo");
            return sb.ToString();
        }

        // ---------- COMBATE ----------

        /// <summary>
        /// Herramienta o arma de recoleccion en la mano derecha: tier, dano de pico (damage) y de
        /// tala (harvest).
        /// </summary>
        internal static bool HasEquippedTool(Character c, out int tier, out float damage, out float harvest)
        {
            tier = 0; damage = 0f; harvest = 0f;
            ItemDrop.ItemData item = ResolveItem(GetEquippedRightPrefab(c));
            if (item == null || item.m_shared == null) return false;
            HitData.DamageTypes d = item.m_shared.m_damages;
            if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Tool && d.m_pickaxe <= 0f && d.m_chop <= 0f) return false;
            tier = item.m_shared.m_toolTier;
            damage = d.m_pickaxe;
            harvest = d.m_chop;
            return true;
        }

        /// <summary>
        /// Suma al golpe de la companera el dano del arma equipada, tipo por tipo, y sube el tier
        /// de herramienta del golpe si el arma lo tiene mayor.
        /// </summary>
        internal static void ApplyEquippedWeaponDamage(Character attacker, HitData hit)
        {
            if (!attacker || hit == null) return;
            ItemDrop.ItemData weapon = ResolveItem(GetEquippedRightPrefab(attacker));
            if (weapon == null || weapon.m_shared == null) return;
            HitData.DamageTypes d = weapon.GetDamage();
            hit.m_damage.m_blunt += d.m_blunt;
            hit.m_damage.m_slash += d.m_slash;
            hit.m_damage.m_pierce += d.m_pierce;
            hit.m_damage.m_chop += d.m_chop;
            hit.m_damage.m_pickaxe += d.m_pickaxe;
            hit.m_damage.m_fire += d.m_fire;
            hit.m_damage.m_frost += d.m_frost;
            hit.m_damage.m_lightning += d.m_lightning;
            hit.m_damage.m_poison += d.m_poison;
            hit.m_damage.m_spirit += d.m_spirit;
            if (weapon.m_shared.m_toolTier > hit.m_toolTier) hit.m_toolTier = (short)weapon.m_shared.m_toolTier;
        }

        /// <summary>Armadura total de casco, peto, grebas y capa equipados.</summary>
        internal static float GetTotalEquippedArmor(Character c)
        {
            if (!c) return 0f;
            int id = c.GetInstanceID();
            float now = Time.time;
            if (s_armorCache.TryGetValue(id, out ArmorCacheEntry cached) && now < cached.Expiry) return cached.Value;

            float armor = 0f;
            ZDO zdo = CompanionState.Zdo(c);
            if (zdo != null)
            {
                foreach (int key in new[] { EquippedHelmetKey, EquippedChestKey, EquippedLegsKey, EquippedShoulderKey })
                {
                    ItemDrop.ItemData item = ResolveItem(zdo.GetString(key, string.Empty));
                    if (item != null) armor += item.GetArmor();
                }
            }
            s_armorCache[id] = new ArmorCacheEntry { Value = armor, Expiry = now + 2f };
            return armor;
        }

        internal static void InvalidateArmorCache(Character c)
        {
            if (c) s_armorCache.Remove(c.GetInstanceID());
        }

        // ---------- MUERTE Y LIMPIEZA ----------

        /// <summary>
        /// La companera muerta suelta su equipo junto al cuerpo. Only the owner of the ZDO drops,
        /// so the gear is not duplicated on every peer.
        /// </summary>
        internal static void DropEquippedOnDeath(Character c)
        {
            if (!c) return;
            ZNetView nv = CompanionState.NetView(c);
            ZDO zdo = nv && nv.IsValid() && nv.IsOwner() ? nv.GetZDO() : null;
            string[] worn = null;
            if (zdo == null && !s_wornAtDeath.TryGetValue(c.GetInstanceID(), out worn)) return;
            s_wornAtDeath.Remove(c.GetInstanceID());
            Vector3 pos = c.transform.position + Vector3.up * 0.5f;
            for (int i = 0; i < AllKeys.Length; i++)
            {
                string name = zdo != null ? zdo.GetString(AllKeys[i], string.Empty) : worn[i];
                if (string.IsNullOrEmpty(name)) continue;
                if (zdo != null) zdo.Set(AllKeys[i], string.Empty);
                ItemDrop.ItemData item = CreateItem(name);
                if (item != null) ItemDrop.DropItem(item, item.m_stack, pos + UnityEngine.Random.insideUnitSphere * 0.4f, Quaternion.identity);
            }
            ClearAttachedVisuals(c);
            InvalidateArmorCache(c);
        }

        internal static void RememberWorn(Character c)
        {
            ZNetView nv = CompanionState.NetView(c);
            if (nv && nv.IsValid() && nv.IsOwner()) s_wornAtDeath[c.GetInstanceID()] = Array.ConvertAll(AllKeys, key => nv.GetZDO().GetString(key, string.Empty));
        }

        internal static void OnCharacterDestroyed(int id)
        {
            s_armorCache.Remove(id);
            s_wornAtDeath.Remove(id);
        }
    }
}
