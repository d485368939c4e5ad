using UnityEngine;

namespace TameMate.Lineages
{
    /// <summary>
    /// Seguimiento temporal del arquetipo de un jugador con inercia e histéresis.
    /// Evita saltos rápidos de rol cuando el jugador solo usa temporalmente un arma distinta
    /// (ej. cambiar espada por lanza por 1 minuto) o por simple recolección de materiales.
    /// </summary>
    public sealed class RpgPlayerArchetypeTracker
    {
        public RpgArchetypeId ActiveArchetype { get; private set; }
        public RpgArchetypeId CandidateArchetype { get; private set; }
        public RpgHybridIdentityId ActiveHybridIdentity { get; private set; }
        public RpgHybridIdentityId CandidateHybridIdentity { get; private set; }
        public RpgArchetypeId ActiveSecondaryArchetype { get; private set; }
        public float CandidateElapsedSeconds { get; private set; }
        public ArchetypeClassificationResult LastClassification { get; private set; }
        public bool IsLockedToUtilityTool { get; private set; }
        public string TrackedPlayerName { get; private set; }

        /// <summary>
        /// Tiempo en segundos que un candidato debe dominar el perfil para reemplazar al arquetipo activo.
        /// </summary>
        public float HysteresisWindowSeconds = 5.0f;

        /// <summary>
        /// Margen de diferencia de afinidad requerido entre el candidato y el activo (evita empates sucios).
        /// </summary>
        public float DominanceMarginThreshold = 0.08f;

        public RpgPlayerArchetypeTracker(float hysteresisSeconds = 5.0f)
        {
            // The window is never shorter than 1 second.
            HysteresisWindowSeconds = Mathf.Max(1f, hysteresisSeconds);
            // This resolves to Reset(string) with a null name.
            Reset(null);
        }

        /// <summary>
        /// Restablece el seguimiento para un nuevo jugador o contexto vacío.
        /// </summary>
        public void Reset(string newPlayerName = null)
        {
            TrackedPlayerName = newPlayerName;
            ActiveArchetype = RpgArchetypeId.Neutral;
            CandidateArchetype = RpgArchetypeId.Neutral;
            ActiveHybridIdentity = RpgHybridIdentityId.None;
            CandidateHybridIdentity = RpgHybridIdentityId.None;
            ActiveSecondaryArchetype = RpgArchetypeId.Neutral;
            CandidateElapsedSeconds = 0f;
            LastClassification = new ArchetypeClassificationResult();
            IsLockedToUtilityTool = false;
        }

