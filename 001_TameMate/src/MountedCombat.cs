/*
 * Runs every frame for the local rider: it finds the mount, toggles and applies camera-driven aim,
 * banks ridden distance into creature XP, mastery and player XP, and turns Space and mouse buttons
 * into saddle-stamina-priced jumps, attacks, harvest strikes or foraging. Stamina checks and
 * spends go through reflected saddle methods bound once to delegates. Input is skipped while
 * another mounted-combat system reports the ride, though distance XP is still counted.
 * FindLocalMount and its cache are static and shared with other classes, which use it to resolve
 * the current mount.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using CreatureTier = TameMate.CreatureTier;
namespace TameMate
{
    // Mounted attacks cost configurable saddle stamina and respect cooldowns.
    // Also handles aim mode, mounted jumping and distance-based XP (every 100m ridden).
    internal sealed class MountedCombat : MonoBehaviour
    {
        /// <summary>
        /// Time before which no new mouse action is handled; each successful action sets it from
        /// the configured cooldown or a fixed delay.
        /// </summary>
        private float nextAttack;
        /// <summary>
        /// Vector3.zero marks "no previous sample", so the first frame on a mount adds no distance.
        /// </summary>
        private Vector3 lastPosition = Vector3.zero;
        /// <summary>
        /// Metres ridden and not yet turned into an XP award.
        /// </summary>
        private float distance;
        /// <summary>
        /// Static so other classes can read it; it is cleared whenever there is no mount or an
        /// external ride is active.
        /// </summary>
        internal static bool AimMode { get; private set; }
        /// <summary>
        /// Last resolved mount, reused between throttled scans in FindLocalMount.
        /// </summary>
        private static Character cachedLocalMount;
        private static Tameable cachedMountTameable;
        private static bool cachedIsExternalMount;
        /// <summary>
        /// Earliest time FindLocalMount may run its full character scan again.
        /// </summary>
        private static float nextMountScan;
        /// <summary>
        /// The external ride query is repeated at most every 0.25 s and its answer is reused
        /// between checks.
        /// </summary>
        private static float nextExternalCheck;
        // One reflection lookup for the process, with a safe Invoke fallback.
        private static readonly System.Reflection.MethodInfo HaveStaminaMethod =
            HarmonyLib.AccessTools.Method(typeof(Sadle), "HaveStamina", new System.Type[] { typeof(float) });
        /// <summary>
        /// Either method may be missing; HasStamina then treats stamina as available and
        /// SpendStamina does nothing.
        /// </summary>
        private static readonly System.Reflection.MethodInfo UseStaminaMethod =
            HarmonyLib.AccessTools.Method(typeof(Sadle), "UseStamina", new System.Type[] { typeof(float) });
        /// <summary>
        /// An open-instance delegate: the Sadle argument becomes the instance, so calls avoid
        /// reflection Invoke and boxing.
        /// </summary>
        private static readonly System.Func<Sadle, float, bool> HaveStaminaFast = HaveStaminaMethod == null ? null :
            (System.Func<Sadle, float, bool>)System.Delegate.CreateDelegate(typeof(System.Func<Sadle, float, bool>), HaveStaminaMethod);
        private static readonly System.Action<Sadle, float> UseStaminaFast = UseStaminaMethod == null ? null :
            (System.Action<Sadle, float>)System.Delegate.CreateDelegate(typeof(System.Action<Sadle, float>), UseStaminaMethod);

        private void Update()
        {
            if (!Player.m_localPlayer || InventoryGui.IsVisible() || Hud.InRadial() || CommandWheel.IsOpen)
            {
                return;
            }

            Character mount = FindLocalMount();
            if (!mount) { distance = 0f; lastPosition = Vector3.zero; AimMode = false; return; }

            // Alt mount (combat controls) owns aim, camera and combat input — companion must not fight it.
            if (Time.time >= nextExternalCheck)
            {
                nextExternalCheck = Time.time + 0.25f;
                cachedIsExternalMount = ExternalMountBridge.IsMounted(mount);
            }

            bool externalMount = cachedIsExternalMount;
            if (externalMount) { AimMode = false; }

            if (!externalMount && Input.GetKeyDown(TameMateConfig.AimToggleKey.Value))
            {
                AimMode = !AimMode;
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, AimMode
                    ? "TameMate: apuntado de montura activado"
                    : "TameMate: apuntado de montura desactivado");
            }
            // Aim Mount Look
            if (AimMode && GameCamera.instance)
            {
                // Outside flight the camera's pitch is dropped so the mount only turns
                // horizontally; a near-vertical view gives a too-short vector and is ignored.
                Vector3 camDir = GameCamera.instance.transform.forward;
                if (!mount.IsFlying()) camDir.y = 0f;
                if (camDir.sqrMagnitude > 0.01f)
                {
                    mount.SetLookDir(camDir.normalized, 0.2f);
                }
            }

            // Track distance for mastery
            distance += Vector3.Distance(lastPosition == Vector3.zero ? mount.transform.position : lastPosition, mount.transform.position);
            // One award per frame at most, with the remainder kept; for example, 95 m plus a 12 m
            // step gives 107, which pays once and leaves 7.
            lastPosition = mount.transform.position;
            if (distance >= 100f)
            {
                distance -= 100f;
                CompanionState.AddXp(mount, 8);
                SkillsEngine.RaisePackMastery(Player.m_localPlayer, 0.5f);
                EpicMMOBridge.AwardPlayerExp(25); // Bridge EpicMMO Integration Hook for distance
            }

            if (externalMount) { return; }

            // Cache the Tameable (which carries the saddle reference) per mounted Character
            // and revalidate just enough to catch a mount switch.
            if (!cachedMountTameable || cachedMountTameable.gameObject != mount.gameObject)
            {
                // Re-fetched only when the cached component is gone or belongs to another object.
                cachedMountTameable = mount.GetComponent<Tameable>();
            }
            Sadle saddle = cachedMountTameable ? cachedMountTameable.m_saddle : null;

            // With Lineages loaded its MountedJumpPriority owns Space, so the jump is made and paid once.
            if (TameMateConfig.MountedJump.Value && !BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("solrerex.tamemate.lineages") && !mount.IsFlying() && Input.GetKeyDown(KeyCode.Space) && saddle && mount.IsOnGround())
            {
                // Riding stamina discount
                float jCost = TameMateConfig.JumpStaminaCost.Value;
                // The discount is clamped so the multiplier stays in 0..1; for example, cost 10
                // with discount 0.25 gives 7.5, and a discount of 1 or more makes the jump free.
                float discount = SkillsEngine.GetRidingStaminaDiscount(Player.m_localPlayer);
                jCost *= Mathf.Clamp01(1f - discount);
                if (HasStamina(saddle, jCost))
                {
                    mount.Jump(applyForce: true);
                    SpendStamina(saddle, jCost);
                }
            }

            // The cooldown gates only the mouse actions below, not aim, distance XP or jumping.
            if (Time.time < nextAttack) { return; }

            // The else-if chains handle at most one button per frame, with left taking precedence
            // over the others.
            if (CompanionEquipment.IsHumanoid(mount))
            {
                if (Input.GetMouseButtonDown(0)) { TryHumanoidAttack(mount, saddle); }
                else if (Input.GetMouseButtonDown(1)) { TryHumanoidForage(mount, saddle); }
                else if (Input.GetMouseButtonDown(2))
                {
                    // Middle click triggers the creature's secondary attack for both kinds of
                    // mount.
                    TryAttack(mount, saddle, true, TameMateConfig.SecondaryAttackStaminaCost.Value);
                }
            }
            else
            {
                if (Input.GetMouseButtonDown(0)) { TryAttack(mount, saddle, false, TameMateConfig.PrimaryAttackStaminaCost.Value); }
                else if (Input.GetMouseButtonDown(2))
                {
                    TryAttack(mount, saddle, true, TameMateConfig.SecondaryAttackStaminaCost.Value);
                }
                else if (Input.GetMouseButtonDown(1))
                {
                    // Right-click harvest-strike: starts a secondary attack and deals
                    // Pickaxe + Chop + Blunt damage to rocks, trees, logs and stumps in front of the mount.
                    TryHarvestStrike(mount, saddle, TameMateConfig.SecondaryAttackStaminaCost.Value);
                }
            }
        }

        /// <summary>
        /// Shared by every caller and reused across calls to avoid per-call allocation; entries are
        /// nulled after reading.
        /// </summary>
        private static readonly Collider[] s_harvestColliders = new Collider[64];

        private static readonly Collider[] s_forageColliders = new Collider[64];

        /// <summary>
        /// Unlike TryAttack, a missing saddle does not block this attack; it only skips the stamina
        /// check and spend.
        /// </summary>
        private void TryHumanoidAttack(Character mount, Sadle saddle)
        {
            float staminaCost = TameMateConfig.PrimaryAttackStaminaCost.Value;
            float discount = SkillsEngine.GetRidingStaminaDiscount(Player.m_localPlayer);
            staminaCost *= Mathf.Clamp01(1f - discount);
            if (saddle && !HasStamina(saddle, staminaCost)) { return; }

            if (AimMode && GameCamera.instance)
            {
                Vector3 camDir = GameCamera.instance.transform.forward;
                if (!mount.IsFlying()) camDir.y = 0f;
                if (camDir.sqrMagnitude > 0.01f)
                {
                    mount.SetLookDir(camDir.normalized, 1f);
                }
            }

            // Stamina and cooldown are charged only when the attack actually starts.
            if (!mount.StartAttack(null, false)) { return; }
            if (saddle) { SpendStamina(saddle, staminaCost); }
            nextAttack = Time.time + TameMateConfig.MountedAttackCooldown.Value;

            // With an equipped tool the attack also strikes harvestable nodes in front.
            if (CompanionEquipment.HasEquippedTool(mount, out _, out _, out _))
            {
                ExecuteMiningAndChop(mount);
            }
        }

        // Humanoid companions forage instead: first whatever the camera centre is aiming at,
        // then nearby pickables, pickable items and item drops in front of the mount (up to 8).
        private void TryHumanoidForage(Character mount, Sadle saddle)
        {
            // Foraging costs no saddle stamina, and the saddle argument is not used.
            Player player = Player.m_localPlayer;
            if (!player || !mount) { return; }

            // The camera's horizontal direction takes priority over the mount's facing; a camera
            // looking almost straight down falls back to the mount's forward.
            Vector3 dir = mount.transform.forward;
            if (GameCamera.instance)
            {
                dir = GameCamera.instance.transform.forward;
                dir.y = 0f;
                if (dir.sqrMagnitude < 0.01f) { dir = mount.transform.forward; }
                dir.Normalize();
            }
            float radius = mount.GetRadius();
            // The sphere centre sits beyond the mount's radius in the chosen direction, at the
            // mount's height plus 0.6.
            Vector3 center = mount.transform.position + dir * (radius + 1.8f);
            center.y = mount.transform.position.y + 0.6f;
            // For example, radius 1 gives range 3.8 and radius 2 gives 4.5.
            float range = Mathf.Max(3.8f, radius + 2.5f);

            int mask = ~0;
            // Fixed 64-slot buffer; hits beyond it are ignored.
            int count = UnityEngine.Physics.OverlapSphereNonAlloc(
                center, range, s_forageColliders, mask, QueryTriggerInteraction.Collide);
            // hoverName ends up as the last item handled, so the message names only that one.
            int hits = 0; string hoverName = string.Empty;

            // Aimed target first, via a ray through the centre of the viewport.
            if (Camera.main != null && Physics.Raycast(Camera.main.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f)),
                    out RaycastHit aimedHit, 8f, ~0,
                    QueryTriggerInteraction.Collide))
            {
                // The aimed target is handled before the sphere scan and counts toward the cap of
                // eight.
                Pickable aimedPickable = aimedHit.collider.GetComponentInParent<Pickable>();
                if (aimedPickable != null && aimedPickable.CanBePicked())
                {
                    hoverName = aimedPickable.GetHoverName();
                    // Interact returns true only on an actual pick.
                    if (aimedPickable.Interact(player, false, false)) { hits++; }
                }

                PickableItem aimedItem = aimedHit.collider.GetComponentInParent<PickableItem>();
                if (aimedItem != null)
                {
                    hoverName = aimedItem.GetHoverName();
                    if (aimedItem.Interact(player, false, false)) { hits++; }
                }
            }

            // A Pickable that cannot be picked falls through to the PickableItem and ItemDrop
            // checks on the same collider.
            for (int i = 0; i < count && hits < 8; i++)
            {
                // Each slot is nulled as it is read so the shared buffer holds no object
                // references past this call.
                Collider col = s_forageColliders[i]; s_forageColliders[i] = null;
                if (!col) continue;

                Pickable p = col.GetComponentInParent<Pickable>();
                if (p != null && p.CanBePicked())
                {
                    hoverName = p.GetHoverName();
                    if (p.Interact(player, false, false)) { hits++; }
                }
                else
                {
                    PickableItem pi = col.GetComponentInParent<PickableItem>();
                    if (pi != null)
                    {
                        hoverName = pi.GetHoverName();
                        if (pi.Interact(player, false, false)) { hits++; }
                        continue;
                    }

                    // A loose drop is collected through the player's own pickup rather than
                    // through an interaction.
                    ItemDrop id = col.GetComponentInParent<ItemDrop>();
                    if (id != null && id.CanPickup(true) && id.m_itemData != null)
                    {
                        hoverName = id.m_itemData.m_shared.m_name;
                        if (player.Pickup(id.gameObject, false, true)) { hits++; }
                    }
                }
            }
            // Clears up to eight slots past the returned count.
            for (int i = count; i < s_forageColliders.Length && i < count + 8; i++)
            {
                s_forageColliders[i] = null;
            }

            // Follow up with the mounted loot collector.
            if (hits > 0)
            {
                // The short 0.3 s cooldown is set only when at least one thing was gathered, so an
                // empty click can be repeated at once.
                MountedLootCollector.CollectNow(mount, player);
                if (!string.IsNullOrEmpty(hoverName))
                {
                    string localized = Localization.instance != null ? Localization.instance.Localize(hoverName) : hoverName;
                    RoutineNotificationPolicy.MessageExceptRoutineTopLeft(player,
                        MessageHud.MessageType.TopLeft, $"Recolectado: {localized} (x{hits})", 0, null, false);
                }
                nextAttack = Time.time + 0.3f;
            }
        }

        private void TryHarvestStrike(Character mount, Sadle saddle, float staminaCost)
        {
            float discount = SkillsEngine.GetRidingStaminaDiscount(Player.m_localPlayer);
            staminaCost *= Mathf.Clamp01(1f - discount);
            if (saddle && !HasStamina(saddle, staminaCost)) { return; }

            if (AimMode && GameCamera.instance)
            {
                Vector3 camDir = GameCamera.instance.transform.forward;
                if (!mount.IsFlying()) camDir.y = 0f;
                if (camDir.sqrMagnitude > 0.01f)
                {
                    mount.SetLookDir(camDir.normalized, 1f);
                }
            }

            // The result is not checked, so stamina, cooldown and the strike all apply even if the
            // attack did not start.
            mount.StartAttack(null, true); // Secondary attack
            if (saddle) { SpendStamina(saddle, staminaCost); }
            // The cooldown is at least 0.8 s here, whatever the configured value.
            nextAttack = Time.time + Mathf.Max(0.8f, TameMateConfig.MountedAttackCooldown.Value);

            // Harvest damage is applied directly and does not wait for the attack animation.
            ExecuteMiningAndChop(mount);
        }

        /// <summary>
        /// Scans a sphere in front of the mount and applies direct damage (Pickaxe/Chop/Blunt)
        /// to MineRock5, MineRock, Destructible, TreeBase, TreeLog and stump WearNTear objects.
        /// </summary>
        private static void ExecuteMiningAndChop(Character mount)
        {
            // Damage depends on the mount's tier and size, plus any equipped tool; one HitData is
            // built and sent to each target in turn.
            if (!mount) return;

            // The horizontal camera direction, not the mount's facing, decides where the strike
            // lands.
            Vector3 facing = mount.transform.forward;
            if (GameCamera.instance)
            {
                facing = GameCamera.instance.transform.forward;
                facing.y = 0f;
                if (facing.sqrMagnitude < 0.01f) facing = mount.transform.forward;
                facing.Normalize();
            }

            float radius = mount.GetRadius();
            float mountHeight = mount.GetHeight();

            // Origin: directly in front of mount's blade/chest level
            Vector3 center = mount.transform.position + facing * (radius + 1.6f) + Vector3.up * 0.8f;
            // For example, radius 2 gives range 3.0, and anything up to radius 1.87 keeps 2.8.
            float range = Mathf.Max(2.8f, radius * 1.5f);

            // --- Tier & size scaling ---
            CreatureTier tier = SupremeTierEngine.GetTier(mount);
            // Each tier step adds 20% over the enum value 1; for example, value 3 gives 1.4.
            float tierMultiplier = 1.0f + ((int)tier - 1) * 0.20f;

            // These values apply when the mount is below 1.2 in height and below the radius
            // thresholds; toolTier 0 then limits what the hit can break.
            float finalPickaxe = 35f * tierMultiplier;
            float finalChop = 40f * tierMultiplier;
            float finalBlunt = 40f * tierMultiplier;
            int toolTier = 0;

            // Height or radius alone can lift the class; for example, height 2.5 with radius 1 is
            // tier 2, so at multiplier 1.2 pickaxe becomes 78.
            if (mountHeight >= 4.0f || radius >= 2.2f)
            {
                finalPickaxe = 90f * tierMultiplier;
                finalChop = 120f * tierMultiplier;
                finalBlunt = 110f * tierMultiplier;
                toolTier = 3;
            }
            else if (mountHeight >= 2.0f || radius >= 1.5f)
            {
                finalPickaxe = 65f * tierMultiplier;
                finalChop = 85f * tierMultiplier;
                finalBlunt = 75f * tierMultiplier;
                toolTier = 2;
            }
            else if (mountHeight >= 1.2f)
            {
                finalPickaxe = 45f * tierMultiplier;
                finalChop = 50f * tierMultiplier;
                finalBlunt = 50f * tierMultiplier;
                toolTier = 1;
            }

            // Add equipped tool bonuses on top of the scaled values
            if (CompanionEquipment.HasEquippedTool(mount, out int eqToolTier, out float eqToolDamage, out float eqToolHarvest))
            {
                // The tool's damage raises pickaxe and its harvest value raises chop, each scaled
                // by 1.3; blunt damage is unchanged.
                finalPickaxe += eqToolDamage * 1.3f;
                finalChop += eqToolHarvest * 1.3f;
                // The equipped tool can only raise toolTier, never lower it.
                toolTier = Mathf.Max(toolTier, eqToolTier);
            }

            HitData hit = new HitData();
            hit.m_damage.m_pickaxe = finalPickaxe;
            hit.m_damage.m_chop = finalChop;
            hit.m_damage.m_blunt = finalBlunt;
            hit.m_toolTier = (short)toolTier;
            hit.m_point = center;
            hit.m_dir = facing;
            // Damage is attributed to the local player, or to no one if there is none.
            hit.m_attacker = Player.m_localPlayer ? Player.m_localPlayer.GetZDOID() : ZDOID.None;

            // Reuse a fixed-capacity collider buffer (64 results).
            int mask = ~0;
            int count = UnityEngine.Physics.OverlapSphereNonAlloc(
                center, range, s_harvestColliders, mask, QueryTriggerInteraction.Collide);
            int hitsCount = 0;

            // At most eight targets take damage per strike; colliders on characters, including the
            // mount itself, are skipped.
            for (int i = 0; i < count && hitsCount < 8; i++)
            {
                Collider col = s_harvestColliders[i]; s_harvestColliders[i] = null;
                if (!col) continue;
                // Set before the type checks, so the collider is already on the hit for whichever
                // handler matches.
                hit.m_hitCollider = col;

                // Ignore self/other characters
                if (col.GetComponentInParent<Character>()) continue;

                // Process Mineable Rocks
                MineRock5 rock5 = col.GetComponentInParent<MineRock5>();
                // Checks run in this order and the first component type found wins, so an object
                // that has several types is damaged only once.
                if (rock5)
                {
                    hit.m_point = col.ClosestPoint(center);
                    rock5.Damage(hit);
                    hitsCount++;
                    continue;
                }

                // Process Mineable Rocks (Legacy)
                MineRock rock4 = col.GetComponentInParent<MineRock>();
                if (rock4)
                {
                    hit.m_point = col.ClosestPoint(center);
                    rock4.Damage(hit);
                    hitsCount++;
                    continue;
                }

                // Process generic Destructibles
                Destructible destructible = col.GetComponentInParent<Destructible>();
                if (destructible)
                {
                    hit.m_point = col.ClosestPoint(center);
                    destructible.Damage(hit);
                    hitsCount++;
                    continue;
                }

                // Process Trees and Tree Logs
                TreeBase tree = col.GetComponentInParent<TreeBase>();
                if (tree)
                {
                    hit.m_point = col.ClosestPoint(center);
                    tree.Damage(hit);
                    hitsCount++;
                    continue;
                }

                TreeLog log = col.GetComponentInParent<TreeLog>();
                if (log)
                {
                    hit.m_point = col.ClosestPoint(center);
                    log.Damage(hit);
                    hitsCount++;
                    continue;
                }

                // Process Tree Stumps (via WearNTear), only objects whose name marks them as stumps.
                WearNTear stump = col.GetComponentInParent<WearNTear>();
                // Only a structure whose collider object name contains one of the two markers is
                // hit; other building pieces are left alone.
                if (stump)
                {
                    string goName = col.gameObject.name;
                    if (goName.Contains("Stump") || goName.Contains("stubbe"))
                    {
                        hit.m_point = col.ClosestPoint(center);
                        stump.Damage(hit);
                        hitsCount++;
                    }
                }
            }
            for (int i = count; i < s_harvestColliders.Length && i < count + 8; i++)
            {
                s_harvestColliders[i] = null;
            }

            // Camera shake feedback
            if (hitsCount > 0 && GameCamera.instance != null)
            {
                // Shake is added only when at least one object took damage.
                GameCamera.instance.AddShake(center, 3.5f, 0.2f, false);
            }
        }

        /// <summary>
        /// Animal-style attack: it needs a saddle with enough discounted stamina, and is paid only
        /// once the attack starts.
        /// </summary>
        private void TryAttack(Character mount, Sadle saddle, bool secondary, float staminaCost)
        {
            // Riding stamina discount
            float discount = SkillsEngine.GetRidingStaminaDiscount(Player.m_localPlayer);
            staminaCost *= Mathf.Clamp01(1f - discount);
            if (!saddle || !HasStamina(saddle, staminaCost)) { return; }

            if (AimMode && GameCamera.instance)
            {
                Vector3 camDir = GameCamera.instance.transform.forward;
                if (!mount.IsFlying()) camDir.y = 0f;
                if (camDir.sqrMagnitude > 0.01f)
                {
                    mount.SetLookDir(camDir.normalized, 1f);
                }
            }

            if (!mount.StartAttack(null, secondary)) { return; }
            SpendStamina(saddle, staminaCost);
            // The cooldown starts only after a successful start, so a failed attempt can be
            // retried on the next click.
            nextAttack = Time.time + TameMateConfig.MountedAttackCooldown.Value;
        }

        private static bool HasStamina(Sadle saddle, float amount)
        {
            // A zero or negative cost (for example, after a full discount) always passes and never
            // touches the saddle.
            if (amount <= 0f) { return true; }
            if (HaveStaminaFast != null) return HaveStaminaFast(saddle, amount);
            // With neither a delegate nor a method, stamina is treated as available.
            return HaveStaminaMethod == null || (bool)HaveStaminaMethod.Invoke(saddle, new object[] { amount });
        }

        private static void SpendStamina(Sadle saddle, float amount)
        {
            if (amount <= 0f) { return; }
            if (UseStaminaFast != null) { UseStaminaFast(saddle, amount); return; }
            if (UseStaminaMethod != null) { UseStaminaMethod.Invoke(saddle, new object[] { amount }); }
        }

        // The rider's active mount is read from the Player's doodad controller first.
        internal static Character GetActiveMountForPlayer(Player player)
        {
            if (!player) { return null; }
            // The saddle the player is currently controlling names the mount directly.
            Sadle saddle = player.GetDoodadController() as Sadle;
            if (saddle != null)
            {
                Character mount = saddle.GetCharacter();
                // A dead mount is ignored here; for a non-local player that is then the end of the
                // search and null comes back.
                if (mount != null && !mount.IsDead()) { return mount; }
            }
            // Local fallback keeps the single-player path working if the doodad
            // controller has not synced yet.
            return player == Player.m_localPlayer ? FindLocalMount() : null;
        }

        /// <summary>
        /// Resolves in order: saddle controller, then the cached mount while it is still ridden,
        /// then a throttled scan near the player; when the player is not riding (per the game or
        /// the external bridge) the cache is cleared.
        /// </summary>
        internal static Character FindLocalMount()
        {
            Player player = Player.m_localPlayer;
            if (!player)
            {
                cachedLocalMount = null;
                cachedMountTameable = null;
                return null;
            }

            // The doodad controller is authoritative when present.
            Sadle controller = player.GetDoodadController() as Sadle;
            Vector3 currentControllerPos;
            if (controller != null)
            {
                Character controlled = controller.GetCharacter();
                if (controlled != null && !controlled.IsDead())
                {
                    // The cache is refreshed from the controller so later calls without a
                    // controller still see this mount.
                    cachedLocalMount = controlled;
                    return cachedLocalMount;
                }
            }

            // Keep the cached mount while it still carries a rider.
            if (cachedLocalMount && !cachedLocalMount.IsDead() && (cachedLocalMount.HaveRider() || ExternalMountBridge.IsMounted(cachedLocalMount)))
            {
                return cachedLocalMount;
            }
            if (!player.IsRiding() && !ExternalMountBridge.HasActiveRide()) { cachedLocalMount = null; return null; }

            // Between scans the previous result is returned, which may be null, so a mount found
            // late can take up to 0.5 s to appear.
            if (Time.time < nextMountScan) { return cachedLocalMount; }
            nextMountScan = Time.time + 0.5f;

            // Cleared first, so a scan that finds nothing leaves null.
            cachedLocalMount = null;
            currentControllerPos = player.transform.position;
            foreach (Character character in Character.GetAllCharacters())
            {
                // Only accept creatures that actually carry a rider right now — never fall back to a stray tamed follower.
                if (!character || !character.IsTamed() || (!character.HaveRider() && !ExternalMountBridge.IsMounted(character))) { continue; }
                // Only characters closer than 12 m to the player qualify; the comparison uses
                // squared distance, 144.
                if (Vector3.SqrMagnitude(character.transform.position - currentControllerPos) >= 12f * 12f) { continue; }
                // The first qualifying character in list order is taken.
                cachedLocalMount = character;
                break;
            }
            return cachedLocalMount;
        }
    }
}
