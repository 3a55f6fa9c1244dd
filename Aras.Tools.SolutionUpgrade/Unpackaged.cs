namespace Aras.Tools.SolutionUpgrade {
  /// <summary>
  /// During package upgrade to new release we need to import some items and (in AML import mode) relationships.
  /// ParentComponent and Relationship have no "set" on import failure action. So that if we import AML 
  /// we may fail (since these items are already ones in database and merge option = true for import).
  /// Hence during detection to what "packages" these items belong - we just detect they are unmanaged, i.e.
  /// belong to no solution.
  /// </summary>
  public class Unpackaged  : Package  {
  }
}
