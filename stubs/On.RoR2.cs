// Stand-in for the game's generated hooks (On.RoR2): the AttemptGrant event, and the chain that the
// game's GenericPickupController.AttemptGrant runs through, the hook added last outermost.
namespace On.RoR2
{
    public static class GenericPickupController
    {
        public delegate void orig_AttemptGrant(global::RoR2.GenericPickupController self, global::RoR2.CharacterBody body);

        public delegate void hook_AttemptGrant(orig_AttemptGrant orig, global::RoR2.GenericPickupController self, global::RoR2.CharacterBody body);

        public static event hook_AttemptGrant AttemptGrant;

        internal static void Invoke(orig_AttemptGrant orig, global::RoR2.GenericPickupController self, global::RoR2.CharacterBody body)
        {
            foreach (hook_AttemptGrant hook in AttemptGrant?.GetInvocationList() ?? new hook_AttemptGrant[0])
            {
                orig_AttemptGrant next = orig;
                orig = (controller, grantedBody) => hook(next, controller, grantedBody);
            }

            orig(self, body);
        }
    }
}
