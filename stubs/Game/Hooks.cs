// Stand-in for the game's hooks, which the mod patches with Harmony. The game itself cannot be
// had here: these methods are the points where the game would call them, each found once by the
// name and flags that VoicePatch.Register uses, with the parameters its handler binds by name.
// The host (example/) calls them as a run goes on. They do nothing themselves.
using System.Runtime.CompilerServices;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Rewards;
using MegaCrit.Sts2.Core.Rooms;
using MegaCrit.Sts2.Core.Runs;

namespace MegaCrit.Sts2.Core.Hooks
{
    public static class Hook
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AfterDamageReceived(IRunState runState, Creature target, DamageResult result) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AfterPowerAmountChanged(PowerModel power, decimal amount, Creature? applier) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void BeforeCombatStart(IRunState runState, CombatState combatState) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AfterCombatVictory(IRunState runState, CombatState combatState) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AfterDeath(IRunState runState, Creature creature) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AfterRoomEntered(IRunState runState, AbstractRoom room) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AfterRewardTaken(IRunState runState, Player player, Reward reward) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void BeforePotionUsed(IRunState runState, CombatState? combatState, PotionModel potion, Creature? target) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AfterPotionUsed(IRunState runState, CombatState? combatState, PotionModel potion, Creature? target) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AfterRestSiteSmith(Player player) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AfterItemPurchased(Player player) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AfterOrbChanneled(Player player) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AfterOrbEvoked(Player player) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AfterSummon(Player summoner) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AfterPlayerTurnStart(Player player) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void BeforeTurnEnd(IRunState runState) { }
    }
}

namespace MegaCrit.Sts2.Core.Commands
{
    public static class PlayerCmd
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void GainStars(decimal amount, Player player) => player.Stars += amount;
    }
}
