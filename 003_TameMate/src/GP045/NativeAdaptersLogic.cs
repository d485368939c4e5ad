/*
 * Builds Harmony transpiler rewrites of native methods and holds the policy predicates used by
 * their injected calls. Each Inject copies the instruction list and finds call sites of the given
 * methods. It throws when their count or surrounding shape differs from what it expects, then
 * retargets calls to wrappers or inserts guard branches that return early. NativeDecisionPatch
 * also offers an enter and leave pair over caller-owned flags, and RewardCallScope keeps a
 * per-thread skip flag that Enter and Exit save and restore.
 */
using System; using System.Collections.Generic; using System.Reflection; using System.Reflection.Emit; using HarmonyLib;

namespace GP045
{
    public static class NativeDecisionPatch
    {
        /// <summary>Rejects reentry, invalid input, and any entry once a failed
        /// evaluation has been recorded.</summary>
        public static bool TryEnter(ref bool inFlight, bool evaluated, bool valid)
        {
            // Only Leave with failed true sets evaluated and nothing here clears it, so after one
            // failure every later entry is refused.
            if (inFlight || evaluated || !valid) return false;
            inFlight = true;
            return true;
        }

        public static void Leave(ref bool inFlight, ref bool evaluated, bool failed)
        {
            // A successful Leave leaves evaluated as it was.
            if (failed) evaluated = true;
            inFlight = false;
        }

        /// <summary>Retargets both accept calls to the wrapper and inserts a guard
        /// before the last ZDO read that returns false when it rejects.</summary>
        public static IEnumerable<CodeInstruction> Inject(IEnumerable<CodeInstruction> source, ILGenerator generator, MethodInfo accept, MethodInfo acceptWrapper, MethodInfo getZdo, MethodInfo rejectGuard)
        {
            var code = new List<CodeInstruction>(source);
            int accepts = 0, zdoReads = 0, zdoIndex = -1;
            for (int i = 0; i < code.Count; i++)
            {
                // Any instruction inside a protected region aborts the rewrite; an inserted ret is
                // not valid IL inside a try block.
                if (code[i].blocks.Count != 0) throw new InvalidOperationException("Attempt exception regions unsupported");
                // Both accept calls become static calls to the wrapper, so the wrapper receives
                // the original target as its first argument.
                if (code[i].Calls(accept)) { ++accepts; code[i].opcode = OpCodes.Call; code[i].operand = acceptWrapper; }
                if (code[i].Calls(getZdo)) { ++zdoReads; zdoIndex = i - 1; }
            }
            // Requires exactly 2 accept and 3 ZDO calls, with the last read shaped as a labelled
            // ldloc, the call, then stloc.
            if (accepts != 2 || zdoReads != 3 || zdoIndex < 0 || !code[zdoIndex].IsLdloc() ||
                code[zdoIndex].labels.Count == 0 || zdoIndex + 2 >= code.Count ||
                !code[zdoIndex + 2].IsStloc())
                throw new InvalidOperationException("Native Attempt decision boundary changed");
            var rejected = generator.DefineLabel();
            var load = new CodeInstruction(OpCodes.Ldarg_0);
            // The original labels move to the new first instruction so existing jumps run the
            // guard first; the old load gets the label the guard jumps to.
            load.labels.AddRange(code[zdoIndex].labels); code[zdoIndex].labels.Clear(); code[zdoIndex].labels.Add(rejected);
            // rejectGuard gets arguments 0 and 1; a false result jumps on to the original load,
            // while true pushes 0 and returns, so the patched method returns false.
            code.InsertRange(zdoIndex, new[] { load, new CodeInstruction(OpCodes.Ldarg_1),
                new CodeInstruction(OpCodes.Call, rejectGuard), new CodeInstruction(OpCodes.Brfalse, rejected),
                new CodeInstruction(OpCodes.Ldc_I4_0), new CodeInstruction(OpCodes.Ret) });
            return code;
        }
    }

