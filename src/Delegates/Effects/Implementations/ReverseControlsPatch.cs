using HarmonyLib;

namespace PriroTia.Delegates.Effects.Implementations
{
    /// <summary>
    /// While the reverse-controls effect is active, negate the per-frame heading
    /// <c>ndt</c> of <see cref="FPSController"/> after each <see cref="FPSController.Move"/>.
    /// </summary>
    [HarmonyPatch(typeof(FPSController), nameof(FPSController.Move))]
    internal static class ReverseControlsPatch
    {
        /// <summary>
        /// A postfix runs after the original Move, so the negated heading is what later code in the
        /// frame reads.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(FPSController __instance)
        {
            // Checked first so the patch costs nothing while the effect is off.
            if (!ReverseControls.Active)
                return;
            try
            {
                // Negating again would restore the heading, so this must run once per Move call.
                __instance.ndt = -__instance.ndt;
            }
            catch
            {
                // Never let menu / no-player cases throw inside the tick.
            }
        }
    }
}
