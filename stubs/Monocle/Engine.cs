// Stand-in for the game engine's core (Monocle): the frame loop, scenes, entities, components and
// coroutines, with the engine's deferred entity lists.
using System.Collections;
using Celeste.Mod.ImGuiHelper;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Monocle;

public class Engine {
    public static Engine Instance { get; private set; }
    public static GraphicsDeviceManager Graphics { get; private set; }
    public static string ContentDirectory { get; set; } = "Content";
    public static Matrix ScreenMatrix => Matrix.Identity;
    public static float RawDeltaTime => 1f / 60f;
    public static float DeltaTime => RawDeltaTime;

    private static Scene? scene;

    /// <summary>Ends the current scene and begins the new one at once.</summary>
    public static Scene Scene {
        get => scene;
        set {
            scene?.End();
            scene = value;
            scene?.Begin();
        }
    }

    public GraphicsDevice GraphicsDevice => Graphics.GraphicsDevice;
    public bool IsMouseVisible;

    public Engine() {
        Instance = this;
        // One graphics device for the process, as in the game: effects made on it stay usable.
        Graphics ??= new GraphicsDeviceManager();
        Draw.SpriteBatch = new SpriteBatch(GraphicsDevice);
    }

    /// <summary>One frame: input, the scene's update, then the render pass and the ImGui frame.</summary>
    public void Frame() {
        GraphicsDevice.Screen.Clear();
        MInput.Update();
        Scene?.Update();
        On.Monocle.Engine.InvokeRenderCore(this, RenderCore);
        ImGuiManager.Render(GraphicsDevice.Screen);
    }

    protected virtual void RenderCore() {
        if (Scene == null) return;
        Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp, DepthStencilState.Default,
            RasterizerState.CullNone, null, ScreenMatrix);
        Scene.Render();
        Draw.SpriteBatch.End();
    }
}

public class Scene {
    public readonly EntityList Entities;
    public readonly Tracker Tracker;
    public float RawTimeActive;
    public bool Paused;

    public Scene() {
        Entities = new EntityList(this);
        Tracker = new Tracker(this);
    }

    public virtual void Begin() { }

    public virtual void End() {
        foreach (Entity entity in Entities.ToArray()) entity.SceneEnd(this);
    }

    public virtual void Update() {
        RawTimeActive += Engine.RawDeltaTime;
        Entities.UpdateLists();
        if (!Paused) Entities.Update();
        Entities.UpdateLists();
    }

    public virtual void Render() => Entities.Render();

    public void Add(Entity entity) => Entities.Add(entity);

    public void Remove(Entity entity) => Entities.Remove(entity);
}

/// <summary>Adds and removes take effect at the next UpdateLists, as in the engine.</summary>
public class EntityList : IEnumerable<Entity> {
    private readonly Scene scene;
    private readonly List<Entity> entities = new(), toAdd = new(), toRemove = new();

    internal EntityList(Scene scene) => this.scene = scene;

    public void Add(Entity entity) {
        if (!entities.Contains(entity) && !toAdd.Contains(entity)) toAdd.Add(entity);
    }

    public void Remove(Entity entity) {
        if (toAdd.Remove(entity)) return;
        if (entities.Contains(entity) && !toRemove.Contains(entity)) toRemove.Add(entity);
    }

    public void UpdateLists() {
        while (toAdd.Count > 0 || toRemove.Count > 0) {
            Entity[] added = toAdd.ToArray(), removed = toRemove.ToArray();
            toAdd.Clear();
            toRemove.Clear();
            foreach (Entity entity in added) {
                entities.Add(entity);
                entity.Added(scene);
            }
            foreach (Entity entity in removed) {
                entities.Remove(entity);
                entity.Removed(scene);
            }
        }
    }

    public T? FindFirst<T>() where T : Entity => entities.OfType<T>().FirstOrDefault();

    internal void Update() {
        foreach (Entity entity in entities.ToArray()) {
            if (entity.Active && entity.Scene == scene) entity.Update();
        }
    }

    /// <summary>Deeper entities are drawn first, so a lower Depth is in front.</summary>
    internal void Render() {
        foreach (Entity entity in entities.OrderByDescending(e => e.Depth).ToArray()) {
            if (entity.Visible) entity.Render();
        }
    }

    public IEnumerator<Entity> GetEnumerator() => entities.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class Tracker {
    private readonly Scene scene;

    internal Tracker(Scene scene) => this.scene = scene;

    public T? GetEntity<T>() where T : Entity => scene.Entities.FindFirst<T>();
}

public class Entity {
    public Scene? Scene;
    public Vector2 Position;
    public bool Active = true, Visible = true;
    public int Depth;
    private readonly List<Component> components = new();

    public virtual void Added(Scene scene) => Scene = scene;

    public virtual void Removed(Scene scene) => Scene = null;

    public virtual void SceneEnd(Scene scene) { }

    public virtual void Update() {
        foreach (Component component in components.ToArray()) {
            if (component.Entity == this) component.Update();
        }
    }

    public virtual void Render() { }

    public void Add(Component component) {
        components.Add(component);
        component.Entity = this;
    }

    public void Remove(Component component) {
        if (components.Remove(component)) component.Entity = null;
    }

    public void RemoveSelf() => Scene?.Remove(this);
}

public class Component {
    public Entity? Entity;

    public virtual void Update() { }

    public void RemoveSelf() => Entity?.Remove(this);
}

/// <summary>
/// Runs an enumerator a step each frame: `yield return null` waits a frame, a float waits that many
/// seconds, and a yielded enumerator runs nested until it ends.
/// </summary>
public class Coroutine : Component {
    public Stack<IEnumerator> enumerators = new();
    public bool RemoveOnComplete;
    private float waitTimer;

    public Coroutine(IEnumerator functionCall, bool removeOnComplete = true) {
        enumerators.Push(functionCall);
        RemoveOnComplete = removeOnComplete;
    }

    public Coroutine(bool removeOnComplete = true) => RemoveOnComplete = removeOnComplete;

    public override void Update() {
        if (waitTimer > 0f) {
            waitTimer -= Engine.DeltaTime;
            return;
        }

        while (enumerators.Count > 0) {
            IEnumerator now = enumerators.Peek();
            if (!now.MoveNext()) {
                enumerators.Pop();
                continue;
            }
            if (now.Current is IEnumerator nested) {
                enumerators.Push(nested);
                continue;
            }
            if (now.Current is float seconds) waitTimer = seconds;
            return;
        }

        if (RemoveOnComplete) RemoveSelf();
    }

    public void Replace(IEnumerator functionCall) {
        enumerators.Clear();
        enumerators.Push(functionCall);
        waitTimer = 0f;
    }
}

/// <summary>A state number; entering a state with a coroutine restarts currentCoroutine with it.</summary>
public class StateMachine : Component {
    private readonly Dictionary<int, Func<IEnumerator>> coroutines = new();
    public readonly Coroutine currentCoroutine = new(removeOnComplete: false);
    private int state;

    public int State {
        get => state;
        set {
            state = value;
            if (coroutines.TryGetValue(value, out var coroutine)) currentCoroutine.Replace(coroutine());
            else currentCoroutine.enumerators.Clear();
        }
    }

    public void SetCallbacks(int state, Func<IEnumerator> coroutine) => coroutines[state] = coroutine;

    public override void Update() => currentCoroutine.Update();
}
