// Stand-in for the BossAdd mod (bossadd, version 1.2.4), which TameMate Lineages (BossAddAdapter) finds by
// its GUID and version and whose bossadd.cfg it reads. A Bonemass that appears gets the health multiplier
// of the [Bonemass] section; when it dies, its large corpse burst is shown to every peer (a network object)
// and is taken away again after a few seconds with a plain Destroy, which leaves its ZDO behind.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace BossAdd
{
    [BepInPlugin("bossadd", "BossAdd", "1.2.4")]
    public class BossAddPlugin : BaseUnityPlugin
    {
        private ConfigEntry<float> m_bonemassHealth;
        private readonly HashSet<Character> m_seen = new HashSet<Character>();

        private void Awake()
        {
            m_bonemassHealth = Config.Bind("Bonemass", "(Boss Stat) HealthMultiplier", 1.5f, "Bonemass health multiplier.");
        }

        private void Update()
        {
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || Utils.GetPrefabName(c.gameObject) != "Bonemass" || !m_seen.Add(c)) continue;
                c.SetMaxHealth(c.GetMaxHealth() * m_bonemassHealth.Value);
                c.SetHealth(c.GetMaxHealth());
                Character boss = c;
                boss.m_onDeath += () => CorpseBurst(boss.transform.position);
            }
        }

        private static void CorpseBurst(Vector3 position)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("vfx_corpse_destruction_large") : null;
            if (prefab == null) return;
            GameObject burst = Instantiate(prefab, position, Quaternion.identity);
            burst.AddComponent<ZNetView>();
            Destroy(burst, 3f);
        }
    }
}
