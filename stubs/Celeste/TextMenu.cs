// Stand-in for the game's menus (Celeste.TextMenu and its items, TextMenuExt's sub-header, the
// loader's search tooltip): a vertical list driven by the menu inputs, drawn as text.
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste;

public class TextMenu : Entity {
    public enum InnerContentMode { OneColumn, TwoColumn }

    public readonly List<Item> Items = new();
    public int Selection = -1;
    public float Alpha = 1f;
    public InnerContentMode InnerContent;
    public Color HighlightColor = Color.Yellow;

    public TextMenu() => Depth = -100;

    public float Width => Items.Count == 0 ? 0f : Items.Max(item => item.LeftWidth() + item.RightWidth());

    public TextMenu Add(Item item) {
        Items.Add(item);
        item.Container = this;
        item.Added();
        if (Selection < 0 && item.Selectable) Selection = Items.Count - 1;
        return this;
    }

    private Item? Current => Selection >= 0 && Selection < Items.Count ? Items[Selection] : null;

    private void MoveSelection(int direction) {
        for (int i = Selection + direction; i >= 0 && i < Items.Count; i += direction) {
            if (!Items[i].Selectable || Items[i].Disabled) continue;
            Current?.OnLeave?.Invoke();
            Selection = i;
            Audio.Play("event:/ui/main/rollover_" + (direction < 0 ? "up" : "down"));
            Current!.OnEnter?.Invoke();
            return;
        }
    }

    public override void Update() {
        base.Update();
        // Cancel is not read here, while the game's menu runs its OnCancel action when the cancel
        // button is pressed.
        if (Input.MenuDown.Pressed) MoveSelection(1);
        else if (Input.MenuUp.Pressed) MoveSelection(-1);
        else if (Current is { Disabled: false } item) {
            if (Input.MenuLeft.Pressed) item.LeftPressed();
            else if (Input.MenuRight.Pressed) item.RightPressed();
            else if (Input.MenuConfirm.Pressed) item.ConfirmPressed();
        }
        foreach (Item item in Items.ToArray()) {
            item.ValueWiggler.Update();
            item.Update();
        }
    }

    public override void Render() {
        if (Alpha <= 0f) return;
        // Items are centred on the 1920x1080 screen here, whatever the entity's Position, while
        // the game's menu is placed by its Position and justify.
        float y = 540f - Items.Sum(item => item.Height()) / 2f;
        float x = 960f - Width / 2f;
        for (int i = 0; i < Items.Count; i++) {
            float height = Items[i].Height();
            if (height > 0f) Items[i].Render(new Vector2(x, y + height / 2f), i == Selection);
            y += height;
        }
    }

    public abstract class Item {
        public TextMenu Container;
        public bool Selectable, Disabled;
        public Action? OnEnter, OnLeave;
        public readonly Wiggler ValueWiggler = new();

        public virtual void Added() { }
        public virtual void ConfirmPressed() { }
        public virtual void LeftPressed() { }
        public virtual void RightPressed() { }
        public virtual void Update() { }
        public virtual float LeftWidth() => 0f;
        public virtual float RightWidth() => 0f;
        public virtual float Height() => 0f;
        public virtual void Render(Vector2 position, bool highlighted) { }

        protected Color ItemColor(bool highlighted) =>
            (Disabled ? Color.DarkSlateGray : highlighted ? Container.HighlightColor : Color.White) * Container.Alpha;
    }

    public class Header : Item {
        private readonly string title;

        public Header(string title) => this.title = title;

        public override float LeftWidth() => ActiveFont.Measure(title).X * 2f;
        public override float Height() => ActiveFont.LineHeight * 2f;

        public override void Render(Vector2 position, bool highlighted) =>
            ActiveFont.DrawOutline(title, position + new Vector2(Container.Width / 2f, 0f), new Vector2(0.5f, 0.5f), Vector2.One * 2f,
                Color.White * Container.Alpha, 2f, Color.Black * Container.Alpha);
    }

    public class Button : Item {
        private readonly string label;
        public string ConfirmSfx = "event:/ui/main/button_select";
        private Action? onPressed;

        public Button(string label) {
            this.label = label;
            Selectable = true;
        }

        public Button Pressed(Action action) {
            onPressed = action;
            return this;
        }

        public override void ConfirmPressed() {
            Audio.Play(ConfirmSfx);
            onPressed?.Invoke();
        }

        public override float LeftWidth() => ActiveFont.Measure(label).X;
        public override float Height() => ActiveFont.LineHeight;

        public override void Render(Vector2 position, bool highlighted) =>
            ActiveFont.DrawOutline(label, position, new Vector2(0f, 0.5f), Vector2.One, ItemColor(highlighted), 2f, Color.Black * Container.Alpha);
    }

