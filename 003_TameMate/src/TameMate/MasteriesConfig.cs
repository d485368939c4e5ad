/*
 * Defines the masteries: each MasteryDefinition holds bilingual names, an icon reference and one
 * MasteryRankInfo per rank, and keeps a player's standing in the player's m_customData string
 * dictionary under keys built from the mastery Id. AddProgress and SetSpecialFeat write progress
 * or feat flags, then call CheckRankUp. That call advances at most one rank, and only when both
 * the progress total and that rank's special condition are met. GetRank reads the stored rank
 * number and also turns a bare unlock flag into a stored rank. Text getters choose the Spanish or
 * English field from ModLanguage.IsEnglish.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TameMate.SoldaVia;

namespace TameMate
{
    /// <summary>
    /// Fixed text and threshold for one rank of one mastery; RequiredAmount is compared with the
    /// mastery's running progress total, and SpecialFeatEs also serves as a feat id for masteries
    /// without their own rules.
    /// </summary>
    public class MasteryRankInfo
    {
        public MasteryRank Rank;
        public string TitleEs;
        public string TitleEn;
        public string QuestDescEs;
        public string QuestDescEn;
        public int RequiredAmount;
        public string SpecialFeatEs;
        public string SpecialFeatEn;
        public string PerksEs;
        public string PerksEn;

        public MasteryRankInfo(MasteryRank rank, string titleEs, string titleEn, string questEs, string questEn, int reqAmt, string specialEs, string specialEn, string perksEs, string perksEn)
        {
            Rank = rank;
            TitleEs = titleEs;
            TitleEn = titleEn;
            QuestDescEs = questEs;
            QuestDescEn = questEn;
            RequiredAmount = reqAmt;
            SpecialFeatEs = specialEs;
            SpecialFeatEn = specialEn;
            PerksEs = perksEs;
            PerksEn = perksEn;
        }

        public string GetTitle() => ModLanguage.IsEnglish ? TitleEn : TitleEs;
        public string GetQuestDesc() => ModLanguage.IsEnglish ? QuestDescEn : QuestDescEs;
        public string GetPerks() => ModLanguage.IsEnglish ? PerksEn : PerksEs;
    }

    public class MasteryDefinition
    {
        public MasteryId Id;
        public string NameEs;
        public string NameEn;
        public string CategoryEs;
        public string CategoryEn;
        public string IconFile;
        public string SummaryEs;
        public string SummaryEn;

        /// <summary>
        /// Keyed by rank, and AddRank overwrites an existing entry for the same rank; CheckRankUp
        /// does not advance into a rank that has no entry here.
        /// </summary>
        public readonly Dictionary<MasteryRank, MasteryRankInfo> Ranks = new Dictionary<MasteryRank, MasteryRankInfo>();

        public Texture2D IconTexture;
        public Sprite IconSprite;

        public MasteryDefinition(MasteryId id, string nameEs, string nameEn, string catEs, string catEn, string iconFile, string sumEs, string sumEn)
        {
            Id = id;
            NameEs = nameEs;
            NameEn = nameEn;
            CategoryEs = catEs;
            CategoryEn = catEn;
            IconFile = iconFile;
            SummaryEs = sumEs;
            SummaryEn = sumEn;
        }

        public void AddRank(MasteryRank rank, string titleEs, string titleEn, string questEs, string questEn, int reqAmt, string specEs, string specEn, string perksEs, string perksEn)
        {
            Ranks[rank] = new MasteryRankInfo(rank, titleEs, titleEn, questEs, questEn, reqAmt, specEs, specEn, perksEs, perksEn);
        }

        public string GetName() => ModLanguage.IsEnglish ? NameEn : NameEs;
        public string GetCategory() => ModLanguage.IsEnglish ? CategoryEn : CategoryEs;
        public string GetSummary() => ModLanguage.IsEnglish ? SummaryEn : SummaryEs;

        /// <summary>
        /// A stored "3" resolves to the rank whose numeric value is 3 when MasteryRank defines that
        /// value; unparsable or undefined values fall through. If there is no valid rank but
        /// "TM_Unlocked_&lt;Id&gt;" is "true", the rank key is written as "1" and Iniciado is
        /// returned, so a read can change the player's data. A null player or null data gives
        /// Locked.
        /// </summary>
        public MasteryRank GetRank(Player player)
        {
            if (player == null || player.m_customData == null)
                return MasteryRank.Locked;

            string key = "TM_Rank_" + Id;
            if (player.m_customData.TryGetValue(key, out string val) && !string.IsNullOrEmpty(val) && int.TryParse(val, out int result) && Enum.IsDefined(typeof(MasteryRank), result))
            {
                return (MasteryRank)result;
            }

            string unlockKey = "TM_Unlocked_" + Id;
            if (player.m_customData.TryGetValue(unlockKey, out string uVal) && uVal == "true")
            {
                player.m_customData[key] = "1";
                return MasteryRank.Iniciado;
            }

            return MasteryRank.Locked;
        }

        /// <summary>
        /// Compares numeric rank values, so every rank from Iniciado upward counts as unlocked.
        /// </summary>
        public bool IsUnlocked(Player player)
        {
            return GetRank(player) >= MasteryRank.Iniciado;
        }

        /// <summary>
        /// Missing or unparsable progress reads as 0.
        /// </summary>
        public int GetProgress(Player player)
        {
            if (player == null || player.m_customData == null)
                return 0;

            string key = "TM_Progress_" + Id;
            if (player.m_customData.TryGetValue(key, out string val) && !string.IsNullOrEmpty(val) && int.TryParse(val, out int result))
            {
                return result;
            }

            return 0;
        }

        /// <summary>
        /// Feat flags are stored as "true" under "TM_Feat_&lt;Id&gt;_&lt;featId&gt;"; any other
        /// value counts as not earned.
        /// </summary>
        public bool HasSpecialFeat(Player player, string featId)
        {
            if (player == null || player.m_customData == null)
                return false;

            string key = "TM_Feat_" + Id + "_" + featId;
            return player.m_customData.TryGetValue(key, out string val) && val == "true";
        }

        /// <summary>
        /// Recording a feat can itself cause a promotion, because CheckRankUp runs right after the
        /// write.
        /// </summary>
        public void SetSpecialFeat(Player player, string featId)
        {
            if (player == null || player.m_customData == null)
                return;

            string key = "TM_Feat_" + Id + "_" + featId;
            player.m_customData[key] = "true";
            CheckRankUp(player);
        }

        /// <summary>
        /// Ignored once the player is at GranMaestro. The amount is added as given, so progress 25
        /// plus 10 stores "35". Progress is not reset on promotion, so every later threshold is
        /// measured against the same running total.
        /// </summary>
        public void AddProgress(Player player, int amount)
        {
            if (player == null || player.m_customData == null)
                return;

            MasteryRank currentRank = GetRank(player);
            if (currentRank >= MasteryRank.GranMaestro)
                return;

            int current = GetProgress(player) + amount;
            string key = "TM_Progress_" + Id;
            player.m_customData[key] = current.ToString();
            CheckRankUp(player);
        }

        /// <summary>
        /// Only the rank, the unlock flag and the progress are removed; feat flags and the other
        /// counters read by CheckRankUp stay in place.
        /// </summary>
        public void Reset(Player player)
        {
            if (player == null || player.m_customData == null)
                return;

            string key = "TM_Rank_" + Id;
            string unlockKey = "TM_Unlocked_" + Id;
            string progKey = "TM_Progress_" + Id;

            // An equipped slot holding this mastery is blanked to "" rather than removed. This is
            // read while the mastery is still unlocked, as GetSlotMastery needs.
            if (MasteriesSystem.GetSlotMastery(player, 1) == Id) player.m_customData[MasteriesSystem.KeySlot1] = "";
            if (MasteriesSystem.GetSlotMastery(player, 2) == Id) player.m_customData[MasteriesSystem.KeySlot2] = "";

            player.m_customData.Remove(key);
            player.m_customData.Remove(unlockKey);
            player.m_customData.Remove(progKey);
        }

        /// <summary>
        /// A missing key or a non-numeric value yields 0.
        /// </summary>
        public static int GetCustomInt(Player p, string key)
        {
            if (p == null || p.m_customData == null)
                return 0;
            if (p.m_customData.TryGetValue(key, out string v) && int.TryParse(v, out int val))
                return val;
            return 0;
        }

        /// <summary>
        /// Looks only one rank past the current one: the next rank's RequiredAmount must be reached
        /// by total progress, and a mastery-specific special condition must also hold. For example,
        /// an ApexTracker at Experto whose progress exceeds the Maestro threshold is promoted only
        /// once TM_Apex_BossCount is at least 1 or the "apex_boss_ranged_1" feat is set.
        /// </summary>
        public void CheckRankUp(Player player)
        {
            if (player == null || player.m_customData == null)
                return;

            MasteryRank current = GetRank(player);
            if (current >= MasteryRank.GranMaestro)
                return;

            // Assumes rank values are consecutive integers, so current + 1 is the next rank.
            MasteryRank next = (MasteryRank)((int)current + 1);
            if (!Ranks.TryGetValue(next, out MasteryRankInfo info))
                return;

            int prog = GetProgress(player);
            bool progMet = prog >= info.RequiredAmount;

            // Starts as met, so a rank without a special condition needs only progress.
            bool specFeatMet = true;
            if (Id == MasteryId.ApexTracker)
            {
                // ApexTracker checks one counter per rank, with the named feat as an alternative;
                // GranMaestro needs TM_Apex_BossCount of at least 2 (or its feat) and also the
                // coordinated-hunt flag or feat.
                if (next == MasteryRank.Iniciado) { int t = GetCustomInt(player, "TM_Apex_ProjectileKills"); specFeatMet = t >= 15 || HasSpecialFeat(player, "apex_15_projectiles"); }
                else if (next == MasteryRank.Veterano) { int t = GetCustomInt(player, "TM_Apex_StarKills"); specFeatMet = t >= 20 || HasSpecialFeat(player, "apex_20_stars"); }
                else if (next == MasteryRank.Experto) { int t = GetCustomInt(player, "TM_Apex_BiomeCount"); specFeatMet = t >= 3 || HasSpecialFeat(player, "apex_3_biomes"); }
                else if (next == MasteryRank.Maestro) { int t = GetCustomInt(player, "TM_Apex_BossCount"); specFeatMet = t >= 1 || HasSpecialFeat(player, "apex_boss_ranged_1"); }
                else if (next == MasteryRank.GranMaestro) { int t = GetCustomInt(player, "TM_Apex_BossCount"); bool cs = (player.m_customData.ContainsKey("TM_Apex_CoordinatedHunt") && player.m_customData["TM_Apex_CoordinatedHunt"] == "true") || HasSpecialFeat(player, "apex_coordinated_hunt"); specFeatMet = (t >= 2 || HasSpecialFeat(player, "apex_boss_ranged_2")) && cs; }
            }
            else if (Id == MasteryId.BeastShaman)
            {
                // BeastShaman's Iniciado needs progress only; each later rank accepts a ritual
                // flag or either of two feats, and GranMaestro needs both the pact flag and the
                // supreme-communion flag or feat.
                if (next == MasteryRank.Iniciado) specFeatMet = true;
                else if (next == MasteryRank.Veterano) specFeatMet = (player.m_customData.ContainsKey("TM_Shaman_Ritual_Offering") && player.m_customData["TM_Shaman_Ritual_Offering"] == "true") || HasSpecialFeat(player, "shaman_offering_3_species") || HasSpecialFeat(player, "feed_3_species");
                else if (next == MasteryRank.Experto) specFeatMet = (player.m_customData.ContainsKey("TM_Shaman_Ritual_Consecration") && player.m_customData["TM_Shaman_Ritual_Consecration"] == "true") || HasSpecialFeat(player, "shaman_consecration_adv") || HasSpecialFeat(player, "feed_adv_trophy");
                else if (next == MasteryRank.Maestro) specFeatMet = (player.m_customData.ContainsKey("TM_Shaman_Ritual_Protection") && player.m_customData["TM_Shaman_Ritual_Protection"] == "true") || HasSpecialFeat(player, "shaman_protection_boss") || HasSpecialFeat(player, "ritual_boss_trophy");
                else if (next == MasteryRank.GranMaestro) { bool pt = player.m_customData.ContainsKey("TM_Shaman_PactTriggered") && player.m_customData["TM_Shaman_PactTriggered"] == "true"; bool cs = (player.m_customData.ContainsKey("TM_Shaman_Ritual_SupremeCommunion") && player.m_customData["TM_Shaman_Ritual_SupremeCommunion"] == "true") || HasSpecialFeat(player, "shaman_supreme_communion"); specFeatMet = pt && cs; }
            }
            else if (Id == MasteryId.MasterTamer)
            {
                // MasterTamer ranks up to Veterano need progress only; Experto needs
                // TM_TamedSpeciesCount of at least 3 or its feat, and the two top ranks need their
                // flag or feat.
                if (next == MasteryRank.Iniciado || next == MasteryRank.Veterano) specFeatMet = true;
                else if (next == MasteryRank.Experto) specFeatMet = HasSpecialFeat(player, "tame_3_species") || GetCustomInt(player, "TM_TamedSpeciesCount") >= 3;
                else if (next == MasteryRank.Maestro) specFeatMet = HasSpecialFeat(player, "tame_advanced_beast") || (player.m_customData.ContainsKey("TM_Tamed_AdvancedBeast") && player.m_customData["TM_Tamed_AdvancedBeast"] == "true");
                else if (next == MasteryRank.GranMaestro) specFeatMet = HasSpecialFeat(player, "tame_elite_feat") || (player.m_customData.ContainsKey("TM_Tamed_EliteFeat") && player.m_customData["TM_Tamed_EliteFeat"] == "true");
            }
            else
            {
                // Other masteries use the rank's Spanish special-feat text as a feat id and also
                // accept a feat named after the rank enum; an empty text means no feat is needed.
                string specFeat = info.SpecialFeatEs;
                if (!string.IsNullOrEmpty(specFeat))
                {
                    specFeatMet = HasSpecialFeat(player, next.ToString()) || HasSpecialFeat(player, specFeat);
                }
            }

            if (progMet && specFeatMet)
            {
                PromoteRank(player, next);
            }
        }

        /// <summary>
        /// Writes the rank number and sets the unlock flag, so GetRank reads the new rank directly
        /// afterwards; only the local player receives the on-screen message.
        /// </summary>
        public void PromoteRank(Player player, MasteryRank newRank)
        {
            if (player == null || player.m_customData == null)
                return;

            string key = "TM_Rank_" + Id;
            player.m_customData[key] = ((int)newRank).ToString();
            player.m_customData["TM_Unlocked_" + Id] = "true";

            if (player == Player.m_localPlayer)
            {
                Ranks.TryGetValue(newRank, out var info);
                string rankTitle = info != null ? info.GetTitle() : newRank.ToString();
                string starsStr = "";
                // One star per unit of the numeric rank value, so a rank whose value is 3 shows
                // three stars.
                for (int i = 0; i < (int)newRank; i++) starsStr += "★";

                string msg = string.Format(ModLanguage.IsEnglish ? 
                    "<color=#FFD700>NORDIC MASTERY PROMOTION!</color>\n<size=18>{0}: <b>{1}</b> <color=#FFD700>{2}</color></size>\n<color=#A0A0A0>Open Codex [F7] to inspect new powers.</color>" :
                    "<color=#FFD700>¡ASCENSO DE MAESTRÍA NÓRDICA!</color>\n<size=18>{0}: <b>{1}</b> <color=#FFD700>{2}</color></size>\n<color=#A0A0A0>Abre el Códice [F7] para inspeccionar tus nuevos poderes.</color>",
                    GetName(), rankTitle, starsStr);

                player.Message(MessageHud.MessageType.Center, msg);
            }
        }

        /// <summary>
        /// Ranks without info, such as Locked, fall back to Iniciado's entry; the result is null
        /// only when that entry is missing too.
        /// </summary>
        public MasteryRankInfo GetCurrentRankInfo(Player player)
        {
            MasteryRank r = GetRank(player);
            if (Ranks.TryGetValue(r, out var info))
                return info;
            if (Ranks.TryGetValue(MasteryRank.Iniciado, out info))
                return info;
            return null;
        }

        /// <summary>
        /// Returns null at GranMaestro or when the next rank has no entry.
        /// </summary>
        public MasteryRankInfo GetNextRankInfo(Player player)
        {
            MasteryRank r = GetRank(player);
            if (r >= MasteryRank.GranMaestro)
                return null;
            Ranks.TryGetValue((MasteryRank)((int)r + 1), out var info);
            return info;
        }
    }
}