        /// <summary>
        /// Evalúa un nuevo snapshot aplicando inercia o forzando transición si cambia el jugador.
        /// </summary>
        public RpgArchetypeId Evaluate(RpgPlayerCapabilitySnapshot snapshot, float deltaTime)
        {
            if (snapshot == null)
            {
                return ActiveArchetype;
            }

            // Control de cambio de usuario
            if (!string.IsNullOrEmpty(snapshot.PlayerName) && snapshot.PlayerName != TrackedPlayerName)
            {
                // A different non-empty name wipes all state and adopts the new player, while
                // snapshots without a name never trigger a reset.
                Reset(snapshot.PlayerName);
            }

            // Protección de utilidad: con herramientas se congela la evaluación de combate
            if (snapshot.ActiveWeaponCategory == RpgWeaponCategory.UtilityTool)
            {
                // Tool use freezes the role, clears the challenger timer and skips classification,
                // so LastClassification keeps the previous result.
                IsLockedToUtilityTool = true;
                CandidateElapsedSeconds = 0f;
                return ActiveArchetype;
            }

            IsLockedToUtilityTool = false;

            ArchetypeClassificationResult result = RpgArchetypeEngine.Classify(snapshot);
            LastClassification = result;

            RpgArchetypeId newCandidate = result.PrimaryArchetype;
            RpgHybridIdentityId newHybridId = result.HybridIdentity;

            // Arranque del Seguimiento
            if (ActiveArchetype == RpgArchetypeId.Neutral)
            {
                // From Neutral, the first non-neutral result is adopted at once, without any
                // hysteresis.
                if (newCandidate != RpgArchetypeId.Neutral)
                {
                    ActiveArchetype = newCandidate;
                    CandidateArchetype = newCandidate;
                    ActiveHybridIdentity = newHybridId;
                    CandidateHybridIdentity = newHybridId;
                    ActiveSecondaryArchetype = result.SecondaryArchetype;
                    CandidateElapsedSeconds = 0f;
                }

                return ActiveArchetype;
            }

            // Mismo arquetipo e identidad híbrida: reforzar inercia activa
            if (newCandidate == ActiveArchetype && newHybridId == ActiveHybridIdentity)
            {
                CandidateArchetype = ActiveArchetype;
                CandidateHybridIdentity = ActiveHybridIdentity;
                ActiveSecondaryArchetype = result.SecondaryArchetype;
                CandidateElapsedSeconds = 0f;
                return ActiveArchetype;
            }

            // Evaluar fuerza del posible candidato alternativo
            float activeAffinity = result.GetAffinity(ActiveArchetype);
            float candidateAffinity = result.GetAffinity(newCandidate);

            // Hybrid candidates and changes of hybrid identity bypass this margin test. When none
            // of the three conditions holds, the challenger's time drains at half the rate of
            // deltaTime.
            bool candidateDominatesByMargin = candidateAffinity > activeAffinity + DominanceMarginThreshold;
            bool candidateIsHybrid = newCandidate == RpgArchetypeId.Hybrid;
            bool hybridShift = newHybridId != ActiveHybridIdentity;

            if (candidateDominatesByMargin || candidateIsHybrid || hybridShift)
            {
                // ¿Es el mismo desafiador de la última evaluación?
                if (newCandidate == CandidateArchetype && newHybridId == CandidateHybridIdentity)
                {
                    // Time builds only while the same challenger returns on consecutive
                    // evaluations. With 1-second steps and a 5-second window, the switch happens
                    // on the fifth evaluation.
                    CandidateElapsedSeconds += deltaTime;

                    // Si el desafiante ha acumulado el tiempo de histéresis completo, realizar la transición
                    if (CandidateElapsedSeconds >= HysteresisWindowSeconds)
                    {
                        ActiveArchetype = CandidateArchetype;
                        ActiveHybridIdentity = CandidateHybridIdentity;
                        ActiveSecondaryArchetype = result.SecondaryArchetype;
                        CandidateElapsedSeconds = 0f;
                    }
                }
                else
                {
                    // Nuevo desafiante, reiniciar cronómetro
                    CandidateArchetype = newCandidate;
                    CandidateHybridIdentity = newHybridId;
                    // A new challenger starts at this step's deltaTime rather than at zero.
                    CandidateElapsedSeconds = deltaTime;
                }
            }
            else
            {
                // Diferencia mínima: vaciar el tiempo del desafiante de forma suave
                CandidateElapsedSeconds = Mathf.Max(0f, CandidateElapsedSeconds - (deltaTime * 0.5f));
            }

            return ActiveArchetype;
        }

        /// <summary>
        /// Fuerza el arquetipo activo directamente (útil para pruebas o comandos de administración).
        /// </summary>
        public void ForceSetArchetype(RpgArchetypeId archetype, RpgHybridIdentityId hybrid = RpgHybridIdentityId.None)
        {
            // The active secondary archetype is left unchanged.
            ActiveArchetype = archetype;
            CandidateArchetype = archetype;
            ActiveHybridIdentity = hybrid;
            CandidateHybridIdentity = hybrid;
            CandidateElapsedSeconds = 0f;
        }

        /// <summary>
        /// Reinicia estados temporales sin limpiar la detección de usuario actual.
        /// </summary>
        public void Reset()
        {
            // A call written as Reset() binds to this overload, not to Reset(string) with its
            // default. The tracked name and LastClassification are therefore kept.
            ActiveArchetype = RpgArchetypeId.Neutral;
            CandidateArchetype = RpgArchetypeId.Neutral;
            ActiveHybridIdentity = RpgHybridIdentityId.None;
            CandidateHybridIdentity = RpgHybridIdentityId.None;
            ActiveSecondaryArchetype = RpgArchetypeId.Neutral;
            CandidateElapsedSeconds = 0f;
            IsLockedToUtilityTool = false;
        }
    }
}