    /// <summary>A label with one of a list of values, stepped by left and right; confirm steps forward, wrapping.</summary>
    public class Option<T> : Item {
        private readonly string label;
        public readonly List<Tuple<string, T>> Values = new();
        public int Index, PreviousIndex;
        private Action<T>? onValueChange;

        public Option(string label) {
            this.label = label;
            Selectable = true;
        }

        public Option<T> Add(string text, T value, bool selected = false) {
            Values.Add(Tuple.Create(text, value));
            if (selected) PreviousIndex = Index = Values.Count - 1;
            return this;
        }

        public Option<T> Change(Action<T> action) {
            onValueChange = action;
            return this;
        }

        private void Step(int index, string sfx) {
            PreviousIndex = Index;
            Index = index;
            Audio.Play(sfx);
            ValueWiggler.Start();
            onValueChange?.Invoke(Values[Index].Item2);
        }

        public override void LeftPressed() {
            if (Index > 0) Step(Index - 1, "event:/ui/main/button_toggle_off");
        }

        public override void RightPressed() {
            if (Index < Values.Count - 1) Step(Index + 1, "event:/ui/main/button_toggle_on");
        }

        public override void ConfirmPressed() {
            // Here confirm steps forward through any number of values, wrapping, and always plays
            // the toggle-on sound. The game's option only flips on confirm when it has exactly two
            // values, and plays toggle-off when turning off.
            if (Values.Count > 0) Step((Index + 1) % Values.Count, "event:/ui/main/button_toggle_on");
        }

        public override float LeftWidth() => ActiveFont.Measure(label).X + 32f;
        public override float RightWidth() => Values.Count == 0 ? 0f : Values.Max(v => ActiveFont.Measure(v.Item1).X) + 120f;
        public override float Height() => ActiveFont.LineHeight;

        public override void Render(Vector2 position, bool highlighted) {
            Color color = ItemColor(highlighted);
            Color stroke = Color.Black * Container.Alpha;
            ActiveFont.DrawOutline(label, position, new Vector2(0f, 0.5f), Vector2.One, color, 2f, stroke);
            if (Values.Count == 0) return;
            string value = (Index > 0 ? "< " : "") + Values[Index].Item1 + (Index < Values.Count - 1 ? " >" : "");
            ActiveFont.DrawOutline(value, position + new Vector2(Container.Width - RightWidth() / 2f, 0f), new Vector2(0.5f, 0.5f),
                Vector2.One * 0.8f, color, 2f, stroke);
        }
    }

    public class OnOff : Option<bool> {
        public OnOff(string label, bool on) : base(label) {
            Add(Dialog.Clean("options_off"), false, !on);
            Add(Dialog.Clean("options_on"), true, on);
        }
    }

    public class Slider : Option<int> {
        public Slider(string label, Func<int, string> values, int min, int max, int value = -1) : base(label) {
            for (int i = min; i <= max; i++) Add(values(i), i, value == i);
        }
    }
}

public static class TextMenuExt {
    /// <summary>A sub-header that eases in while FadeVisible is set and out while it is not.</summary>
    public class EaseInSubHeaderExt : TextMenu.Item {
        public string Title;
        public Color TextColor = Color.Gray;
        public float HeightExtra;
        public bool FadeVisible;
        private float alpha;

        public EaseInSubHeaderExt(string title, bool initiallyVisible, TextMenu containingMenu) {
            Title = title;
            Container = containingMenu;
            FadeVisible = initiallyVisible;
            alpha = initiallyVisible ? 1f : 0f;
        }

        public override void Update() => alpha = Calc.Approach(alpha, FadeVisible ? 1f : 0f, Engine.RawDeltaTime * 3f);

        public override float Height() => (ActiveFont.LineHeight * 0.6f + HeightExtra) * Ease.CubeInOut(alpha);

        public override void Render(Vector2 position, bool highlighted) =>
            ActiveFont.Draw(Title, position, new Vector2(0f, 0.5f), Vector2.One * 0.6f, TextColor * alpha * Container.Alpha);
    }
}

/// <summary>The loader's hint at the top of Mod Options that typing searches the list.</summary>
public class SearchToolTip : TextMenu.Item {
    private readonly string text = Dialog.Clean("MODOPTIONS_SEARCH_TOOLTIP");

    public override float LeftWidth() => ActiveFont.Measure(text).X * 0.6f;
    public override float Height() => ActiveFont.LineHeight * 0.6f;

    public override void Render(Vector2 position, bool highlighted) =>
        ActiveFont.Draw(text, position, new Vector2(0f, 0.5f), Vector2.One * 0.6f, Color.White);
}