    public static class NativeFlowPatch
    {
        /// <summary>Retargets the optional reward calls to their wrappers and
        /// inserts guards around the single SetTamed call and at method entry.</summary>
        public static IEnumerable<CodeInstruction> Inject(
            IEnumerable<CodeInstruction> source, ILGenerator generator,
            MethodInfo setTamed, MethodInfo guard,
            MethodInfo firstReward = null, MethodInfo firstWrapper = null,
            MethodInfo secondReward = null, MethodInfo secondWrapper = null,
            MethodInfo beforeDecision = null, MethodInfo beforePublication = null,
            MethodInfo thirdReward = null, MethodInfo thirdWrapper = null)
        {
            var code = new List<CodeInstruction>(source);
            int setter = -1;
            for (int i = 0; i < code.Count; i++)
            {
                if (code[i].blocks.Count != 0)
                    throw new InvalidOperationException("Unsupported exception regions in Complete");
                if (!code[i].Calls(setTamed)) continue;
                // Exactly one SetTamed call is accepted; a second aborts the rewrite.
                if (setter != -1) throw new InvalidOperationException("Ambiguous SetTamed site");
                setter = i;
            }
            // The instruction after SetTamed must exist to carry the fallback label.
            if (setter < 0 || setter + 1 >= code.Count) throw new InvalidOperationException("Missing SetTamed continuation");
            // Each reward pair is optional, but a given original must occur exactly once.
            ReplaceOne(code, firstReward, firstWrapper);
            ReplaceOne(code, secondReward, secondWrapper);
            ReplaceOne(code, thirdReward, thirdWrapper);

            var fallback = generator.DefineLabel();
            code[setter + 1].labels.Add(fallback);
            // After SetTamed, guard(this) returning true jumps to the original continuation; false
            // returns with an empty stack, so the method must return void.
            code.InsertRange(setter + 1, new[] {
                new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Call, guard),
                new CodeInstruction(OpCodes.Brtrue, fallback), new CodeInstruction(OpCodes.Ret)
            });
            if (beforePublication != null)
            {
                var proceed = generator.DefineLabel();
                var load = new CodeInstruction(OpCodes.Ldarg_0);
                load.labels.AddRange(code[setter].labels); code[setter].labels.Clear();
                code[setter].labels.Add(proceed);
                // beforePublication(this) returning false discards the two values already pushed
                // for SetTamed and returns; labels on the call move to this guard so jumps to it
                // are checked too.
                code.InsertRange(setter, new[] { load, new CodeInstruction(OpCodes.Call, beforePublication),
                    new CodeInstruction(OpCodes.Brtrue, proceed), new CodeInstruction(OpCodes.Pop),
                    new CodeInstruction(OpCodes.Pop), new CodeInstruction(OpCodes.Ret) });
            }
            if (beforeDecision != null)
            {
                var proceed = generator.DefineLabel();
                code[0].labels.Add(proceed);
                // Inserted last at index 0, so this check runs before everything else; the former
                // first instruction gets the proceed label.
                code.InsertRange(0, new[] { new CodeInstruction(OpCodes.Ldarg_0),
                    new CodeInstruction(OpCodes.Call, beforeDecision),
                    new CodeInstruction(OpCodes.Brtrue, proceed),
                    new CodeInstruction(OpCodes.Ret) });
            }
            return code;
        }

