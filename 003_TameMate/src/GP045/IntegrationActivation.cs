/*
 * Coordinates switching an integration on and off. Requests from any thread go into one
 * interlocked slot where only the latest survives; a consumer takes it and applies it through
 * Change once the caller reports a quiescent point. Change runs the supplied install or remove
 * delegate and keeps Enabled in step. The static predicates combine the permission conditions for
 * solo and multiplayer modes.
 */
using System;
using System.Threading;

namespace GP045
{
    /// <summary>
    /// Holds the latest pending activation request; taking it clears it.
    /// Repeated requests keep only the latest value.
    /// </summary>
    public sealed class IntegrationActivation
    {
        /// <summary>
        /// -1 means nothing is pending, 0 a request to disable, 1 a request to enable.
        /// </summary>
        private int request = -1;
        public bool Enabled { get; private set; }

        public bool HasPending { get { return Thread.VolatileRead(ref request) >= 0; } }

        public void Request(bool value) { Interlocked.Exchange(ref request, value ? 1 : 0); }

        public bool Take(out bool value)
        {
            // Reading and clearing happen in one atomic step, so a concurrent Request is either
            // taken now or left for the next Take.
            int observed = Interlocked.Exchange(ref request, -1);
            value = observed == 1;
            return observed >= 0;
        }

        public bool Change(
            bool requested, bool quiescent, bool permitted,
            Action install, Action remove)
        {
            if (!quiescent) return false;
            if (requested && !permitted) return false;
            // A request that matches the current state succeeds without calling either delegate.
            if (requested == Enabled) return true;
            if (!requested)
            {
                // Enabled is cleared before remove runs, so it reads false even if remove throws.
                Enabled = false;
                remove();
                return true;
            }
            try
            {
                install();
                Enabled = true;
                return true;
            }
            catch
            {
                // A failed install is undone with remove before the exception is rethrown, leaving
                // Enabled false.
                Enabled = false;
                remove();
                throw;
            }
        }

        public void Abandon() { Enabled = false; }

        public static bool Allowed(
            bool test, bool saves, bool singleplayer,
            bool owned, bool rules, bool legacyPlugin, bool legacyHooks)
        {
            return test && saves && singleplayer && owned && rules &&
                !legacyPlugin && !legacyHooks;
        }

        /// <summary>
        /// Singleplayer, host and client sessions require ownership; a
        /// dedicated server is allowed without it.
        /// </summary>
        public static bool AllowedMultiplayer(
            bool test, bool saves, GameMode mode,
            bool owned, bool rules,
            bool legacyPlugin, bool legacyHooks)
        {
            // The shared conditions are checked first; only the ownership requirement depends on
            // the mode, and unknown modes are refused.
            if (!test || !saves || !rules || legacyPlugin || legacyHooks)
                return false;
            switch (mode)
            {
                case GameMode.Singleplayer:
                case GameMode.CoopHost:
                case GameMode.RemoteClient:
                    return owned;
                case GameMode.DedicatedServer:
                    return true;
                default:
                    return false;
            }
        }
    }
}
