namespace Welsaria.Peldenor.Core.Configuration
{
  /// <summary>
  /// Describes the step of a bus device computation.
  /// </summary>
  public enum ComputationStep
  {
    /// <summary>
    /// Steps begin at 1 and increase by one in declaration order, so reordering them changes their
    /// values.
    /// </summary>
    Build = 1,
    Compose,
    Assign,
    Process,
    End
  }
}