        private static void ReplaceOne(
            List<CodeInstruction> code, MethodInfo original, MethodInfo wrapper)
        {
            // Both null skips the binding; exactly one null throws.
            if (original == null && wrapper == null) return;
            if (original == null || wrapper == null)
                throw new InvalidOperationException("Incomplete reward binding");
            int index = -1;
            for (int i = 0; i < code.Count; i++)
            {
                if (!code[i].Calls(original)) continue;
                if (index != -1) throw new InvalidOperationException("Ambiguous reward site");
                index = i;
            }
            if (index < 0) throw new InvalidOperationException("Missing reward site");
            code[index].opcode = OpCodes.Call;
            code[index].operand = wrapper;
        }
    }

    public static class NativeLethalPatch
    {
        /// <summary>Retargets the single health setter call to the wrapper.</summary>
        public static IEnumerable<CodeInstruction> Inject(IEnumerable<CodeInstruction> source, MethodInfo setter, MethodInfo wrapper)
        {
            var code = new List<CodeInstruction>(source);
            int sites = 0;
            // Sites are counted first, so nothing is rewritten unless exactly one call exists.
            foreach (var instruction in code) if (instruction.Calls(setter)) ++sites;
            if (sites != 1) throw new InvalidOperationException("Ambiguous resolved health write");
            foreach (var instruction in code)
                if (instruction.Calls(setter)) { instruction.opcode = OpCodes.Call; instruction.operand = wrapper; }
            return code;
        }
    }

    public static class RewardCallScope
    {
        /// <summary>
        /// ThreadStatic gives each thread its own flag, so a scope on one thread does not affect
        /// another.
        /// </summary>
        [ThreadStatic] private static bool skip;
        public struct Frame { internal bool Previous, Entered; }
        /// <summary>
        /// Enter saves the current flag and clears it, and Exit restores the saved value, so nested
        /// scopes unwind in order; Exit with a default Frame changes nothing because Entered is
        /// false.
        /// </summary>
        public static Frame Enter() { var f = new Frame { Previous = skip, Entered = true }; skip = false; return f; }
        /// <summary>
        /// skip becomes true only when both controlled and experimental are true.
        /// </summary>
        public static void SetCurrent(bool controlled, bool experimental) { skip = NativePolicy.SkipPrelethalRewards(controlled, experimental); }
        public static void Exit(Frame frame) { if (frame.Entered) skip = frame.Previous; }
        public static bool Skip { get { return skip; } }
    }

    public static class NativePolicy
    {
        public static bool DeploymentApproved { get { return true; } }
        public static bool ThreatWindowCertified { get { return true; } }
        public static bool PrelethalEnabled { get { return true; } }
        public static bool SuppressContinuation { get { return false; } }
        public static bool TrySurvivalDuration(Func<int, int, bool, long> approved, int difficulty, int tier, bool boss, out long milliseconds)
        {
            milliseconds = 0;
            if (approved == null || difficulty < 0 || tier < 0) return false;
            long observed = approved(difficulty, tier, boss);
            // A missing callback, negative inputs or a result under 10000 return false with 0; for
            // example 9999 is refused and 10000 is accepted.
            if (observed < 10000) return false;
            milliseconds = observed;
            return true;
        }
        public static bool CanCommitLethalCapture { get { return true; } }
        public static bool SkipPrelethalRewards(bool controlled, bool experimentalPrelethal)
        { return controlled && experimentalPrelethal; }
        public static bool SameActionContinuation(long resolved, long current, bool authority, bool terminal)
        { return authority && terminal && resolved > 0 && resolved == current; }
        public static bool MayEnterNativeCapture(bool controlled, bool sameAuthority, bool eligible, bool requested)
        { return !controlled || (CanCommitLethalCapture && sameAuthority && eligible && requested); }
        public static bool MayPublishNativeCapture(bool controlled, bool sameAuthority, bool accepted)
        { return !controlled || (CanCommitLethalCapture && sameAuthority && accepted); }
        public static bool LocalScope(bool testProfile, bool server, int peers, bool creatureOwner, bool playerOwner)
        { return testProfile && server && peers == 0 && creatureOwner && playerOwner; }
        /// <summary>
        /// Same as the other overload, but an open server is also refused.
        /// </summary>
        public static bool LocalScope(bool testProfile, bool server, bool openServer, int peers, bool creatureOwner, bool playerOwner)
        { return testProfile && server && !openServer && peers == 0 && creatureOwner && playerOwner; }
        public static bool TestSaves(string world, string character)
        { return !string.IsNullOrEmpty(world) && !string.IsNullOrEmpty(character); }

        public static bool SessionScope(
            GameMode mode, bool server, bool isDedicated, int peers,
            bool playerOwner, bool creatureOwner)
        {
            // Only singleplayer needs zero peers and creature ownership; a dedicated server needs
            // no ownership at all.
            switch (mode)
            {
                case GameMode.Singleplayer:
                    return server && !isDedicated && peers == 0 &&
                        playerOwner && creatureOwner;
                case GameMode.CoopHost:
                    return server && !isDedicated && playerOwner;
                case GameMode.RemoteClient:
                    return !server && !isDedicated && playerOwner;
                case GameMode.DedicatedServer:
                    return server && isDedicated;
                default:
                    return false;
            }
        }

        public static bool MultiplayerSaveScope(
            GameMode mode, string world, string character)
        {
            // Dedicated servers need only a world name, remote clients only a character name, and
            // singleplayer and host sessions need both.
            switch (mode)
            {
                case GameMode.Singleplayer:
                case GameMode.CoopHost:
                    return TestSaves(world, character);
                case GameMode.DedicatedServer:
                    return !string.IsNullOrEmpty(world);
                case GameMode.RemoteClient:
                    return !string.IsNullOrEmpty(character);
                default:
                    return false;
            }
        }

        public static bool DirectThreat(bool sameAttack, bool hostile, bool direct, bool contact, bool alive, long start, long end, long maximum)
        { return sameAttack && hostile && direct && contact && alive && start >= 0 && end > start && end - start <= maximum; }
        public static bool Commit(bool accepted, bool transition, bool tamedField, bool tamedZdo, bool sameAuthority, bool sameActorOwner)
        { return accepted && transition && tamedField && tamedZdo && sameAuthority && sameActorOwner; }
        public static bool Reward(bool confirmed, bool sameOwner, bool alreadyStarted)
        { return confirmed && sameOwner && !alreadyStarted; }
    }

    public static class NativeTimePatch
    {
        /// <summary>Replaces the single InAttack query with a call to the wrapper,
        /// passing the first two arguments. Throws unless exactly one call site exists.</summary>
        public static IEnumerable<CodeInstruction> Inject(IEnumerable<CodeInstruction> source, MethodInfo query, MethodInfo wrapper)
        {
            var code = new List<CodeInstruction>(source);
            int site = -1;
            for (int i = 0; i < code.Count; i++)
            {
                if (!code[i].Calls(query)) continue;
                if (site != -1) throw new InvalidOperationException("Multiple InAttack sites");
                site = i;
            }
            if (site < 0) throw new InvalidOperationException("Missing native InAttack query");
            var load = new CodeInstruction(OpCodes.Ldarg_0);
            // The call's labels and exception blocks move to the inserted Ldarg_0, so jumps and
            // region starts now include the argument loads.
            load.labels.AddRange(code[site].labels); load.blocks.AddRange(code[site].blocks);
            code[site].labels.Clear(); code[site].blocks.Clear();
            code[site].opcode = OpCodes.Call; code[site].operand = wrapper;
            // The wrapper is called statically with the query's original stack operands followed
            // by arguments 0 and 1.
            code.InsertRange(site, new[] { load, new CodeInstruction(OpCodes.Ldarg_1) });
            return code;
        }
    }
}
