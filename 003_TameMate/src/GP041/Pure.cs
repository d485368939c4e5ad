/*
 * Declares enumerations for defensive responses, encounter phases and hit resolution results; no
 * behavior is defined.
 */
namespace GP041 { public enum Defense { None, Block, Dodge, Reposition, Survive, Evaded, SafeRetreat }
 public enum Phase { Started, Active, Passed, Enabled, Resolving, Completed, Ended, Eligible, Witnessed, Finishable }
 public enum Resolution { Damaged, Captured, Duplicate, SuppressedContinuation, ClosedAction } }
