/*
 * Forwards Unity's per-frame update, GUI drawing and teardown callbacks to the static
 * EvolutionAscensionEngine. The modal therefore takes input and draws only while this component is
 * enabled, and it is closed whenever the component is disabled or destroyed.
 */
using UnityEngine;

namespace TameMate.Lineages
{
    /// <summary>
    /// MonoBehaviour to host debugging OnGUI evolution previews cleanly.
    /// </summary>
    public sealed class EvolutionPreviewModalComponent : MonoBehaviour
    {
        private void Update()
        {
            EvolutionAscensionEngine.UpdateModalInput();
        }

        private void OnDisable()
        {
            EvolutionAscensionEngine.CloseModal();
        }

        private void OnDestroy()
        {
            EvolutionAscensionEngine.CloseModal();
        }

        private void OnGUI()
        {
            EvolutionAscensionEngine.DrawModalGUI();
        }
    }
}
