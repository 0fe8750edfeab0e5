// Stand-in for Godot's node classes (GodotSharp). Nodes keep what is set on them so that the host
// and the tests can read it back; nothing is drawn.
using System;
using System.Collections.Generic;

namespace Godot
{
    public class GodotObject
    {
        private bool _freed;

        public static bool IsInstanceValid(GodotObject? instance) => instance != null && !instance._freed;

        internal void MarkFreed() => _freed = true;
    }

    public class Node : GodotObject
    {
        public enum ProcessModeEnum { Inherit, Pausable, WhenPaused, Always, Disabled }

        private readonly List<Node> _children = new();
        private Node? _parent;
        private SceneTree? _tree;

        public string Name { get; set; } = "";
        public ProcessModeEnum ProcessMode { get; set; }

        /// <summary>
        /// Godot refuses a node that already has a parent. This stub takes it anyway, and the node
        /// stays in its old parent's children list too.
        /// </summary>
        public void AddChild(Node node)
        {
            node._parent = this;
            _children.Add(node);
            if (_tree != null) node.EnterTree(_tree);
        }

        public Node? GetParent() => _parent;
        public int GetChildCount() => _children.Count;
        public Node GetChild(int idx) => _children[idx];
        public bool IsInsideTree() => _tree != null;

        /// <summary>"%Name" finds the descendant of that name.</summary>
        public T? GetNodeOrNull<T>(string path) where T : class
        {
            string name = path.TrimStart('%');
            foreach (var child in _children)
            {
                if (child.Name == name && child is T found) return found;
                if (child.GetNodeOrNull<T>(name) is T deeper) return deeper;
            }
            return null;
        }

        /// <summary>Frees the node and its children at the end of the current frame.</summary>
        public void QueueFree() => ((SceneTree)Engine.GetMainLoop()).QueueDelete(this);

        public virtual void _EnterTree() { }
        public virtual void _ExitTree() { }

        internal virtual void Tick(double delta) { }

        internal void EnterTree(SceneTree tree)
        {
            _tree = tree;
            tree.NodesInTree.Add(this);
            _EnterTree();
            foreach (var child in _children.ToArray()) child.EnterTree(tree);
        }

        internal void Free()
        {
            if (!IsInstanceValid(this)) return;
            foreach (var child in _children.ToArray()) child.Free();
            if (_tree != null)
            {
                _tree.NodesInTree.Remove(this);
                _tree = null;
                _ExitTree();
            }
            _parent?._children.Remove(this);
            _parent = null;
            MarkFreed();
        }
    }

    public class Window : Node
    {
        /// <summary>
        /// Fixed at 1920 by 1080 unless it is set; Godot's window takes its size from the project
        /// settings.
        /// </summary>
        public Vector2 Size { get; set; } = new(1920f, 1080f);

        public Rect2 GetVisibleRect() => new(Vector2.Zero, Size);
    }

    public class CanvasLayer : Node
    {
        public int Layer { get; set; } = 1;
    }

    /// <summary>Counts its wait time while it may process, and starts on entering the tree when Autostart is set.</summary>
    public class Timer : Node
    {
        private double _timeLeft;
        private bool _running;

        public double WaitTime { get; set; } = 1.0;
        public bool Autostart { get; set; }
        public event Action? Timeout;

        public void Start()
        {
            _timeLeft = WaitTime;
            _running = true;
        }

        public override void _EnterTree()
        {
            if (Autostart) Start();
        }

        internal override void Tick(double delta)
        {
            if (!_running) return;
            _timeLeft -= delta;
            if (_timeLeft > 0) return;
            _timeLeft += WaitTime;
            Timeout?.Invoke();
        }
    }

    /// <summary>Plays its stream from the given position; the position moves on with the frames unless paused.</summary>
    public class AudioStreamPlayer : Node
    {
        private double _position;

        public AudioStream? Stream { get; set; }
        public float VolumeDb { get; set; }
        public bool StreamPaused { get; set; }
        public bool Playing { get; private set; }

        public void Play(float fromPosition = 0f)
        {
            Playing = Stream != null;
            _position = fromPosition;
        }

        public double GetPlaybackPosition() => _position;

        internal override void Tick(double delta)
        {
            if (Playing && !StreamPaused) _position += delta;
        }
    }

    public class CanvasItem : Node
    {
        public bool Visible { get; set; } = true;
        public Color Modulate { get; set; } = Colors.White;
        public Material? Material { get; set; }

        public bool IsVisibleInTree()
        {
            for (Node? n = this; n != null; n = n.GetParent())
                if (n is CanvasItem { Visible: false }) return false;
            return IsInsideTree();
        }
    }

    public class Node2D : CanvasItem
    {
        public Vector2 Position { get; set; }
    }

    public class Sprite2D : Node2D
    {
        public Texture2D? Texture { get; set; }
    }

    public class Control : CanvasItem
    {
        private readonly Dictionary<string, object> _themeOverrides = new();

        public Vector2 Position { get; set; }
        public Vector2 Size { get; set; }
        public Vector2 PivotOffset { get; set; }
        public float Rotation { get; set; }
        public bool ClipContents { get; set; }

        public void AddThemeColorOverride(string name, Color color) => _themeOverrides[name] = color;
        public void AddThemeConstantOverride(string name, int constant) => _themeOverrides[name] = constant;
        public void AddThemeFontSizeOverride(string name, int fontSize) => _themeOverrides[name] = fontSize;
        public void AddThemeFontOverride(string name, Font font) => _themeOverrides[name] = font;
        public void AddThemeStyleboxOverride(string name, StyleBox stylebox) => _themeOverrides[name] = stylebox;
        public void RemoveThemeFontOverride(string name) => _themeOverrides.Remove(name);

        /// <summary>
        /// Only overrides are kept. With none, white or null comes back, where Godot would fall
        /// back to the theme.
        /// </summary>
        public Color GetThemeColor(string name) => _themeOverrides.TryGetValue(name, out var c) ? (Color)c : Colors.White;
        public Font? GetThemeFont(string name) => _themeOverrides.TryGetValue(name, out var f) ? (Font)f : null;
        public StyleBox? GetThemeStylebox(string name) => _themeOverrides.TryGetValue(name, out var s) ? (StyleBox)s : null;
    }

    public class Panel : Control
    {
    }

    public class ColorRect : Control
    {
        public Color Color { get; set; } = Colors.White;
    }

    public class RichTextLabel : Control
    {
        public string Text { get; set; } = "";
        public bool BbcodeEnabled { get; set; }
        public bool ScrollActive { get; set; } = true;
        public float VisibleRatio { get; set; } = 1f;
    }

    public class TextureRect : Control
    {
        public enum ExpandModeEnum { KeepSize, IgnoreSize }
        public enum StretchModeEnum { Scale, KeepAspectCentered }

        public Texture2D? Texture { get; set; }
        public ExpandModeEnum ExpandMode { get; set; }
        public StretchModeEnum StretchMode { get; set; }
    }
}
