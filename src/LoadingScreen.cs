namespace ShorterLoading;

// Whether the loading screen is up for this player's respawn or portal arrival.
internal static class LoadingScreen
{
  // No local player yet while the game waits for the respawn.
  internal static bool RespawnPending() =>
      Player.m_localPlayer == null && Game.instance != null && Game.instance.WaitingForRespawn();

  internal static bool Loading() => RespawnPending() || PortalArriving();

  internal static bool PortalArriving()
  {
    var cfg = ShorterLoadingPlugin.Cfg;
    // Off while SteadyFrame.PortalLoading holds or PortalRush is turned off.
    return !SteadyFrame.PortalLoading && cfg.PortalRush.Value && Portal.Arriving();
  }

  internal static bool CanRush() => ShorterLoadingPlugin.Cfg.Enabled.Value && Loading() && Black();

  // The loading screen is fully black.
  internal static bool Black()
  {
    // Intro screens show on the black loading screen as well; lifting then would pop them open.
    if (CinematicsManager.s_instance != null && CinematicsManager.IsPlaying() ||
        TextViewer.IsShowingIntro()) return false;
    // Without a Hud the screen counts as black; otherwise alpha must be 0.99 or above.
    return Hud.instance == null || Hud.instance.m_loadingScreen.alpha >= 0.99f;
  }
}
