// Stand-in for AdminHammer, the admin panel that hosts this plugin's tab. It is the same maker's
// plugin and can't be had here, so it is written from the plugin's calls alone: AdminHammerApi keeps
// the tabs, the status line and the chosen target; AdminHammerUi makes plain Unity stand-in objects
// that hold what each widget shows and the handlers it was given; Panel opens a tab, writes it out
// as text and acts on what it shows, for the start and the tests. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Elrivia.AdminHammer
{
    public static class AdminHammerApi
    {
        public sealed class Tab
        {
            public string Name;
            public bool Targets;
            public Action<RectTransform> Build, Footer;
            public Action Show, Tick;
        }

        public static readonly List<Tab> Tabs = new List<Tab>();
        public static void AddTab(Tab tab) { Tabs.Add(tab); }

        public static string LastStatus { get; private set; } = "";
        public static void Status(string text)
        {
            LastStatus = text;
            Console.WriteLine("Status: " + text);
        }

        private static string _target = "";
        public static event Action TargetChanged;
        /// <summary>The player that the target picker has chosen, "" for yourself.</summary>
        public static string Target
        {
            get => _target;
            set { _target = value ?? ""; TargetChanged?.Invoke(); }
        }
    }

    /// <summary>What a widget holds beside its texts: its handlers and its marks.</summary>
    public sealed class Widget : Component
    {
        public Action Click, Double, Right;
        public Action<bool> Flip;
        public bool Selected, On, Enabled = true;
        public string Placeholder;
    }

    public static class AdminHammerUi
    {
        public static readonly Color LineSoft = new Color(1, 1, 1, 0.08f), NoColor = new Color(0, 0, 0, 0);
        // Nothing is drawn, so every colour of the theme is plain white.
        public static Color C(string name) => Color.white;

        public static RectTransform Node(Transform parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent);
            return (RectTransform)go.transform;
        }

        /// <summary>Top left corner and size, y growing downwards.</summary>
        public static RectTransform Place(RectTransform r, float x, float y, float w, float h)
        {
            r.anchoredPosition = new Vector2(x, y);
            r.sizeDelta = new Vector2(w, h);
            return r;
        }

        public static void Fill(RectTransform r, float inset)
        {
            var size = ((RectTransform)r.parent).sizeDelta;
            Place(r, inset, inset, size.x - 2 * inset, size.y - 2 * inset);
        }

        public static RectTransform Scroll(Transform parent, string name, float x, float y, float w, float h) => Place(Node(parent, name), x, y, w, h);

        public static void Clear(Transform parent)
        {
            while (parent.childCount > 0) UnityEngine.Object.Destroy(parent.GetChild(0).gameObject);
        }

        public static Image Box(Transform parent, string name, Color fill, Color line, float radius = 6) => Node(parent, name).gameObject.AddComponent<Image>();

        private static Widget Make(Component c) => c.GetComponent<Widget>() ?? c.gameObject.AddComponent<Widget>();
        public static void On(Image box, Action click) { Make(box).Click = click; }

        public static TMP_Text Text(Transform parent, string text, string font, float size, Color color,
            float x, float y, float w, float h, TextAlignmentOptions align)
        {
            var t = Node(parent, "Text").gameObject.AddComponent<TMP_Text>();
            t.text = text;
            t.fontSize = size;
            t.alignment = align;
            Place(t.rectTransform, x, y, w, h);
            return t;
        }

        // About half an em a character.
        public static float Width(TMP_Text t) => t.text.Length * t.fontSize * 0.55f;

        public static void Section(Transform parent, string text, float x, float y, float w)
        {
            Text(parent, text, "bold", 11, C("mute"), x, y, w, 18, TextAlignmentOptions.Left);
        }

        public static void Para(Transform parent, string text, float size, Color color, float x, float y, float w, float h)
        {
            Text(parent, text, "medium", size, color, x, y, w, h, TextAlignmentOptions.TopLeft).textWrappingMode = TextWrappingModes.Normal;
        }

        /// <summary>Rows of a label and its value; returns their height.</summary>
        public static float Meta(Transform parent, float x, float y, float w, (string Label, string Value)[] rows)
        {
            for (int i = 0; i < rows.Length; i++)
            {
                Text(parent, rows[i].Label, "medium", 12, C("mute"), x, y + i * 24, 90, 24, TextAlignmentOptions.Left);
                Text(parent, rows[i].Value, "medium", 12, Color.white, x + 90, y + i * 24, w - 90, 24, TextAlignmentOptions.Left);
            }
            return rows.Length * 24;
        }

        /// <summary>A key hint such as "&lt;/&gt; search"; returns the x after it.</summary>
        public static float Key(Transform parent, string key, string label, float x, float h)
        {
            return x + Width(Text(parent, "<" + key + "> " + label, "medium", 12, C("mute"), x, 0, 200, h, TextAlignmentOptions.Left)) + 18;
        }

        /// <summary>A field that shows its placeholder while empty; changed runs on each change.</summary>
        public static TMP_InputField Search(Transform parent, string placeholder, float x, float y, float w, Action<string> changed)
        {
            var go = Place(Node(parent, "Field"), x, y, w, 34).gameObject;
            go.AddComponent<Widget>().Placeholder = placeholder;
            var field = go.AddComponent<TMP_InputField>();
            field.onValueChanged.AddListener(s => changed(s));
            return field;
        }

        private static Widget Button(Transform parent, string label, float x, float y, float w, float h, Action click)
        {
            var box = Box(parent, label, C("accent"), NoColor);
            Place(box.rectTransform, x, y, w, h);
            Text(box.transform, label, "bold", 13, Color.white, 0, 0, w, h, TextAlignmentOptions.Center);
            var widget = Make(box);
            widget.Click = click;
            return widget;
        }

        public static void Primary(Transform parent, string label, float x, float y, float w, float h, Action click)
        {
            Button(parent, label, x, y, w, h, click);
        }

        public static void Secondary(Transform parent, string label, float x, float y, float w, float h, Action click, bool enabled = true)
        {
            Button(parent, label, x, y, w, h, click).Enabled = enabled;
        }

        public static void CatRow(Transform parent, string name, int count, bool selected, float y, float w, Action click)
        {
            var row = Button(parent, name, 0, y, w, 34, click);
            row.Selected = selected;
            Text(row.transform, count.ToString(), "mono", 12, C("mute"), w - 50, 0, 40, 34, TextAlignmentOptions.Right);
        }

        public static RectTransform Tile(Transform parent, Sprite icon, string name, bool selected, float x, float y, float w,
            Action click, Action doubleClick, Action rightClick)
        {
            var tile = Button(parent, name, x, y, w, 60, click);
            tile.Selected = selected;
            tile.Double = doubleClick;
            tile.Right = rightClick;
            return (RectTransform)tile.transform;
        }

        public static void Tag(RectTransform tile, string text, string style)
        {
            Text(tile, text, "bold", 10, C(style), 0, 0, 30, 16, TextAlignmentOptions.Center);
        }

        public static Image IconBox(Transform parent, Sprite icon, string name, float x, float y, float size, float radius)
        {
            var box = Box(parent, name, C("raised"), LineSoft, radius);
            Place(box.rectTransform, x, y, size, size);
            return box;
        }

        /// <summary>flipped gets the new state.</summary>
        public static void Switch(Transform parent, float x, float y, bool on, Action<bool> flipped)
        {
            var box = Box(parent, "Switch", C("raised"), LineSoft, 11);
            Place(box.rectTransform, x, y, 38, 22);
            var widget = Make(box);
            widget.On = on;
            widget.Flip = flipped;
        }
    }

    /// <summary>
    /// The panel's window, as far as the start and the tests need it: it opens one tab, writes out
    /// what it shows and acts on what it shows, found by its text.
    /// </summary>
    public sealed class Panel
    {
        private readonly AdminHammerApi.Tab _tab;
        private readonly RectTransform _area, _footer;

        /// <summary>Builds the tab once, then shows it and ticks it.</summary>
        public Panel(string tab)
        {
            _tab = AdminHammerApi.Tabs.Last(t => t.Name == tab);
            _area = AdminHammerUi.Place(AdminHammerUi.Node(null, tab), 0, 0, 1100, 559);
            _footer = AdminHammerUi.Place(AdminHammerUi.Node(null, "Footer"), 0, 559, 1100, 36);
            _tab.Build(_area);
            _tab.Footer?.Invoke(_footer);
            _tab.Show?.Invoke();
            Tick();
        }

        public void Tick() { _tab.Tick?.Invoke(); }

        /// <summary>
        /// One line a row in tree order: things whose middles line up stand on one line, left to
        /// right. [..] can be clicked ("> " when selected), {..} is a field (its placeholder, or
        /// "its text"; | when it has the focus), and "-- Name" starts a part of the tab.
        /// </summary>
        public string Write()
        {
            var lines = new List<string> { "== " + _tab.Name + (AdminHammerApi.Target.Length > 0 ? ", target " + AdminHammerApi.Target : "") };
            Block(_area, lines);
            lines.Add("-- Footer");
            Block(_footer, lines);
            return string.Join(Environment.NewLine, lines);
        }

        private static void Block(Transform parent, List<string> lines)
        {
            var row = new List<(float Left, string Text)>();
            float mid = 0;
            void Flush()
            {
                if (row.Count > 0) lines.Add(string.Join("  ", row.OrderBy(r => r.Left).Select(r => r.Text)));
                row.Clear();
            }
            for (int i = 0; i < parent.childCount; i++)
            {
                var c = (RectTransform)parent.GetChild(i);
                string shown = Shown(c);
                if (shown == null)
                {
                    if (c.childCount == 0) continue;
                    Flush();
                    lines.Add("-- " + c.name);
                    Block(c, lines);
                    continue;
                }
                float m = c.anchoredPosition.y + c.sizeDelta.y / 2;
                if (row.Count == 0 || Math.Abs(m - mid) > 3) { Flush(); mid = m; }
                row.Add((Left(c), shown));
            }
            Flush();
        }

        private static string Shown(Transform t)
        {
            var w = t.GetComponent<Widget>();
            var field = t.GetComponent<TMP_InputField>();
            string texts = Texts(t);
            if (field != null) return "{" + (field.text.Length > 0 ? "\"" + field.text + "\"" : w.Placeholder) + (field.isFocused ? "|" : "") + "}";
            if (w?.Flip != null) return "[switch " + (w.On ? "on]" : "off]");
            if (w != null) return "[" + (w.Selected ? "> " : "") + texts + "]" + (w.Enabled ? "" : " (disabled)");
            return (t.GetComponent<TMP_Text>() != null || t.GetComponent<Image>() != null) && texts.Length > 0 ? texts : null;
        }

        private static string Texts(Transform t) =>
            string.Join(" ", All(t).Select(x => x.GetComponent<TMP_Text>()?.text).Where(s => !string.IsNullOrEmpty(s)));

        private static IEnumerable<Transform> All(Transform t) =>
            new[] { t }.Concat(Enumerable.Range(0, t.childCount).SelectMany(i => All(t.GetChild(i))));

        /// <summary>Where the text starts, from its alignment in its box.</summary>
        private static float Left(RectTransform r)
        {
            var t = r.GetComponent<TMP_Text>();
            float x = r.anchoredPosition.x, spare = t == null ? 0 : r.sizeDelta.x - AdminHammerUi.Width(t);
            return t?.alignment == TextAlignmentOptions.Right ? x + spare : t?.alignment == TextAlignmentOptions.Center ? x + spare / 2 : x;
        }

        private static string Label(Widget w)
        {
            var field = w.GetComponent<TMP_InputField>();
            return field == null ? Texts(w.transform) : field.text.Length > 0 ? field.text : w.Placeholder;
        }

        /// <summary>What shows text: exactly (case aside) if anything does, else within its text.</summary>
        private List<Widget> Find(string text)
        {
            if (text.Length == 0) return new List<Widget>();
            var all = All(_area).Select(t => t.GetComponent<Widget>()).Where(w => w != null).Select(w => (Widget: w, Label: Label(w))).ToList();
            var exact = all.Where(x => string.Equals(x.Label, text, StringComparison.OrdinalIgnoreCase)).ToList();
            return (exact.Count > 0 ? exact : all.Where(x => x.Label.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)).Select(x => x.Widget).ToList();
        }

        public int Count(string text) => Find(text).Count;

        private Widget Pick(string text, int n)
        {
            var found = Find(text);
            if (found.Count < n) throw new InvalidOperationException(found.Count == 0 ? $"Nothing shows \"{text}\"" : $"Only {found.Count} things show \"{text}\"");
            // A click anywhere takes the focus from the field that had it.
            Focused()?.DeactivateInputField();
            return found[n - 1];
        }

        private static void Use(Widget w, Action action)
        {
            if (!w.Enabled) throw new InvalidOperationException($"\"{Label(w)}\" is disabled");
            if (action == null) throw new InvalidOperationException($"\"{Label(w)}\" does nothing on that");
            action();
        }

        /// <summary>A click on a field focuses it.</summary>
        public void Click(string text, int n = 1)
        {
            var w = Pick(text, n);
            var field = w.GetComponent<TMP_InputField>();
            if (field != null) field.ActivateInputField();
            else Use(w, w.Click);
        }

        public void Double(string text, int n = 1) { var w = Pick(text, n); Use(w, w.Double); }
        public void Right(string text, int n = 1) { var w = Pick(text, n); Use(w, w.Right); }

        public void Flip(int n = 1)
        {
            var switches = All(_area).Select(t => t.GetComponent<Widget>()).Where(w => w?.Flip != null).ToList();
            if (switches.Count < n) throw new InvalidOperationException($"There are {switches.Count} switches");
            Focused()?.DeactivateInputField();
            var s = switches[n - 1];
            s.On = !s.On;
            s.Flip(s.On);
        }

        private TMP_InputField Focused() => All(_area).Select(t => t.GetComponent<TMP_InputField>()).FirstOrDefault(f => f != null && f.isFocused);

        public void Type(string text)
        {
            var field = Focused() ?? throw new InvalidOperationException("No field has the focus");
            field.text += text;
        }

        public void Enter()
        {
            var field = Focused() ?? throw new InvalidOperationException("No field has the focus");
            field.onSubmit.Invoke(field.text);
        }
    }
}
