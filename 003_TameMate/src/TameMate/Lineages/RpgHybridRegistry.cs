/*
 * Maps each unordered pair of distinct base archetypes to a named hybrid identity and keeps its
 * Spanish and English title and description. The static constructor fills two dictionaries through
 * Register: one from identity to definition, and one from an integer pair key to identity, with
 * both orderings of each pair stored. ResolveIdentity turns an archetype pair into an identity,
 * and GetDefinition turns an identity into its definition. GetDefinition returns a None sentinel
 * for anything unregistered, so the codex profile, which reads titles and descriptions through it,
 * always gets a non-null definition, even for None.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TameMate.Lineages
{
    /// <summary>
    /// Registry for the canonical hybrid identities, one per unordered pair of base archetypes.
    /// Both orderings of a pair resolve to the same identity.
    /// </summary>
    public static class RpgHybridRegistry
    {
        /// <summary>
        /// Definitions keyed by identity. Only Register writes here, and only the static
        /// constructor calls Register, so after type initialization this is effectively read-only.
        /// The 29 is only an initial capacity, and the dictionary grows if more entries are added.
        /// </summary>
        private static readonly Dictionary<RpgHybridIdentityId, RpgHybridSpecializationDefinition> s_definitions = 
            new Dictionary<RpgHybridIdentityId, RpgHybridSpecializationDefinition>(29);

        /// <summary>
        /// Maps a pair key to an identity. Each registration writes two keys, so the 28 calls below
        /// yield 56 entries when all pair keys are distinct. The 64 is only an initial capacity.
        /// </summary>
        private static readonly Dictionary<int, RpgHybridIdentityId> s_lookupTable = 
            new Dictionary<int, RpgHybridIdentityId>(64);

        /// <summary>
        /// Runs once, before the first use of any member of the class, so ResolveIdentity and
        /// GetDefinition never see a partly filled table. It registers 28 identities, one for each
        /// pair of the eight base archetypes Tank, Warrior, Berserker, Assassin, Lancer, Archer,
        /// Mage and Tamer. The calls are grouped by the first archetype, so each pair appears once.
        /// A new base archetype needs one Register call per new pair; until then, ResolveIdentity
        /// returns None for those pairs.
        /// </summary>
        static RpgHybridRegistry()
        {
            // --- Tank Identities ---
            Register(
                RpgHybridIdentityId.Tank_Warrior,
                RpgArchetypeId.Tank,
                RpgArchetypeId.Warrior,
                "Baluarte",
                "Bulwark",
                "Defensa inquebrantable y disciplina marcial con armas cuerpo a cuerpo.",
                "Unshakeable defense and martial discipline with melee armaments."
            );

            // Arguments follow Register's parameter order: the Spanish title comes before the
            // English one, and the Spanish description before the English one. Swapping them would
            // make the codex profile's localized getters show the wrong language, and its
            // constructor would take an English text as the Spanish description.
            Register(
                RpgHybridIdentityId.Tank_Berserker,
                RpgArchetypeId.Tank,
                RpgArchetypeId.Berserker,
                "Juggernaut",
                "Juggernaut",
                "Resistencia sobrehumana que absorbe castigo brutal mientras desata furia física.",
                "Superhuman resilience absorbing brutal punishment while unleashing physical fury."
            );

            Register(
                RpgHybridIdentityId.Tank_Assassin,
                RpgArchetypeId.Tank,
                RpgArchetypeId.Assassin,
                "Sombra Acorazada",
                "Iron Shadow",
                "Infiltración táctica protegida por armadura pesada y contragolpes precisos.",
                "Tactical infiltration protected by heavy armor and precision counters."
            );

            Register(
                RpgHybridIdentityId.Tank_Lancer,
                RpgArchetypeId.Tank,
                RpgArchetypeId.Lancer,
                "Centinela",
                "Sentinel",
                "Control de distancias con armas de asta tras un muro impenetrable de defensa.",
                "Distance control with polearms behind an impenetrable wall of defense."
            );

            Register(
                RpgHybridIdentityId.Tank_Archer,
                RpgArchetypeId.Tank,
                RpgArchetypeId.Archer,
                "Defensor Balístico",
                "Ballistier",
                "Fortaleza móvil que repele amenazas a distancia antes de resistir el embate cuerpo a cuerpo.",
                "Mobile fortress repelling distant threats before withstanding melee onslaught."
            );

            Register(
                RpgHybridIdentityId.Tank_Mage,
                RpgArchetypeId.Tank,
                RpgArchetypeId.Mage,
                "Guardián Arcano",
                "Arcane Guardian",
                "Baliza mágica acorazada que combina barreras arcanas con mitigación física pesada.",
                "Armored magical beacon combining arcane barriers with heavy physical mitigation."
            );

            Register(
                RpgHybridIdentityId.Tank_Tamer,
                RpgArchetypeId.Tank,
                RpgArchetypeId.Tamer,
                "Guardián de las Bestias",
                "Beast Guardian",
                "Protector inamovible que absorbe el daño para permitir la supremacía de sus compañeros.",
                "Immovable protector absorbing incoming damage to unleash companion supremacy."
            );

            // --- Warrior Identities ---
            Register(
                RpgHybridIdentityId.Warrior_Berserker,
                RpgArchetypeId.Warrior,
                RpgArchetypeId.Berserker,
                "Señor de la Guerra",
                "Warlord",
                "Maestría marcial implacable que equilibra técnica refinada con ferocidad salvaje.",
                "Relentless martial prowess balancing refined technique with savage ferocity."
            );

            Register(
                RpgHybridIdentityId.Warrior_Assassin,
                RpgArchetypeId.Warrior,
                RpgArchetypeId.Assassin,
                "Duelista",
                "Duelist",
                "Dominio de hojas de combate combinando estocadas letales, agilidad y esgrima.",
                "Blade mastery combining lethal thrusts, fluid agility, and swordplay."
            );

            Register(
                RpgHybridIdentityId.Warrior_Lancer,
                RpgArchetypeId.Warrior,
                RpgArchetypeId.Lancer,
                "Hoplita",
                "Hoplite",
                "Formación clásica de choque que conjuga alcance de asta con resistencia marcial.",
                "Classical shock formation combining polearm reach with disciplined martial combat."
            );

            Register(
                RpgHybridIdentityId.Warrior_Archer,
                RpgArchetypeId.Warrior,
                RpgArchetypeId.Archer,
                "Montaraz",
                "Skirmisher",
                "Versatilidad total entre el combate a distancia y el acero en combate cerrado.",
                "Total versatility alternating between ranged marksmanship and close-quarters steel."
            );

            Register(
                RpgHybridIdentityId.Warrior_Mage,
                RpgArchetypeId.Warrior,
                RpgArchetypeId.Mage,
                "Guerrero Arcano",
                "Spellblade",
                "Espada imbuida con energías elementales y soporte mágico de combate.",
                "Blades infused with elemental energies and spell-weaving combat support."
            );

            Register(
                RpgHybridIdentityId.Warrior_Tamer,
                RpgArchetypeId.Warrior,
                RpgArchetypeId.Tamer,
                "Líder de Manada",
                "Pack Leader",
                "Comandante marcial de vanguardia que lucha hombro con hombro junto a sus criaturas.",
                "Frontline martial commander fighting shoulder to shoulder with loyal beasts."
            );

            // --- Berserker Identities ---
            Register(
                RpgHybridIdentityId.Berserker_Assassin,
                RpgArchetypeId.Berserker,
                RpgArchetypeId.Assassin,
                "Descuartizador",
                "Ravager",
                "Velocidad salvaje y ataques demoledores a puntos vitales sin piedad.",
                "Savage burst speed and devastating strikes directed at vital points without mercy."
            );

            Register(
                RpgHybridIdentityId.Berserker_Lancer,
                RpgArchetypeId.Berserker,
                RpgArchetypeId.Lancer,
                "Empalador Feroz",
                "Vicious Impaler",
                "Acometidas de impacto masivo con armas de asta y furor imparable.",
                "Massive impact charges wielding heavy reach weapons with unstoppable momentum."
            );

            Register(
                RpgHybridIdentityId.Berserker_Archer,
                RpgArchetypeId.Berserker,
                RpgArchetypeId.Archer,
                "Hostigador Salvaje",
                "Savage Hunter",
                "Fuerza bruta aplicada a proyectiles pesados y persecución implacable.",
                "Brute force applied to heavy projectile volleys and relentless pursuit."
            );

            Register(
                RpgHybridIdentityId.Berserker_Mage,
                RpgArchetypeId.Berserker,
                RpgArchetypeId.Mage,
                "Chamán de Guerra",
                "War Shaman",
                "Canalización de magia destructiva y furia sanguínea en el vórtice del combate.",
                "Channeling destructive magic and blood frenzy at the very heart of the maelstrom."
            );

            Register(
                RpgHybridIdentityId.Berserker_Tamer,
                RpgArchetypeId.Berserker,
                RpgArchetypeId.Tamer,
                "Señor de las Bestias",
                "Beast Lord",
                "Ferocidad compartida que impulsa a bestias y amo hacia un frenesí destructivo.",
                "Shared predatory ferocity driving master and companions into destructive frenzy."
            );

            // --- Assassin Identities ---
            Register(
                RpgHybridIdentityId.Assassin_Lancer,
                RpgArchetypeId.Assassin,
                RpgArchetypeId.Lancer,
                "Víbora de Asta",
                "Viper",
                "Ataques sorpresa a distancia media con puntas envenenadas y evasión letal.",
                "Mid-range surprise strikes with piercing tips and lethal evasive footwork."
            );

            Register(
                RpgHybridIdentityId.Assassin_Archer,
                RpgArchetypeId.Assassin,
                RpgArchetypeId.Archer,
                "Acechador",
                "Stalker",
                "Tirador invisible desde las sombras con precisión milimétrica y emboscadas letales.",
                "Unseen marksman operating from the shadows with pinpoint accuracy and ambushes."
            );

            Register(
                RpgHybridIdentityId.Assassin_Mage,
                RpgArchetypeId.Assassin,
                RpgArchetypeId.Mage,
                "Sombra Arcana",
                "Arcane Shadow",
                "Manipulación de magia de sigilo, teletransporte y dagas imbuidas de éter.",
                "Mastery of concealment sorcery, ethereal steps, and infused daggers."
            );

            Register(
                RpgHybridIdentityId.Assassin_Tamer,
                RpgArchetypeId.Assassin,
                RpgArchetypeId.Tamer,
                "Cazador Furtivo",
                "Shadow Stalker",
                "Coordinación silenciosa entre depredador y bestias en emboscadas sincronizadas.",
                "Silent predatory coordination orchestrating synchronized ambushes with tamed beasts."
            );

            // --- Lancer Identities ---
            Register(
                RpgHybridIdentityId.Lancer_Archer,
                RpgArchetypeId.Lancer,
                RpgArchetypeId.Archer,
                "Hostigador Táctico",
                "Outrider",
                "Control total del campo de batalla mediante proyectiles lejanos y picas a media distancia.",
                "Battlefield zoning utilizing long-range volleys followed by mid-range pike defense."
            );

            Register(
                RpgHybridIdentityId.Lancer_Mage,
                RpgArchetypeId.Lancer,
                RpgArchetypeId.Mage,
                "Lancero Arcano",
                "Arcane Lancer",
                "Armas de asta canalizadoras de relámpagos, escarcha y explosiones de éter.",
                "Polearms serving as conductors for lightning, frost, and directional Eitr bursts."
            );

            Register(
                RpgHybridIdentityId.Lancer_Tamer,
                RpgArchetypeId.Lancer,
                RpgArchetypeId.Tamer,
                "Custodio de Bestias",
                "Beast Warder",
                "Mantiene a raya a las amenazas mediante lanzas mientras sus aliados animales flanquean.",
                "Keeps threats at bay with defensive reach while animal allies flank relentlessly."
            );

            // --- Archer Identities ---
            Register(
                RpgHybridIdentityId.Archer_Mage,
                RpgArchetypeId.Archer,
                RpgArchetypeId.Mage,
                "Arquero Arcano",
                "Arcane Archer",
                "Flechas encantadas con fuego, escarcha y magia de sangre a larga distancia.",
                "Arrows enchanted with fire, frost, and blood sorcery over vast distances."
            );

            // With this call and the Mage_Tamer call after it, Tamer is paired once with each of
            // the seven other base archetypes, which completes the table.
            Register(
                RpgHybridIdentityId.Archer_Tamer,
                RpgArchetypeId.Archer,
                RpgArchetypeId.Tamer,
                "Cazador de Bestias",
                "Beast Hunter",
                "Tirador de largo alcance apoyado por rastreadores y bestias de presa fieles.",
                "Long-range marksman supported by loyal hounds and predatory trackers."
            );

            // --- Mage Identities ---
            Register(
                RpgHybridIdentityId.Mage_Tamer,
                RpgArchetypeId.Mage,
                RpgArchetypeId.Tamer,
                "Domador Arcano",
                "Spirit Binder",
                "Fortalece, cura y protege a sus criaturas mediante hechizos protectores y éter.",
                "Empowers, heals, and shields animal companions through weaving supportive Eitr."
            );
        }

        /// <summary>
        /// Builds the definition and records it under its identity and under both ordered pair
        /// keys. A second call with the same id replaces the stored definition. A second call with
        /// the same pair points both keys at the newer id, and the older id can then be reached
        /// only through GetDefinition.
        /// </summary>
        private static void Register(
            RpgHybridIdentityId id,
            RpgArchetypeId a,
            RpgArchetypeId b,
            string titleEs,
            string titleEn,
            string descEs,
            string descEn)
        {
            var def = new RpgHybridSpecializationDefinition(id, a, b, titleEs, titleEn, descEs, descEn);
            // Keyed by id alone, so which archetype came first in the pair has no effect on
            // definition lookup.
            s_definitions[id] = def;

            // Register both parity permutations [a][b] and [b][a] to return identical canonical identities.
            int keyAB = ComputeKey(a, b);
            // Writing the reversed key too means ResolveIdentity never has to order its arguments.
            // For example, ResolveIdentity(Warrior, Tank) finds the key written here and returns
            // Tank_Warrior, the same as ResolveIdentity(Tank, Warrior).
            int keyBA = ComputeKey(b, a);
            s_lookupTable[keyAB] = id;
            s_lookupTable[keyBA] = id;
        }

        /// <summary>
        /// Packs an ordered pair into one int as a times 100 plus b. Keys stay unique only while
        /// every archetype's enum value lies in 0 to 99. With sample values 1 and 2, the two
        /// orderings give 102 and 201, which differ. The key therefore depends on order, and that
        /// is why Register writes both orderings.
        /// </summary>
        private static int ComputeKey(RpgArchetypeId a, RpgArchetypeId b)
        {
            return ((int)a * 100) + (int)b;
        }

        /// <summary>
        /// Behavior: Deterministically resolves a canonical hybrid identity for the unordered pair (A, B).
        /// Remarks: Returns RpgHybridIdentityId.None if registrations are absent, A equals B, or either is Neutral or Hybrid.
        /// </summary>
        public static RpgHybridIdentityId ResolveIdentity(RpgArchetypeId a, RpgArchetypeId b)
        {
            // Rejects pairs that cannot form a hybrid before any lookup: the same archetype twice,
            // or Neutral or Hybrid on either side. The same-archetype case would find nothing
            // anyway, since no registration writes a key with a equal to b.
            if (a == b || a == RpgArchetypeId.Neutral || b == RpgArchetypeId.Neutral || a == RpgArchetypeId.Hybrid || b == RpgArchetypeId.Hybrid)
            {
                return RpgHybridIdentityId.None;
            }

            int key = ComputeKey(a, b);
            // A pair of distinct base archetypes that was never registered falls through to None
            // instead of throwing. Callers can treat None simply as no named hybrid.
            if (s_lookupTable.TryGetValue(key, out RpgHybridIdentityId id))
            {
                return id;
            }

            return RpgHybridIdentityId.None;
        }

        /// <summary>
        /// Behavior: Gets metadata blueprint for a given hybrid identity.
        /// Returns None sentinel if unknown.
        /// </summary>
        public static RpgHybridSpecializationDefinition GetDefinition(RpgHybridIdentityId id)
        {
            // A registered id returns the definition that Register stored for it.
            if (s_definitions.TryGetValue(id, out RpgHybridSpecializationDefinition def))
            {
                return def;
            }

            // Unknown ids get a new sentinel built on every call, with Neutral on both sides. This
            // includes None itself, because no call registers it. Its titles and descriptions are
            // non-empty, so the codex profile's GetLocalizedHybridTitle and
            // GetLocalizedHybridDescription return these texts for such ids instead of falling
            // back to the stored title or description. The profile constructor also takes its
            // Spanish description from this sentinel.
            return new RpgHybridSpecializationDefinition(
                RpgHybridIdentityId.None,
                RpgArchetypeId.Neutral,
                RpgArchetypeId.Neutral,
                "Ninguno",
                "None",
                "Sin especialización híbrida activa.",
                "No active hybrid specialization.");
        }

        /// <summary>
        /// Behavior: Returns the collection of all registered hybrid specializations.
        /// </summary>
        public static System.Collections.Generic.ICollection<RpgHybridSpecializationDefinition> GetAllDefinitions()
        {
            // Returns the dictionary's live value view, not a copy. Adding through this
            // ICollection throws NotSupportedException because the view is read-only. Its order is
            // the dictionary's enumeration order, which is not guaranteed to match registration
            // order.
            return s_definitions.Values;
        }

        /// <summary>
        /// Gets the number of registered hybrid identities.
        /// </summary>
        public static int Count => s_definitions.Count;
    }
}
