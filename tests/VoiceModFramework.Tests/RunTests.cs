/*
 * Drives whole runs through Mod.Run and checks, with Expect, which voice category each step plays,
 * where null means silence. The tests cover out-of-combat rooms and rewards, the switches that
 * mute them, character select, and the menu after a finished run.
 */
using Xunit;

namespace VoiceModFramework.Tests
{
    public class RunTests : ModTest
    {
        public RunTests(ModFixture mod) : base(mod) { }

        [Fact]
        public void Rooms_rewards_potions_the_smith_and_the_shop_speak_out_of_combat()
        {
            // A cooldown of 0 lets every step in the list speak, so each expected silence comes
            // from a rule rather than from the cooldown.
            Mod.Set("global_cooldown", "0", "1");
            Mod.Run("players IRONCLAD");
            Expect(("room rest", "rest_site"), ("room event", "event"), ("room shop", "shop"), ("room treasure", null),
                ("reward card", "card_reward"), ("reward special", "card_reward"), ("reward relic", "relic_get"), ("reward gold", null),
                ("potion start", null), ("potion end", "potion_use"), ("smith", "card_upgrade"), ("buy", "shop_buy"));
            Mod.Set("enable_noncombat_voice", "false", "true");
            Expect(("room rest", null), ("buy", null));
            Mod.Set("enable_reward_voice", "false", "true");
            Expect(("reward relic", null));
        }

        [Fact]
        public void Character_select_speaks_once_a_visit_for_a_character_with_a_pack()
        {
            // SILENT has no pack. Ironclad speaks on its first selection but not when selected
            // again, and speaks once more after a visit to the menu.
            Expect(("select SILENT", null), ("select IRONCLAD", "char_select"), ("select IRONCLAD", null), ("menu", null),
                ("select IRONCLAD", "char_select"));
        }

        [Fact]
        public void Back_at_the_main_menu_the_finished_run_is_silent()
        {
            Mod.InCombat();
            Mod.Run("turn 80", "menu");
            Expect(("card STRIKE", null), ("damage 5 0", null), ("kill", null), ("turn 10", null));
        }
    }
}
