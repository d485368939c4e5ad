/*
 * Adds key-driven special attacks for mounted humanoid monsters. A prefix on MountedCombat.Update
 * reads input each frame and makes the mount equip one of its own weapons and start an attack,
 * charging saddle stamina. Install binds config entries, looks up optional helpers from the core
 * assembly by reflection and applies the patch; the static constructor binds the Sadle stamina
 * delegates that MountedJumpPriority also uses. ExecuteSpecialAttack picks a weapon slot from
 * weapon count, Alt or tertiary input and the combo state, then checks stamina, orients, equips
 * and attacks. Static state holds the reusable weapon buffer, the last slot and time, and a 0.6 s
 * cooldown; Uninstall resets it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using TameMate.SoldaVia;

namespace TameMate.Lineages
{
    public static class MountedSpecialAttack
    {
        /// <summary>
        /// These entries are bound only when Install receives a config. While null, callers fall
        /// back to C, 25, 35 and 2.5 respectively.
        /// </summary>
        public static ConfigEntry<KeyCode> SpecialAttackKey;
        public static ConfigEntry<KeyCode> TertiaryAttackKey;
        public static ConfigEntry<float> SpecialAttackStaminaCost;
        public static ConfigEntry<float> TertiaryAttackStaminaCost;
        public static ConfigEntry<float> ComboWindowSeconds;

        /// <summary>
        /// Optional. When it is null or throws, GetRidingDiscount computes 0.4 × the Ride skill
        /// factor itself.
        /// </summary>
        private static Func<Player, float> s_getRidingDiscount;
        /// <summary>
        /// Backing field of MountedCombat's AimMode property, read as a static field. When it is
        /// null, aim mode counts as off.
        /// </summary>
        private static FieldInfo s_aimModeField;

        /// <summary>
        /// Bound once in the static constructor and null when the method is missing or its
        /// signature does not fit; callers then fall back.
        /// </summary>
        private static readonly Func<Sadle, float, bool> s_haveStamina;
        private static readonly Action<Sadle, float> s_useStamina;

        static MountedSpecialAttack()
        {
            // CreateDelegate over an instance method yields an open delegate whose first argument
            // is the Sadle. A signature mismatch throws and leaves the delegate null.
            MethodInfo mhs = AccessTools.Method(typeof(Sadle), "HaveStamina", new Type[] { typeof(float) });
            if (mhs != null)
            {
                try
                {
                    s_haveStamina = (Func<Sadle, float, bool>)Delegate.CreateDelegate(typeof(Func<Sadle, float, bool>), mhs);
                }
                catch
                {
                    s_haveStamina = null;
                }
            }

            // UseStamina has no fallback: if binding fails, SaddleUseStamina deducts nothing.
            MethodInfo mus = AccessTools.Method(typeof(Sadle), "UseStamina", new Type[] { typeof(float) });
            if (mus != null)
            {
                try
                {
                    s_useStamina = (Action<Sadle, float>)Delegate.CreateDelegate(typeof(Action<Sadle, float>), mus);
                }
                catch
                {
                    s_useStamina = null;
                }
            }
        }

        /// <summary>
        /// Reusable buffer refilled by PopulateMonsterWeapons; indexes 0, 1 and 2 map to attacks I,
        /// II and III.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> s_cachedWeapons = new List<ItemDrop.ItemData>(8);
        /// <summary>
        /// Together with s_lastSpecialSlot, this drives the combo: a slot-1 attack followed within
        /// the window by another press yields slot 2.
        /// </summary>
        private static float s_lastSpecialAttackTime = 0f;
        private static int s_lastSpecialSlot = 0;
        /// <summary>
        /// Earliest Time.time at which the next special attack may start, set 0.6 s after each
        /// successful start.
        /// </summary>
        private static float s_nextSpecialAttackTime = 0f;

        /// <summary>
        /// coreAssembly is dereferenced unconditionally, and harmony is used whenever Update is
        /// found, so both must be non-null.
        /// </summary>
        public static void Install(Harmony harmony, System.Reflection.Assembly coreAssembly, ConfigFile config)
        {
            if (config != null)
            {
                SpecialAttackKey = config.Bind("Controls", "MountedSpecialAttackKey", KeyCode.C,
                    "Key to execute the mount's secondary special attack (e.g. stomp, ground slam, special claw).");
                TertiaryAttackKey = config.Bind("Controls", "MountedTertiaryAttackKey", KeyCode.None,
                    "Optional dedicated key to trigger mount's 3rd attack (e.g. boss lightning/aoe). If None, tapping C consecutively within the combo window or holding Alt+C triggers attack 3.");
                SpecialAttackStaminaCost = config.Bind("Controls", "MountedSpecialAttackStaminaCost", 25.0f,
                    "Base stamina cost for the mount's secondary special attack.");
                TertiaryAttackStaminaCost = config.Bind("Controls", "MountedTertiaryAttackStaminaCost", 35.0f,
                    "Base stamina cost for the mount's 3rd special attack.");
                ComboWindowSeconds = config.Bind("Controls", "MountedAttackComboWindow", 2.5f,
                    "Window in seconds to chain attack 2 into attack 3 via consecutive C taps on 3-attack mounts.");
            }

            // Looked up by name, so a missing type simply leaves the discount delegate unset.
            Type skillsEngine = coreAssembly.GetType("TameMate.SkillsEngine");
            if (skillsEngine != null)
            {
                MethodInfo mrd = AccessTools.Method(skillsEngine, "GetRidingStaminaDiscount", new Type[] { typeof(Player) });
                if (mrd != null)
                {
                    try
                    {
                        s_getRidingDiscount = (Func<Player, float>)Delegate.CreateDelegate(typeof(Func<Player, float>), mrd);
                    }
                    catch
                    {
                        s_getRidingDiscount = null;
                    }
                }
            }

            Type mountedCombatType = coreAssembly.GetType("TameMate.MountedCombat");
            if (mountedCombatType != null)
            {
                s_aimModeField = AccessTools.Field(mountedCombatType, "<AimMode>k__BackingField");
                MethodInfo updateMethod = AccessTools.Method(mountedCombatType, "Update");
                if (updateMethod != null)
                {
                    MethodInfo prefix = AccessTools.Method(typeof(MountedSpecialAttack), nameof(MountedCombat_Update_Prefix));
                    // The prefix's bool return decides whether the original Update runs.
                    harmony.Patch(updateMethod, prefix: new HarmonyMethod(prefix));
                }
            }
        }

        /// <summary>
        /// Clears only the combo and cooldown state and the buffer; Harmony patches, config entries
        /// and reflected members stay in place.
        /// </summary>
        public static void Uninstall()
        {
            s_cachedWeapons.Clear();
            s_lastSpecialAttackTime = 0f;
            s_lastSpecialSlot = 0;
            s_nextSpecialAttackTime = 0f;
        }

        /// <summary>
        /// Returning true lets the original Update run. Only the middle-click path returns false,
        /// which skips it for that frame.
        /// </summary>
        public static bool MountedCombat_Update_Prefix(MonoBehaviour __instance)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return true;

            // No input is handled while inventory, radial menu, chat, console, text input or menu
            // has focus.
            if (InventoryGui.IsVisible() || Hud.InRadial() || (Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible())
            {
                return true;
            }

            Sadle saddle = player.GetDoodadController() as Sadle;
            Character mount = saddle != null ? saddle.GetCharacter() : null;

            // Fallback when the saddle yields no mount: read the instance's private
            // cachedLocalMount field, and discard it if the mount is dead or riderless.
            if (mount == null && __instance != null)
            {
                mount = Traverse.Create(__instance).Field("cachedLocalMount").GetValue<Character>();
                if (mount != null)
                {
                    if (mount.IsDead() || !mount.HaveRider())
                    {
                        mount = null;
                    }
                }
            }

            if (mount == null || mount.IsDead()) return true;

            try
            {
                // Exceptions from the advice engine are swallowed so that input handling
                // continues.
                ContextualAdviceEngine.OnMount(player, mount);
            }
            catch
            {
            }

            Humanoid humanoidMount = mount as Humanoid;
            // A left click only makes sure weapon slot 0 is equipped, then returns true so the
            // original Update handles the click.
            if (Input.GetMouseButtonDown(0))
            {
                if (humanoidMount != null && !mount.InAttack())
                {
                    PopulateMonsterWeapons(humanoidMount, s_cachedWeapons);
                    if (s_cachedWeapons.Count > 0)
                    {
                        ItemDrop.ItemData primary = s_cachedWeapons[0];
                        if (humanoidMount.GetCurrentWeapon() != primary)
                        {
                            humanoidMount.EquipItem(primary, true);
                        }
                    }
                }

                return true;
            }

            // The C key is used while the config entry is unbound.
            KeyCode specialKey = SpecialAttackKey != null ? SpecialAttackKey.Value : KeyCode.C;
            if (Input.GetKeyDown(specialKey))
            {
                ExecuteSpecialAttack(mount, saddle, false);
                return true;
            }

            // The dedicated tertiary key is checked only when it is set to something other than
            // None.
            if (TertiaryAttackKey != null && TertiaryAttackKey.Value != KeyCode.None && Input.GetKeyDown(TertiaryAttackKey.Value))
            {
                ExecuteSpecialAttack(mount, saddle, true);
                return true;
            }

            // Middle click triggers the same attack as the special key but suppresses the original
            // Update.
            if (Input.GetMouseButtonDown(2))
            {
                ExecuteSpecialAttack(mount, saddle, false);
                return false;
            }

            return true;
        }

        public static void ExecuteSpecialAttack(Character mount, Sadle saddle, bool forceTertiary)
        {
            // No new attack starts while one is running, during the 0.6 s cooldown, or for
            // non-humanoid mounts.
            if (mount == null || mount.IsDead() || mount.InAttack()) return;

            Humanoid humanoidMount = mount as Humanoid;
            if (humanoidMount == null) return;

            if (Time.time < s_nextSpecialAttackTime) return;

            PopulateMonsterWeapons(humanoidMount, s_cachedWeapons);
            if (s_cachedWeapons.Count == 0) return;

            int targetSlot = 0;
            bool secondaryMode = false;

            float comboWindow = ComboWindowSeconds != null ? ComboWindowSeconds.Value : 2.5f;

            // Example with three weapons: C at t=10 picks slot 1, C at t=11 (within 2.5 s, last
            // slot 1) picks slot 2, and C at t=12 sees last slot 2 and picks slot 1 again. Alt or
            // forceTertiary goes straight to slot 2.
            if (s_cachedWeapons.Count >= 3)
            {
                if (forceTertiary || Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt))
                {
                    targetSlot = 2;
                }
                else if (Time.time - s_lastSpecialAttackTime <= comboWindow && s_lastSpecialSlot == 1)
                {
                    targetSlot = 2;
                }
                else
                {
                    targetSlot = 1;
                }
            }
            else if (s_cachedWeapons.Count == 2)
            {
                // With exactly two weapons every press uses slot 1, so forceTertiary and Alt are
                // ignored.
                targetSlot = 1;
            }
            else
            {
                // Only one weapon: fallback to secondary attack if supported
                if (s_cachedWeapons[0].HaveSecondaryAttack())
                {
                    targetSlot = 0;
                    secondaryMode = true;
                }
                else
                {
                    targetSlot = 0;
                    secondaryMode = false;
                }
            }

            float stamCost;
            // Slot 2 costs 35, slot 1 or a secondary-mode attack costs 25, and a plain primary
            // attack costs a fixed 15. Example: 25 with a 0.2 discount becomes 20.
            if (targetSlot == 2)
            {
                stamCost = TertiaryAttackStaminaCost != null ? TertiaryAttackStaminaCost.Value : 35f;
            }
            else if (targetSlot == 1 || secondaryMode)
            {
                stamCost = SpecialAttackStaminaCost != null ? SpecialAttackStaminaCost.Value : 25f;
            }
            else
            {
                stamCost = 15f;
            }

            Player player = Player.m_localPlayer;
            if (player != null)
            {
                float discount = GetRidingDiscount(player);
                // The clamp keeps the cost between 0 and its undiscounted value even if the
                // discount delegate returns more than 1 or less than 0.
                stamCost *= Mathf.Clamp01(1f - discount);
            }

            // Without a saddle, stamina is neither checked nor charged.
            if (saddle != null && !SaddleHasStamina(saddle, stamCost))
            {
                if (player != null)
                {
                    player.Message(MessageHud.MessageType.Center, "$msg_nostamina", 0, null);
                }
                return;
            }

            // The mount turns before equipping so the attack starts facing the aimed direction.
            OrientMountDirection(mount);

            ItemDrop.ItemData weapon = s_cachedWeapons[targetSlot];
            if (humanoidMount.GetCurrentWeapon() != weapon)
            {
                humanoidMount.EquipItem(weapon, true);
            }

            // Stamina, combo state and cooldown change only when StartAttack reports success.
            bool success = humanoidMount.StartAttack(null, secondaryMode);
            if (success)
            {
                if (saddle != null)
                {
                    SaddleUseStamina(saddle, stamCost);
                }

                s_lastSpecialSlot = targetSlot;
                s_lastSpecialAttackTime = Time.time;
                s_nextSpecialAttackTime = Time.time + 0.6f;

                ShowAttackFeedback(player, mount, weapon, targetSlot, secondaryMode);
            }
        }

        public static bool SaddleHasStamina(Sadle saddle, float cost)
        {
            // A null saddle always counts as having enough stamina. If the delegate is missing or
            // throws, this compares GetStamina directly.
            if (saddle == null) return true;
            if (s_haveStamina != null)
            {
                try
                {
                    return s_haveStamina(saddle, cost);
                }
                catch
                {
                }
            }
            return saddle.GetStamina() >= cost;
        }

        public static void SaddleUseStamina(Sadle saddle, float cost)
        {
            // Non-positive costs are ignored, and a missing or failing delegate deducts nothing.
            if (saddle == null || cost <= 0f) return;
            if (s_useStamina != null)
            {
                try
                {
                    s_useStamina(saddle, cost);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Fills output in this order: inventory weapons with a primary attack, then a rescan after
        /// GiveDefaultItems, then the unarmed weapon, then the current weapon. Each later step runs
        /// only if output is still empty, and the list can stay empty. Inventory order sets slot
        /// numbering.
        /// </summary>
        private static void PopulateMonsterWeapons(Humanoid humanoid, List<ItemDrop.ItemData> output)
        {
            output.Clear();
            if (humanoid == null) return;

            Inventory inventory = humanoid.GetInventory();
            if (inventory != null)
            {
                List<ItemDrop.ItemData> items = inventory.GetAllItems();
                for (int i = 0; i < items.Count; i++)
                {
                    ItemDrop.ItemData item = items[i];
                    if (item != null && item.IsWeapon() && item.HavePrimaryAttack())
                    {
                        output.Add(item);
                    }
                }
            }

            if (output.Count == 0 && humanoid.m_defaultItems != null && humanoid.m_defaultItems.Length > 0)
            {
                // Gives the mount its default items only when the scan found no usable weapon and
                // the mount defines default items.
                humanoid.GiveDefaultItems();
                if (inventory != null)
                {
                    List<ItemDrop.ItemData> items = inventory.GetAllItems();
                    for (int i = 0; i < items.Count; i++)
                    {
                        ItemDrop.ItemData item = items[i];
                        if (item != null && item.IsWeapon() && item.HavePrimaryAttack())
                        {
                            output.Add(item);
                        }
                    }
                }
            }

            if (output.Count == 0 && humanoid.m_unarmedWeapon != null && humanoid.m_unarmedWeapon.m_itemData != null)
            {
                output.Add(humanoid.m_unarmedWeapon.m_itemData);
            }

            if (output.Count == 0 && humanoid.GetCurrentWeapon() != null)
            {
                output.Add(humanoid.GetCurrentWeapon());
            }
        }

        private static float GetRidingDiscount(Player player)
        {
            if (player == null) return 0f;
            if (s_getRidingDiscount != null)
            {
                try
                {
                    return s_getRidingDiscount(player);
                }
                catch
                {
                }
            }
            // Fallback matching the jump discount: 40% of the Ride skill factor, clamped to 0–1.
            float ridingLevel = player.GetSkillFactor(Skills.SkillType.Ride);
            return Mathf.Clamp01(0.4f * ridingLevel);
        }

        private static void OrientMountDirection(Character mount)
        {
            if (mount == null) return;

            bool aimMode = false;
            if (s_aimModeField != null)
            {
                try
                {
                    // Read with a null target because the field is static; any failure leaves aim
                    // mode off.
                    aimMode = (bool)s_aimModeField.GetValue(null);
                }
                catch
                {
                    aimMode = false;
                }
            }

            // In aim mode the mount faces the camera's forward direction; ground mounts drop the
            // vertical part. A near-zero result, such as a camera looking straight down at a
            // ground mount, leaves the facing unchanged.
            if (aimMode && GameCamera.instance != null)
            {
                Vector3 camFwd = GameCamera.instance.transform.forward;
                if (!mount.IsFlying())
                {
                    camFwd.y = 0f;
                }
                if (camFwd.sqrMagnitude > 0.01f)
                {
                    mount.SetLookDir(camFwd.normalized);
                }
            }
        }

        private static void ShowAttackFeedback(Player player, Character mount, ItemDrop.ItemData weapon, int slot, bool secondaryMode)
        {
            if (player == null || mount == null) return;

            // If the hover name is empty, the object name without "(Clone)" is used instead.
            string monsterName = mount.GetHoverName();
            if (string.IsNullOrEmpty(monsterName))
            {
                monsterName = mount.name.Replace("(Clone)", "").Trim();
            }

            string weaponNameHash = weapon != null && weapon.m_shared != null ? weapon.m_shared.m_name : "";
            string localizedWeaponName = !string.IsNullOrEmpty(weaponNameHash) ? Localization.instance.Localize(weaponNameHash) : "";

            string feedback;
            // If localization produced real text rather than echoing the raw token, the weapon
            // name is shown. Otherwise a generic label by slot is shown, in English when
            // ModLanguage.IsEnglish and in the other language otherwise.
            if (!string.IsNullOrEmpty(localizedWeaponName) && localizedWeaponName != weaponNameHash)
            {
                feedback = $"{monsterName}: {localizedWeaponName}";
            }
            else
            {
                bool isEn = ModLanguage.IsEnglish;
                // Slot 2 maps to III, and slot 1 or secondary mode maps to II; a plain slot-0
                // attack maps to I.
                string attackTypeStr = slot == 2
                    ? (isEn ? "Special Attack III" : "Ataque Especial III")
                    : (slot == 1 || secondaryMode ? (isEn ? "Special Attack II" : "Ataque Especial II") : (isEn ? "Attack I" : "Ataque I"));
                feedback = $"{monsterName} [{attackTypeStr}]";
            }

            player.Message(MessageHud.MessageType.TopLeft, feedback, 0, null);
        }
    }
}
