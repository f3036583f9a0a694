namespace ShorterLoading;

// Mirror of BepInEx's ConfigurationManagerAttributes, member names the configuration manager reads
// by name.
internal sealed class ConfigurationManagerAttributes
{
  /// <summary>
  /// Nullable, so an unset value stays distinct from false.
  /// </summary>
  public bool? ReadOnly;
}
