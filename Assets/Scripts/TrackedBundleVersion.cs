/// <summary>
/// Plain class, not a component; current is readonly, so it never changes.
/// </summary>
public class TrackedBundleVersion {

  // the app's version
  public readonly string current = "4.2";
}
