// Stand-in for the game's Procreation (tamed creatures near a partner make offspring) and Growup
// (an offspring turns into the adult after its grow time).
using System;
using UnityEngine;

public class Procreation : MonoBehaviour
{
    public float m_updateInterval = 10f;
    public float m_totalCheckRange = 10f;
    public int m_maxCreatures = 4;
    public float m_partnerCheckRange = 3f;
    public float m_pregnancyChance = 0.5f;
    public float m_pregnancyDuration = 10f;
    public int m_requiredLovePoints = 4;
    public GameObject m_offspring;
    public int m_minOffspringLevel;
    public float m_spawnOffset = 2f;
    public EffectList m_birthEffects = new EffectList();
    public EffectList m_loveEffects = new EffectList();

    private GameObject m_myPrefab;
    private GameObject m_offspringPrefab;
    private ZNetView m_nview;
    private BaseAI m_baseAI;
    private Character m_character;
    private Tameable m_tameable;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_baseAI = GetComponent<BaseAI>();
        m_character = GetComponent<Character>();
        m_tameable = GetComponent<Tameable>();
        InvokeRepeating("Procreate", UnityEngine.Random.Range(m_updateInterval, m_updateInterval + m_updateInterval * 0.5f), m_updateInterval);
    }

    private void Procreate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_character == null || !m_character.IsTamed()) return;
        if (m_offspringPrefab == null)
        {
            string prefabName = Utils.GetPrefabName(m_offspring);
            m_offspringPrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if (m_offspringPrefab == null) m_offspringPrefab = m_offspring;
            m_myPrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(gameObject)) : null;
        }
        if (IsPregnant())
        {
            if (IsDue())
            {
                ResetPregnancy();
                if (m_offspringPrefab == null) return;
                GameObject child = UnityEngine.Object.Instantiate(m_offspringPrefab, transform.position - transform.forward * m_spawnOffset, Quaternion.LookRotation(-transform.forward, Vector3.up));
                var childChar = child.GetComponent<Character>();
                if (childChar != null)
                {
                    childChar.SetTamed(m_character.IsTamed());
                    childChar.SetLevel(Mathf.Max(m_minOffspringLevel, m_character.GetLevel()));
                }
                m_birthEffects.Create(child.transform.position, Quaternion.identity);
            }
            return;
        }
        if (m_tameable != null && m_tameable.IsHungry()) return;
        if (m_baseAI != null && m_baseAI.IsAlerted()) return;
        string myName = Utils.GetPrefabName(gameObject);
        string childName = Utils.GetPrefabName(m_offspring);
        int total = 0;
        bool partner = false;
        foreach (var c in Character.GetAllCharacters())
        {
            if (c == null || c == m_character) continue;
            string n = Utils.GetPrefabName(c.gameObject);
            float d = Vector3.Distance(c.transform.position, transform.position);
            if ((n == myName || n == childName) && d <= m_totalCheckRange) total++;
            if (n == myName && d <= m_partnerCheckRange) partner = true;
        }
        if (total >= m_maxCreatures || !partner) return;
        if (UnityEngine.Random.value > m_pregnancyChance) return;
        int love = m_nview.GetZDO().GetInt(ZDOVars.s_lovePoints, 0) + 1;
        m_nview.GetZDO().Set(ZDOVars.s_lovePoints, love);
        m_loveEffects.Create(transform.position, Quaternion.identity);
        if (love >= m_requiredLovePoints)
        {
            m_nview.GetZDO().Set(ZDOVars.s_lovePoints, 0);
            MakePregnant();
        }
    }

    private void MakePregnant() => m_nview.GetZDO().Set(ZDOVars.s_pregnant, ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 1L);
    private void ResetPregnancy() => m_nview.GetZDO().Set(ZDOVars.s_pregnant, 0L);
    public bool IsPregnant() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetLong(ZDOVars.s_pregnant, 0L) != 0L;

    private bool IsDue()
    {
        long start = m_nview.GetZDO().GetLong(ZDOVars.s_pregnant, 0L);
        if (start == 0L || ZNet.instance == null) return false;
        return (ZNet.instance.GetTime() - new DateTime(start)).TotalSeconds > m_pregnancyDuration;
    }
}

public class Growup : MonoBehaviour
{
    public float m_growTime = 60f;
    public bool m_inheritTame = true;
    public GameObject m_grownPrefab;

    private BaseAI m_baseAI;
    private ZNetView m_nview;
    /// <summary>
    /// m_age counts only the seconds this component has run since it was loaded, so it starts again
    /// from zero after every reload. The game's Growup instead measures the time since the creature
    /// spawned, which carries over between loads.
    /// </summary>
    private float m_age;

    private void Start()
    {
        m_baseAI = GetComponent<BaseAI>();
        m_nview = GetComponent<ZNetView>();
        InvokeRepeating("GrowUpdate", UnityEngine.Random.Range(10f, 15f), 10f);
    }

    private void Update() => m_age += Time.deltaTime;

    private void GrowUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_grownPrefab == null) return;
        if (m_age < m_growTime) return;
        var me = GetComponent<Character>();
        GameObject adult = UnityEngine.Object.Instantiate(m_grownPrefab, transform.position, transform.rotation);
        var grown = adult.GetComponent<Character>();
        if (grown != null && me != null)
        {
            if (m_inheritTame) grown.SetTamed(me.IsTamed());
            grown.SetLevel(me.GetLevel());
        }
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject); else UnityEngine.Object.Destroy(gameObject);
    }
}
