// Stand-in for the game's scene nodes: the run, the main game node, character select, the combat
// room and its visual effects. They are plain Godot nodes that keep what is set on them.
using System.Runtime.CompilerServices;
using Godot;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Saves;

namespace MegaCrit.Sts2.Core.Nodes
{
    public class NRun : Control
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShowGameOverScreen(SerializableRun serializableRun) { }
    }

    public class NGame : Node
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReturnToMainMenu() { }
    }
}

namespace MegaCrit.Sts2.Core.Nodes.Screens.CharacterSelect
{
    public class NCharacterSelectScreen : Control
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SelectCharacter(CharacterModel characterModel) { }
    }
}

namespace MegaCrit.Sts2.Core.Nodes.Rooms
{
    /// <summary>The combat room's node; Instance is the one in the scene tree, if any.</summary>
    public class NCombatRoom : Control
    {
        public NCombatRoom()
        {
            Name = "CombatRoom";
            AddChild(CombatVfxContainer);
        }

        public static NCombatRoom? Instance { get; private set; }
        public Node2D CombatVfxContainer { get; } = new() { Name = "CombatVfxContainer" };

        public override void _EnterTree() => Instance = this;

        public override void _ExitTree()
        {
            if (Instance == this) Instance = null;
        }
    }
}

namespace MegaCrit.Sts2.Core.Nodes.Vfx
{
    public enum VfxColor { Red, Orange }

    public class NBlockSparkVfx : Node2D
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static NBlockSparkVfx? Create(Creature target) => new() { Name = "BlockSparkVfx" };
    }

    /// <summary>A speech bubble over a creature: the text in a child named Text, its sprites Bubble and Shadow. It frees itself after the given time.</summary>
    public class NSpeechBubbleVfx : Node2D
    {
        public Creature? Speaker { get; private set; }
        public VfxColor Color { get; private set; }

        public static NSpeechBubbleVfx? Create(string text, Creature creature, double seconds, VfxColor color)
        {
            var vfx = new NSpeechBubbleVfx { Name = "SpeechBubbleVfx", Speaker = creature, Color = color };
            vfx.AddChild(new Sprite2D { Name = "Shadow", Texture = new Texture2D(), Material = new Material() });
            vfx.AddChild(new Sprite2D { Name = "Bubble", Texture = new Texture2D(), Material = new Material() });
            vfx.AddChild(new RichTextLabel { Name = "Text", Text = text });
            ((SceneTree)Engine.GetMainLoop()).CreateTimer(seconds).Timeout += vfx.QueueFree;
            return vfx;
        }
    }
}
