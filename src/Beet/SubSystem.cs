/*
 * Base for components that report an on flag and a failure state.
 */
namespace Beet
{
  public abstract class SubSystem
  {
    public bool On { get; protected set; }
    public SubSystemFailure Failure { get; protected set; }
    /// <summary>
    /// Any failure other than None or Unspecified counts as fatal.
    /// </summary>
    public bool FailureIsFatal { get { return Failure != SubSystemFailure.None && Failure != SubSystemFailure.Unspecified; } }

    public virtual void RefreshState() { }
  }
}
