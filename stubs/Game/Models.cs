// Stand-in for the game's run state, players, creatures and models. They hold the state that the
// host sets and the mod reads; there is no game logic.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Godot;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Entities.Powers;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Nodes.Vfx;

namespace MegaCrit.Sts2.Core.Logging
{
    public static class Log
    {
        public static void Warn(string text) => System.Console.WriteLine("[WARN] " + text);
    }
}

namespace MegaCrit.Sts2.Core.Modding
{
    /// <summary>Names the static method that the mod loader calls once the mod's assembly is loaded.</summary>
    [System.AttributeUsage(System.AttributeTargets.Class)]
    public sealed class ModInitializerAttribute : System.Attribute
    {
        public ModInitializerAttribute(string initializerMethod) => InitializerMethod = initializerMethod;

        public string InitializerMethod { get; }
    }
}

namespace MegaCrit.Sts2.Core.Context
{
    public static class LocalContext
    {
        /// <summary>The player at this machine; the host marks it.</summary>
        public static Player? LocalPlayer { get; set; }

        public static Player? GetMe(IEnumerable<Player> players) => players.FirstOrDefault(p => p == LocalPlayer);
        public static bool IsMe(Player player) => player == LocalPlayer;
        public static bool IsMe(Creature creature) => creature.Player != null && creature.Player == LocalPlayer;
    }
}

namespace MegaCrit.Sts2.Core.Runs
{
    public interface IRunState
    {
        IReadOnlyList<Player> Players { get; }
    }

    public class RunState : IRunState
    {
        public RunState(IEnumerable<Player> players) => Players = players.ToList();

        public IReadOnlyList<Player> Players { get; }
    }
}

namespace MegaCrit.Sts2.Core.Saves
{
    public class SerializableRun
    {
    }
}

namespace MegaCrit.Sts2.Core.Combat
{
    public class CombatState
    {
    }
}

namespace MegaCrit.Sts2.Core.Entities.Creatures
{
    public class Creature
    {
        public Creature(string name, int maxHp, Player? player = null)
        {
            Name = name;
            MaxHp = CurrentHp = maxHp;
            Player = player;
        }

        public string Name { get; }
        public int MaxHp { get; set; }
        public int CurrentHp { get; set; }
        public Player? Player { get; }
        public bool IsPlayer => Player != null;
    }

    public class DamageResult
    {
        public int UnblockedDamage { get; init; }
        public int BlockedDamage { get; init; }
    }
}

namespace MegaCrit.Sts2.Core.Entities.Players
{
    public class Player
    {
        public Player(CharacterModel character, int maxHp)
        {
            Character = character;
            Creature = new Creature(character.Id.Entry, maxHp, this);
        }

        public CharacterModel Character { get; }
        public Creature Creature { get; }
        public decimal Stars { get; set; }
    }
}

namespace MegaCrit.Sts2.Core.Entities.Powers
{
    public enum PowerType { None, Buff, Debuff }
}

namespace MegaCrit.Sts2.Core.Models
{
    public class ModelId
    {
        public ModelId(string entry) => Entry = entry;

        public string Entry { get; }
    }

    public class CharacterModel
    {
        public CharacterModel(string id) => Id = new ModelId(id);

        public ModelId Id { get; }
        public VfxColor SpeechBubbleColor { get; set; } = VfxColor.Orange;
        public Texture2D CharacterSelectIcon { get; } = new();
    }

    public class CardModel
    {
        public CardModel(string id, Player owner)
        {
            Id = new ModelId(id);
            Owner = owner;
        }

        public ModelId Id { get; }
        public Player Owner { get; }
        public int LastStarsSpent { get; set; }

        /// <summary>The game plays the card through this; the mod's postfix follows it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnPlayWrapper(Creature? target) { }
    }

    public class PowerModel
    {
        public PowerModel(PowerType type, Creature owner)
        {
            Type = type;
            Owner = owner;
        }

        public PowerType Type { get; }
        public Creature? Owner { get; }
    }

    public class PotionModel
    {
    }
}

namespace MegaCrit.Sts2.Core.Rewards
{
    public abstract class Reward { }
    public class CardReward : Reward { }
    public class SpecialCardReward : Reward { }
    public class RelicReward : Reward { }
    public class GoldReward : Reward { }
}

namespace MegaCrit.Sts2.Core.Rooms
{
    public enum RoomType { Monster, Elite, Boss, RestSite, Event, Shop, Treasure }

    public abstract class AbstractRoom
    {
        public abstract RoomType RoomType { get; }
    }

    public class CombatRoom : AbstractRoom
    {
        public CombatRoom(RoomType roomType) => RoomType = roomType;

        public override RoomType RoomType { get; }
    }

    public class RestSiteRoom : AbstractRoom { public override RoomType RoomType => RoomType.RestSite; }
    public class EventRoom : AbstractRoom { public override RoomType RoomType => RoomType.Event; }
    public class MerchantRoom : AbstractRoom { public override RoomType RoomType => RoomType.Shop; }
    public class TreasureRoom : AbstractRoom { public override RoomType RoomType => RoomType.Treasure; }
}
