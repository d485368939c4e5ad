/*
 * Resolves, validates and binds the on-disk directory that holds one world's custody data.
 * SaddlebagCustodyPaths supplies the path rules: canonical absolute local directories, base32
 * operation names, length budgets, and checks that refuse reparse points anywhere along a path.
 * SaddlebagCustodyPathSession.Open applies those rules off the Unity thread. It locks the
 * per-world routing directory, weighs any existing route receipt and earlier roots against the
 * chosen location, and returns a session that holds the open lock streams. ConfirmBinding must
 * follow to prove the directory accepts writes and, on first use, write the route receipt once;
 * Dispose releases the locks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace TameMate.Lineages
{
    // P43: explicit, local-only placement and first-commit binding for the
    // network-shared chest namespace. Configured files never enter a Valheim
    // player identity; the out-of-band route receipt is write-once for a world.
    internal static class SaddlebagCustodyPaths
    {
        /// <summary>
        /// FilePath and DirectoryPath check every composed path against these limits. Directories
        /// get the smaller limit so a file name can still be appended.
        /// </summary>
        internal const int MaximumFilePath = 259;
        internal const int MaximumDirectoryPath = 247;
        /// <summary>
        /// Lowercase RFC 4648 base32 alphabet. IsOperationName accepts exactly these characters
        /// after the leading 'o'.
        /// </summary>
        private const string Alphabet = "abcdefghijklmnopqrstuvwxyz234567";

        internal static StringComparison PathComparison
        {
            // Windows (backslash separator) compares paths case-insensitively and other platforms
            // compare exactly. Same, Contains and the duplicate set in Open all follow this rule.
            get { return Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal; }
        }

        internal static string WorldName(long uid)
        {
            // Zero is refused. Example: uid 255 gives "w00000000000000ff". Negative values print
            // as their 64-bit two's complement, so every name is 17 characters.
            if (uid == 0) { throw new ArgumentException("World UID required."); }
            return "w" + uid.ToString("x16", CultureInfo.InvariantCulture);
        }

        internal static string OperationName(string slot)
        {
            // The loop reads 32 two-digit hex pairs, so the slot supplies 256 bits.
            if (!SaddlebagCustodyHash.IsHash(slot)) { throw new ArgumentException("Invalid operation slot."); }
            var output = new StringBuilder("o");
            int buffer = 0, bits = 0;
            for (int i = 0; i < 32; i++)
            {
                // Each byte is shifted into the buffer, and one base32 digit is emitted per
                // complete 5 bits, most significant first.
                buffer = (buffer << 8) | Convert.ToByte(slot.Substring(i * 2, 2), 16);
                bits += 8;
                while (bits >= 5)
                {
                    bits -= 5;
                    output.Append(Alphabet[(buffer >> bits) & 31]);
                }
                // Only the bits not yet emitted are kept, so the buffer never exceeds 12 bits
                // before the next shift.
                buffer &= (1 << bits) - 1;
            }
            // 256 bits give 51 full digits with 1 bit left over. That bit is padded with four zero
            // bits into a 52nd digit, so with the 'o' prefix the name is 53 characters, the length
            // IsOperationName requires.
            if (bits > 0) { output.Append(Alphabet[(buffer << (5 - bits)) & 31]); }
            return output.ToString();
        }

        internal static bool IsOperationName(string name)
        {
            // Checks shape only; it does not reverse the encoding back to a slot.
            if (name == null || name.Length != 53 || name[0] != 'o') { return false; }
            for (int i = 1; i < name.Length; i++) { if (Alphabet.IndexOf(name[i]) < 0) { return false; } }
            return true;
        }

        internal static string DirectoryPath(string raw)
        {
            // Relative and UNC-style input is rejected before normalization, because GetFullPath
            // would otherwise resolve it against the current directory.
            if (string.IsNullOrEmpty(raw) || !Path.IsPathRooted(raw) || raw.StartsWith("\\\\", StringComparison.Ordinal) || raw.StartsWith("//", StringComparison.Ordinal))
            { throw new ArgumentException("Custody requires an explicit absolute local path; no UNC/device/relative paths."); }
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                // On Windows a colon is allowed only as the drive separator at index 1 after a
                // letter; on other platforms any colon is rejected. Control characters and the
                // wildcard and redirect characters are always refused.
                if (c < 32 || "<>\"|?*".IndexOf(c) >= 0 || (c == ':' && (Path.DirectorySeparatorChar != '\\' || i != 1 || !char.IsLetter(raw[0])))) { throw new ArgumentException("Invalid custody path character."); }
            }
            if (Path.DirectorySeparatorChar == '\\')
            {
                // P43+ review: drive-relative input such as "C:foo" must never be
                // accepted, even though Windows would otherwise interpret it
                // relative to the process current directory.
                if (raw.Length < 3 || raw[1] != ':' || (raw[2] != '\\' && raw[2] != '/')) { throw new ArgumentException("Drive-relative custody paths are not supported."); }
            }
            // Components are checked on the raw input, before GetFullPath can drop trailing dots
            // or spaces or collapse "..". Ambiguous spellings therefore fail instead of resolving
            // to a different directory.
            string[] components = raw.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string component in components)
            {
                // Skips the drive component, such as "C:", that Split leaves behind.
                if (component.EndsWith(":", StringComparison.Ordinal)) { continue; }
                // The stem is the text before the first dot, so "nul.txt" and "Com3.log" count as
                // reserved device names. "COM0" and "COM10" pass, because only a single digit 1-9
                // after COM or LPT is rejected.
                string stem = component.Split('.')[0].ToUpperInvariant();
                if (component == "." || component == ".." || component.EndsWith(".", StringComparison.Ordinal) || component.EndsWith(" ", StringComparison.Ordinal)
                    || stem == "CON" || stem == "PRN" || stem == "AUX" || stem == "NUL" || ((stem.Length == 4 && (stem.StartsWith("COM", StringComparison.Ordinal) || stem.StartsWith("LPT", StringComparison.Ordinal))) && stem[3] >= '1' && stem[3] <= '9'))
                { throw new ArgumentException("Ambiguous/reserved custody path component."); }
            }
            string full = Path.GetFullPath(raw);
            string root = Path.GetPathRoot(full);
            // Trailing separators are trimmed but never into the root, so "C:\" stays "C:\" and
            // "C:\data\" becomes "C:\data". This keeps Same and Contains comparisons consistent.
            while (full.Length > root.Length && (full.EndsWith("\\", StringComparison.Ordinal) || full.EndsWith("/", StringComparison.Ordinal))) { full = full.Substring(0, full.Length - 1); }
            if (full.Length > MaximumDirectoryPath) { throw new PathTooLongException("Custody directory exceeds the portable path budget."); }
            return full;
        }

        internal static void FilePath(string path)
        {
            if (path.Length > MaximumFilePath) { throw new PathTooLongException("Custody file exceeds the portable path budget."); }
        }

        /// <summary>
        /// Fails early if the longest names this layout can create would not fit under root.
        /// Compact operation names are 53 characters and legacy ones 64. A writable store is
        /// checked against the temporary file name, a read-only one against a record file name,
        /// plus coordinator.lock at the root.
        /// </summary>
        internal static void WorldBudget(string root, SaddlebagCustodyDirectoryLayout layout, bool readOnly)
        {
            DirectoryPath(root);
            string op = layout == SaddlebagCustodyDirectoryLayout.LegacyHex ? new string('A', 64) : "o" + new string('a', 52);
            DirectoryPath(Path.Combine(root, op));
            FilePath(Path.Combine(Path.Combine(root, op), readOnly ? "00000064.sbcu" : "incomplete-" + new string('0', 32) + ".tmp"));
            FilePath(Path.Combine(root, "coordinator.lock"));
        }

        internal static bool Same(string a, string b)
        {
            return string.Equals(a, b, PathComparison);
        }

        internal static bool Contains(string parent, string child)
        {
            // A separator is appended before the prefix test, so "C:\ab" is not treated as inside
            // "C:\a". Both arguments are expected to be DirectoryPath output.
            return Same(parent, child) || child.StartsWith(parent.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, PathComparison);
        }

        /// <summary>
        /// Returns false only for a missing path. A reparse point or a plain file at the path
        /// throws instead of reading as absent, and other access errors propagate.
        /// </summary>
        internal static bool Exists(string path)
        {
            try
            {
                FileAttributes attr = System.IO.File.GetAttributes(path);
                if ((attr & FileAttributes.ReparsePoint) != 0) { throw new IOException("Reparse point denied in custody path."); }
                if ((attr & FileAttributes.Directory) == 0) { throw new IOException("Expected custody directory, found a file."); }
                return true;
            }
            catch (DirectoryNotFoundException) { return false; }
            catch (FileNotFoundException) { return false; }
        }

        internal static void NoLinks(string path)
        {
            DirectoryInfo cur = new DirectoryInfo(path);
            // Walks from the path up through every ancestor to the root, so any reparse point or
            // file in the chain throws. Missing levels are tolerated, so a path can be checked
            // before it is created.
            while (cur != null) { Exists(cur.FullName); cur = cur.Parent; }
        }
    }

    internal sealed class SaddlebagCustodyPathSession : IDisposable
    {
        internal readonly string WorldDirectory;
        internal readonly SaddlebagCustodyDirectoryLayout Layout;
        internal readonly bool ReadOnly;
        private readonly long world;
        /// <summary>
        /// Full path of route.sbcp in the routing directory; ConfirmBinding writes it at most once.
        /// </summary>
        private readonly string marker;
        private readonly ISaddlebagCustodyPathEnvironment environment;
        /// <summary>
        /// True once a valid receipt naming WorldDirectory exists, whether Open found it or
        /// ConfirmBinding wrote it.
        /// </summary>
        private bool bound;
        /// <summary>
        /// FileShare.None streams on routing.lock and on any earlier root's coordinator.lock, held
        /// for the session's lifetime and released by Dispose.
        /// </summary>
        private readonly List<FileStream> guards = new List<FileStream>();

        private SaddlebagCustodyPathSession(string directory, SaddlebagCustodyDirectoryLayout layout, bool readOnly, long uid, string markerPath, ISaddlebagCustodyPathEnvironment env)
        {
            WorldDirectory = directory; Layout = layout; ReadOnly = readOnly; world = uid; marker = markerPath; environment = env;
        }

        internal static SaddlebagCustodyPathSession Open(SaddlebagCustodyPathRequest request, long world, int unityThread)
        {
            // Blocking filesystem work is refused on the caller-supplied Unity thread id.
            if (System.Threading.Thread.CurrentThread.ManagedThreadId == unityThread) { throw new InvalidOperationException("Root selection requires the filesystem worker."); }
            string localData = SaddlebagCustodyPaths.DirectoryPath(request.Environment.LocalDataDirectory());
            string defaultRoot = Path.Combine(Path.Combine(localData, "TameMate"), "sbc");
            string defaultLocation = Path.Combine(Path.Combine(defaultRoot, "v2"), SaddlebagCustodyPaths.WorldName(world));
            // OverrideRoot takes precedence. The environment's configured root is consulted only
            // outside recovery, and recovery ignores both.
            string configured = request.Options.OverrideRoot ?? (request.Options.RecoveryWorldRoot == null ? request.Environment.ConfiguredRoot() : null);
            bool recovery = request.Options.RecoveryWorldRoot != null;
            // A configured root gets the per-world directory appended, while a recovery root is
            // used as the world directory itself. Example: configured "D:\store" with world 255
            // gives "D:\store\w00000000000000ff".
            string rawLocation = recovery ? request.Options.RecoveryWorldRoot : (configured == null ? defaultLocation : Path.Combine(SaddlebagCustodyPaths.DirectoryPath(configured), SaddlebagCustodyPaths.WorldName(world)));
            // Writable locations always use the compact layout; only recovery may read another
            // layout.
            SaddlebagCustodyDirectoryLayout chosen = recovery ? request.Options.RecoveryLayout : SaddlebagCustodyDirectoryLayout.CompactBase32;
            string canonical = SaddlebagCustodyPaths.DirectoryPath(rawLocation);
            SaddlebagCustodyPaths.WorldBudget(canonical, chosen, recovery);
            // The routing directory sits under the default root whatever root is configured, so
            // the receipt is found even after the configuration changes. It must not overlap the
            // custody directory in either direction.
            string routingDir = SaddlebagCustodyPaths.DirectoryPath(Path.Combine(Path.Combine(defaultRoot, "roots"), SaddlebagCustodyPaths.WorldName(world)));
            if (SaddlebagCustodyPaths.Contains(routingDir, canonical) || SaddlebagCustodyPaths.Contains(canonical, routingDir)) { throw new IOException("Custody and routing directories overlap."); }
            string marker = Path.Combine(routingDir, "route.sbcp");
            SaddlebagCustodyPaths.FilePath(marker);
            // Budgets the temporary receipt names that ConfirmBinding writes beside the marker;
            // Guid "N" format gives 32 hex digits.
            SaddlebagCustodyPaths.FilePath(Path.Combine(routingDir, "route-" + new string('0', 32) + ".tmp"));
            SaddlebagCustodyPathSession session = new SaddlebagCustodyPathSession(canonical, chosen, recovery, world, marker, request.Environment);
            // From here on the session owns open streams, so any failure disposes it before
            // rethrowing.
            try
            {
                // Ancestors are checked for reparse points before CreateDirectory could follow
                // one.
                SaddlebagCustodyPaths.NoLinks(routingDir);
                Directory.CreateDirectory(routingDir);
                string guard = Path.Combine(routingDir, "routing.lock");
                CheckFile(guard, false);
                // The lock is held until Dispose, so a second Open for the same world fails here
                // instead of racing the binding decision.
                session.guards.Add(new FileStream(guard, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
                var allowedRouting = new HashSet<string>(new[] { "routing.lock", "route.sbcp" });
                int visibleEntries = 0;
                // Any extra entry blocks every later Open until it is removed by hand. That
                // includes a route-*.tmp left behind when ConfirmBinding fails after writing it.
                foreach (string entry in Directory.EnumerateFileSystemEntries(routingDir))
                {
                    visibleEntries++;
                    if (visibleEntries > 2 || !allowedRouting.Contains(Path.GetFileName(entry))) { throw new InvalidDataException("Incomplete/unknown routing receipt retained; review required."); }
                }
                // An existing receipt is authoritative. Outside recovery, the chosen location must
                // equal it and must still hold coordinator.lock, so a moved or deleted store is
                // never recreated empty.
                if (FileExists(marker))
                {
                    string bound = ReadRoute(marker, world);
                    if (!recovery && !SaddlebagCustodyPaths.Same(canonical, bound)) { throw new IOException("Custody root is already bound to " + bound + "; refusing a configuration switch."); }
                    if (!recovery && (!SaddlebagCustodyPaths.Exists(canonical) || !FileExists(Path.Combine(canonical, "coordinator.lock"))))
                    { throw new IOException("Bound custody location is missing/incomplete; refusing to recreate an empty replacement."); }
                    session.bound = true;
                }
                // Recovery returns without the alternatives scan or the space check.
                if (recovery)
                {
                    // Do not create a recovery/archive location; this mode is
                    // read-only and has no writable fallback.
                    if (!SaddlebagCustodyPaths.Exists(canonical)) { throw new DirectoryNotFoundException("Read-only recovery location is absent; no fallback."); }
                    SaddlebagCustodyPaths.NoLinks(canonical);
                    return session;
                }
                // Lock and inspect every possible previously bound root before
                // the decision can create or select a replacement location.
                var alternatives = new List<string>();
                // The default location is always a candidate, so choosing a configured root while
                // data still sits at the default is refused.
                if (request.LegacyWorldRoot != null) { alternatives.Add(request.LegacyWorldRoot); }
                alternatives.Add(defaultLocation);
                alternatives.AddRange(request.Options.PreviousWorldRoots);
                var alternativeSeen = new HashSet<string>(System.IO.Path.DirectorySeparatorChar == '\\' ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
                foreach (string raw in alternatives)
                {
                    string alt = SaddlebagCustodyPaths.DirectoryPath(raw);
                    // The chosen location is handled separately below, and repeated spellings of
                    // one directory are checked only once.
                    if (SaddlebagCustodyPaths.Same(alt, canonical) || !alternativeSeen.Add(alt)) { continue; }
                    SaddlebagCustodyPaths.NoLinks(alt);
                    if (!SaddlebagCustodyPaths.Exists(alt)) { continue; }
                    string altGuard = Path.Combine(alt, "coordinator.lock");
                    // Each earlier store's coordinator.lock is held exclusively, so that store
                    // cannot be used while this decision is made.
                    if (FileExists(altGuard)) { session.guards.Add(new FileStream(altGuard, FileMode.Open, FileAccess.Read, FileShare.None)); }
                    // Any entry besides coordinator.lock counts as prior data and aborts the open.
                    foreach (string entry in Directory.EnumerateFileSystemEntries(alt))
                    { if (Path.GetFileName(entry) != "coordinator.lock") { throw new IOException("Previous custody data exists at " + alt + "; use explicit read-only recovery, never an empty replacement."); } }
                }
                // An unbound canonical directory may be bound only if it is empty or holds just
                // coordinator.lock.
                if (!session.bound && SaddlebagCustodyPaths.Exists(canonical))
                {
                    foreach (string entry in Directory.EnumerateFileSystemEntries(canonical))
                    { if (Path.GetFileName(entry) != "coordinator.lock") { throw new IOException("Unbound existing custody data requires explicit read-only recovery; no automatic routing reset."); } }
                }
                // Open fails unless the environment reports at least this many free bytes for
                // WorldDirectory.
                session.CheckSpace(69206016L);
            }
            catch { session.Dispose(); throw; }
            return session;
        }

        internal void CheckSpace(long required)
        {
            if (environment.AvailableBytes(WorldDirectory) < required) { throw new IOException("Insufficient available capacity for custody; no fallback location."); }
        }

        internal void ConfirmBinding()
        {
            // Read-only sessions never write, so they skip both the probe and the receipt.
            if (ReadOnly) { return; }
            // A random probe name avoids existing files; WriteNew would refuse an existing one
            // anyway.
            string probe = Path.Combine(WorldDirectory, "probe-" + Guid.NewGuid().ToString("N") + ".tmp");
            SaddlebagCustodyPaths.FilePath(probe);
            byte[] bytes = Encoding.ASCII.GetBytes("custody-write-probe-v1");
            WriteNew(probe, bytes);
            if (SaddlebagCustodyHash.Bytes(System.IO.File.ReadAllBytes(probe)) != SaddlebagCustodyHash.Bytes(bytes))
            { throw new IOException("Custody path probe readback failed."); }
            File.Delete(probe);
            if (bound) { return; }
            // For an unbound session the receipt goes to a temp file first. File.Move then fails
            // if route.sbcp already exists, so the receipt is written only once.
            byte[] route = RouteBytes(world, WorldDirectory);
            string temp = Path.Combine(Path.GetDirectoryName(marker), "route-" + Guid.NewGuid().ToString("N") + ".tmp");
            SaddlebagCustodyPaths.FilePath(temp);
            WriteNew(temp, route);
            // The temp receipt passes the same parse used by Open before it is moved. The
            // comparison is ordinal against the canonical string.
            if (ReadRoute(temp, world) != WorldDirectory)
            { throw new IOException("Routing receipt readback failed."); }
            File.Move(temp, marker);
            if (ReadRoute(marker, world) != WorldDirectory)
            { throw new IOException("Routing receipt final readback failed."); }
            bound = true;
        }

        /// <summary>
        /// CreateNew fails if the name exists. WriteThrough and Flush(true) push the bytes to the
        /// device before the caller reads them back.
        /// </summary>
        private static void WriteNew(string path, byte[] bytes)
        {
            // Never open a preexisting or planted reparse point for truncation.
            CheckFile(path, false);
            using (FileStream stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
        }

        /// <summary>
        /// True only for a present regular file. A directory or reparse point throws from CheckFile
        /// instead of returning false.
        /// </summary>
        private static bool FileExists(string path)
        {
            try { CheckFile(path, true); return true; }
            catch (FileNotFoundException) { return false; }
            catch (DirectoryNotFoundException) { return false; }
        }

        /// <summary>
        /// With required false, a missing file or parent passes, so callers can check a name they
        /// are about to create.
        /// </summary>
        private static void CheckFile(string path, bool required)
        {
            SaddlebagCustodyPaths.FilePath(path);
            try
            {
                const FileAttributes Unsafe = FileAttributes.ReparsePoint | FileAttributes.Directory;
                if ((System.IO.File.GetAttributes(path) & Unsafe) != 0)
                { throw new IOException("Invalid custody metadata file."); }
            }
            catch (FileNotFoundException)
            { if (required) { throw; } }
            catch (DirectoryNotFoundException)
            { if (required) { throw; } }
        }

        /// <summary>
        /// The payload holds the world id, layout, byte length and UTF-8 path. The frame holds a
        /// magic number, version 1, the payload length, the payload, then 64 ASCII hash characters.
        /// BinaryWriter writes integers little-endian.
        /// </summary>
        private static byte[] RouteBytes(long world, string path)
        {
            byte[] payload;
            using (MemoryStream m = new MemoryStream()) using (BinaryWriter w = new BinaryWriter(m))
            {
                // The strict encoder throws on invalid surrogates instead of substituting
                // characters, so the path round-trips exactly.
                byte[] p = new UTF8Encoding(false, true).GetBytes(path);
                w.Write(world); w.Write((int)SaddlebagCustodyDirectoryLayout.CompactBase32); w.Write(p.Length); w.Write(p); w.Flush(); payload = m.ToArray();
            }
            using (MemoryStream m = new MemoryStream()) using (BinaryWriter w = new BinaryWriter(m))
            {
                w.Write(0x53424350); w.Write(1); w.Write(payload.Length); w.Write(payload); w.Write(Encoding.ASCII.GetBytes(SaddlebagCustodyHash.Bytes(payload))); w.Flush(); return m.ToArray();
            }
        }

        private static string ReadRoute(string path, long world)
        {
            CheckFile(path, true);
            byte[] data;
            using (FileStream s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // 92 bytes is the smallest frame: 12 header bytes, a 16-byte minimum payload and
                // 64 hash characters.
                if (s.Length < 92 || s.Length > 4096) { throw new InvalidDataException("Invalid routing receipt size."); }
                // Loops because Read may return fewer bytes than requested; a zero-byte read
                // before the end throws.
                data = new byte[(int)s.Length]; int r = 0; while (r < data.Length) { int n = s.Read(data, r, data.Length - r); if (n <= 0) { throw new EndOfStreamException(); } r += n; }
            }
            byte[] payload;
            using (MemoryStream mutableStream = new MemoryStream(data, false)) using (BinaryReader reader = new BinaryReader(mutableStream))
            {
                if (reader.ReadInt32() != 0x53424350 || reader.ReadInt32() != 1) { throw new InvalidDataException("Unsupported routing format."); }
                // The declared length must cover exactly the bytes between the header and the
                // hash, so extra or missing bytes are rejected.
                int count = reader.ReadInt32(); if (count < 16 || count > 4096 || count != mutableStream.Length - mutableStream.Position - 64) { throw new InvalidDataException("Invalid routing bounds."); }
                payload = reader.ReadBytes(count);
                string sha = Encoding.ASCII.GetString(reader.ReadBytes(64));
                if (sha != SaddlebagCustodyHash.Bytes(payload)) { throw new InvalidDataException("Routing integrity mismatch."); }
            }
            using (MemoryStream payloadStream = new MemoryStream(payload, false)) using (BinaryReader reader = new BinaryReader(payloadStream))
            {
                // A receipt belongs to one world and the compact layout, so a receipt copied from
                // another world fails here.
                if (reader.ReadInt64() != world || (SaddlebagCustodyDirectoryLayout)reader.ReadInt32() != SaddlebagCustodyDirectoryLayout.CompactBase32) { throw new InvalidDataException("Routing world/layout mismatch."); }
                int n = reader.ReadInt32();
                if (n <= 0 || n != payloadStream.Length - payloadStream.Position) { throw new InvalidDataException("Invalid route text."); }
                string route = new UTF8Encoding(false, true).GetString(reader.ReadBytes(n));
                // The stored route must already be canonical, so it cannot name a relative,
                // reserved or untrimmed path.
                if (SaddlebagCustodyPaths.DirectoryPath(route) != route) { throw new InvalidDataException("Noncanonical custody route."); }
                SaddlebagCustodyPaths.WorldBudget(route, SaddlebagCustodyDirectoryLayout.CompactBase32, false);
                return route;
            }
        }

        public void Dispose()
        {
            // Releasing in reverse frees the earlier roots' locks before routing.lock. Clearing
            // the list makes a second Dispose do nothing.
            for (int i = guards.Count - 1; i >= 0; i--) { guards[i].Dispose(); }
            guards.Clear();
        }
    }
}
