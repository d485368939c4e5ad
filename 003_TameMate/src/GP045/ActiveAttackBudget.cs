namespace GP045 {
 /// <summary>Start of the threat attack window now being counted.</summary>
 public struct ActiveAttackBudget {
  public long Start;
  public void Begin(long now) { Start = now; }
 }
}
