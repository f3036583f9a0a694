/*
 * Threshold rules for the portal wait: when to move the player, when a distant wait may end early,
 * when the cooldown is done, what counts as a jump, and how a finished wait is classified.
 */
namespace ShorterLoading
{
    internal static class PortalRules
    {
        internal const float FadeGate = 2f;
        internal const float DistantGate = 8f;
        internal const float NoFloorFallback = 15f;
        internal const float GameCooldown = 2f;
        internal const float JumpDistance = 100f;
        private const float Early = 0.5f;

        internal static bool MoveNow(float timer, bool black)
        {
            return timer < FadeGate && black;
        }

        internal static bool EndWaitNow(bool distant, float timer, bool areaReady, bool objectsSettled)
        {
            return distant && timer > FadeGate && timer < DistantGate && areaReady && objectsSettled;
        }

        internal static bool CooldownDone(float cooldown, float setting)
        {
            return cooldown < GameCooldown && cooldown >= setting;
        }

        internal static bool IsJump(float distance)
        {
            return distance > JumpDistance;
        }

        /// <summary>
        /// Checked in order: a negative timer is Unknown, then a lift by ShorterLoading, then the
        /// game's cases. Early widens each boundary by half a second: without floor, 14.5 means no
        /// floor; otherwise 8.5 or more is GameAreaLate, 7.5 up to 8.5 is Game, and lower is
        /// SteadyFrame or OtherMod.
        /// </summary>
        internal static WaitEnding Ending(float lastTimer, bool liftedByShorterLoading, bool steadyFrame, bool floor)
        {
            if (lastTimer < 0f) return WaitEnding.Unknown;
            bool noFloor = !floor && lastTimer + Early >= NoFloorFallback;
            if (liftedByShorterLoading)
            {
                return noFloor ? WaitEnding.ShorterLoadingThenNoFloor : WaitEnding.ShorterLoading;
            }
            if (noFloor) return WaitEnding.GameNoFloor;
            if (lastTimer >= DistantGate + Early) return WaitEnding.GameAreaLate;
            if (lastTimer + Early >= DistantGate) return WaitEnding.Game;
            return steadyFrame ? WaitEnding.SteadyFrame : WaitEnding.OtherMod;
        }
    }
}
