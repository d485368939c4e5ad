/*
 * Enumerations shared by the lineage, RPG, provider and ritual code. Apart from
 * ExternalProviderCapabilities, every member takes its implicit value from 0 upward in declaration
 * order, so the first member of each enum is also its default value. Reordering members or
 * inserting one in the middle changes the integers behind the members after it, which matters
 * wherever those integers are stored or compared.
 */
using System;

namespace TameMate.Lineages
{
    public enum ArchetypeSpecializationTier
    {
        Novice, Developing, Specialized, Master
    }

    public enum CapabilityStatus
    {
        /// <summary>
        /// Valid is the first member, so a default-initialized CapabilityStatus reads as Valid, not
        /// as an error or unknown state.
        /// </summary>
        Valid, Zero, Unsupported, Unknown, NotAvailable, ReadError
    }

    public enum CataclysmicClassification
    {
        NormalValid, LegacyAmbiguous, LegacyAmbiguousUndead, DecoupledCataclysmic, CorruptOrIncomplete
    }

    public enum CodexCategory
    {
        Combat, Creatures, World, TameMate, RpgProgression, ModCompatibility
    }

    public enum CoordinatorStatus
    {
        Success, PartialFailureRecovered, PartialFailureUnrecovered, Unauthorized,
        ConcurrentModificationConflict, InvalidRequest
    }

    public enum DeathPenaltyMode
    {
        Casual, VeryEasy, Normal, Hard, Hardcore
    }

    public enum DifficultyPreset
    {
        Facil, Normal, Dificil, Supreme
    }

    /// <summary>
    /// Each capability owns one bit, so a provider can report several at once with bitwise OR, for
    /// example WorldDifficulty | LootScaling gives 17. A test for a capability ANDs with the wanted
    /// flag, and None (0) means no bit is set.
    /// </summary>
    [Flags]
    public enum ExternalProviderCapabilities
    {
        None = 0,
        WorldDifficulty = 1,
        CreatureScaling = 2,
        ProgressionAttributes = 4,
        MagicAffixes = 8,
        LootScaling = 16,
        CustomPrefabs = 32,
        BossMechanics = 64,
        EnginePerformance = 128
    }

    public enum InformationLayer
    {
        PermanentProgression, ActiveEquipment, EffectiveStats, TemporaryBuffs
    }

    public enum InterruptionScenarioType
    {
        None, InterruptedBeforeCommit, InterruptedDuringWrite, InterruptedAfterCommitBeforeWorldSave,
        CleanlyPersistedAfterWorldSave, InterruptedDuringRecovery, WorldPersistenceUnconfirmed
    }

    public enum PortalMode
    {
        Normal, TeleportAll, NoPortals, NoBossPortals
    }

    public enum ProviderResponsibility
    {
        ConfigurableByTameMate, ReadOnlyDataProvider, PassiveCoexistence, Exclusive,
        Cumulative, ConflictDetected, Unsupported
    }

    public enum RitualJournalState
    {
        None, BackupVerified, ZdoMutating, Committed, QuarantinedInterrupted,
        RecoveredToLegacy, RecoveringLineage, CommittedInMemory, RolledBackInMemory
    }

    internal enum RitualOperation
    {
        Harmonize, Rollback, Recovery
    }

    public enum RpgArchetypeId
    {
        Neutral, Tank, Warrior, Berserker, Assassin, Lancer, Archer, Mage, Tamer, Hybrid
    }

    public enum RpgCapabilityType
    {
        Vitality, PhysicalPower, Defense, Mobility, StaminaMastery, Precision,
        Sorcery, WeaponMastery, CompanionAffinity, RangedPower, ElementalPower
    }

    public enum RpgCodexCategory
    {
        Identity, Attributes, Affinities, Masteries, Providers
    }

    public enum RpgHybridIdentityId
    {
        /// <summary>
        /// None is 0. The 28 named pairs cover each unordered pair of the eight archetypes from
        /// Tank to Tamer, each listed once with the archetype that comes earlier in RpgArchetypeId
        /// first, so Neutral and Hybrid never appear in a pair.
        /// </summary>
        None,
        Tank_Warrior, Tank_Berserker, Tank_Assassin, Tank_Lancer, Tank_Archer, Tank_Mage, Tank_Tamer,
        Warrior_Berserker, Warrior_Assassin, Warrior_Lancer, Warrior_Archer, Warrior_Mage, Warrior_Tamer,
        Berserker_Assassin, Berserker_Lancer, Berserker_Archer, Berserker_Mage, Berserker_Tamer,
        Assassin_Lancer, Assassin_Archer, Assassin_Mage, Assassin_Tamer,
        Lancer_Archer, Lancer_Mage, Lancer_Tamer,
        Archer_Mage, Archer_Tamer,
        Mage_Tamer
    }

    public enum RpgWeaponCategory
    {
        None, Swords, Clubs, Axes, Polearms, Spears, Knives, Bows, Crossbows,
        MagicElemental, MagicBlood, Fists, UtilityTool
    }

    public enum ValueOrigin
    {
        InheritedFromPreset, CustomOverride, ExternalUnmanaged, Unavailable
    }

    public enum WorldExecutionMode
    {
        Unknown, Singleplayer, LocalHost, DedicatedServer, RemoteClient
    }

    public enum WriteOnceBackupStatus
    {
        CreatedNewVerified, AlreadyExistsVerified, BlockedInvalidInput,
        BlockedExistingCorruptOrMismatch, BlockedIoOrVerificationError
    }

    public enum ZdoInspectionScope
    {
        PartialOrUnverified, CompleteWorldVerified
    }
}
