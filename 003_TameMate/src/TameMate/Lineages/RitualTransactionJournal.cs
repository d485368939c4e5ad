/*
 * Seals a ritual transaction record with a SHA-256 fingerprint of its fields, and pairs it with a
 * plain diagnosis record for interrupted rituals. A caller sets the fields, stores the result of
 * ComputeSha256 in IntegritySha256, and later calls VerifyIntegrity, which recomputes the hash and
 * compares. Changing any hashed field after sealing makes verification fail.
 */
using System;
using System.Text;
using System.Globalization;
using System.Security.Cryptography;

namespace TameMate.Lineages
{
    public sealed class RitualTransactionJournal
    {
        public string TransactionId { get; set; }
        public long WorldUid { get; set; }
        public string CompanionGuid { get; set; }
        public int PrefabHash { get; set; }
        public int TargetBaseTier { get; set; }
        public RitualJournalState State { get; set; }
        public string LegacyOriginSha256 { get; set; }
        public string PreStateSha256 { get; set; }
        public string PostStateSha256 { get; set; }
        public string TimestampUtc { get; set; }
        public string IntegritySha256 { get; set; }

        public string ComputeSha256()
        {
            StringBuilder builder = new StringBuilder();
            // The "JRNL_V1|" prefix and the field order define the hash input, so reordering or
            // adding fields changes every hash and makes stored values fail verification.
            // IntegritySha256 is left out, so storing the hash does not change the input. Null
            // strings are written as empty, so null and "" hash the same. State is hashed as its
            // int value, so renaming an enum member keeps the hash but renumbering one changes it.
            builder.Append("JRNL_V1|")
                   .Append(TransactionId ?? string.Empty).Append('|')
                   .Append(WorldUid.ToString(CultureInfo.InvariantCulture)).Append('|')
                   .Append(CompanionGuid ?? string.Empty).Append('|')
                   .Append(PrefabHash.ToString(CultureInfo.InvariantCulture)).Append('|')
                   .Append(TargetBaseTier.ToString(CultureInfo.InvariantCulture)).Append('|')
                   .Append(((int)State).ToString(CultureInfo.InvariantCulture)).Append('|')
                   .Append(LegacyOriginSha256 ?? string.Empty).Append('|')
                   .Append(PreStateSha256 ?? string.Empty).Append('|')
                   .Append(PostStateSha256 ?? string.Empty).Append('|')
                   .Append(TimestampUtc ?? string.Empty);

            using (SHA256 sha = SHA256.Create())
            {
                byte[] hashBytes = sha.ComputeHash(Encoding.UTF8.GetBytes(builder.ToString()));
                StringBuilder sb = new StringBuilder(hashBytes.Length * 2);
                for (int i = 0; i < hashBytes.Length; i++)
                {
                    // Each byte becomes two uppercase hex digits, so byte 0x0A gives "0A" and the
                    // 32-byte digest gives 64 characters.
                    sb.Append(hashBytes[i].ToString("X2"));
                }
                return sb.ToString();
            }
        }

        public bool VerifyIntegrity()
        {
            // A record that was never sealed fails verification rather than passing.
            if (string.IsNullOrEmpty(IntegritySha256))
                return false;
            string computed = ComputeSha256();
            // The comparison ignores case, so a hash stored in lowercase hex still matches.
            return string.Equals(IntegritySha256, computed, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Forensic diagnostic record evaluating a crash or interruption event scenario.
    /// </summary>
    public sealed class InterruptionDiagnosis
    {
        public bool IsInterrupted { get; set; }
        public bool IsQuarantined { get; set; }
        public bool AutoDestructiveRestoreExecuted { get; set; }
        public bool HasVerifiedLegacyOriginBackup { get; set; }
        public bool CanSafelyRecoverLineage { get; set; }
        public int ZdoTxState { get; set; }
        public RitualJournalState JournalState { get; set; }
        public InterruptionScenarioType ScenarioType { get; set; }
        public string CompanionGuid { get; set; }
        public long WorldUid { get; set; }
        public string SummaryMessage { get; set; }
    }
}
