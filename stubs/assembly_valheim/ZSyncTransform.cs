// Stand-in for the game's ZSyncTransform: the owner of a moving object writes its position and
// rotation to the object's ZDO every frame, so what other peers (and saves) see follows the object.
using UnityEngine;

public class ZSyncTransform : MonoBehaviour
{
    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    private void LateUpdate()
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.SetPosition(transform.position);
        zdo.SetRotation(transform.rotation);
    }
}
