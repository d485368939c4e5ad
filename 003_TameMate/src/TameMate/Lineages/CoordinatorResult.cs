using System.Collections.Generic;

namespace TameMate.Lineages
{
    // ── Result types ────────────────────────────────────────────────────────────

    /// <summary>Outcome of a coordinator operation.</summary>
    public sealed class CoordinatorResult
    {
        /// <summary>Outcome category of the operation.</summary>
        public CoordinatorStatus Status { get; set; }

        /// <summary>True when the operation completed without errors (derived from Status).</summary>
        public bool Success => Status == CoordinatorStatus.Success;

        /// <summary>Human-readable summary of the outcome.</summary>
        public string Message { get; set; }

        /// <summary>The resolved state produced by this operation, or null.</summary>
        public ResolvedDifficultyState State { get; set; }

        /// <summary>Actions that were successfully applied.</summary>
        public List<string> AppliedActions { get; private set; }

        /// <summary>Actions that were rolled back on failure.</summary>
        public List<string> RollbackActions { get; private set; }

        /// <summary>Errors forwarded from adapters or the resolver.</summary>
        public List<string> Errors { get; private set; }

        public CoordinatorResult()
        {
            // A result made with new and never given a status reports Success, because Success is
            // derived only from Status.
            Status = CoordinatorStatus.Success;
            Message = string.Empty;
            AppliedActions = new List<string>();
            RollbackActions = new List<string>();
            Errors = new List<string>();
        }

        /// <summary>Creates a successful result.</summary>
        public static CoordinatorResult Ok(
            string message,
            ResolvedDifficultyState state,
            List<string> applied = null)
        {
            CoordinatorResult r = new CoordinatorResult
            {
                Status = CoordinatorStatus.Success, Message = message, State = state
            };
            // AddRange copies the entries into the result's own list, so later changes to the
            // caller's list do not show up here. A null argument leaves the list empty rather than
            // null.
            if (applied != null) r.AppliedActions.AddRange(applied);
            return r;
        }

        /// <summary>Creates a failure result.</summary>
        public static CoordinatorResult Fail(
            CoordinatorStatus status,
            string message,
            ResolvedDifficultyState state,
            List<string> errors = null,
            List<string> rollbacks = null)
        {
            CoordinatorResult r = new CoordinatorResult
            {
                Status = status, Message = message, State = state
            };
            // Errors and rollbacks are copied in the same way. Omitted arguments leave empty
            // lists, so consumers can enumerate them without a null check.
            if (errors != null) r.Errors.AddRange(errors);
            if (rollbacks != null) r.RollbackActions.AddRange(rollbacks);
            return r;
        }
    }
}
