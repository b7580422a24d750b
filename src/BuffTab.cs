/*
 * Builds and runs a status-effect tab inside the admin panel: a left rail of saved profiles and
 * categories, a toolbar and a grid of effect tiles in the middle, and an inspector on the right
 * for the selected effect. Build must run first, because it creates the containers that every
 * Paint method clears and refills; after that, Show picks a selection and paints, and Tick
 * refreshes the inspector and watches for the search key. All view state lives in static fields,
 * and every user action rewrites that state and then repaints the parts it affects. The current
 * target decides the behaviour: an empty name means the local player, whose effects are added and
 * removed directly, while any other name is looked up among online players, who can be given
 * effects and kept topped up but never have them taken off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elrivia.AdminHammer;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static Elrivia.AdminHammer.AdminHammerUi;

namespace Elrivia.BuffMeDaddy
{
    internal static class BuffTab
    {
        /// <summary>
        /// Column widths add up to the panel width: WorkW is 1100 - 232 - 288 = 580. The rail spans
        /// 0–232, a divider sits at 232, the toolbar and grid start at 233, a second divider sits
        /// at 812, and the inspector starts at 813.
        /// </summary>
        private const float W = 1100f, Body = 559f, RailW = 232f, InsW = 288f, WorkW = W - RailW - InsW;

        private static RectTransform _area, _rail, _toolbar, _grid, _ins;
        private static TMP_InputField _search;
        /// <summary>
        /// The tab opens on the first category, so Buffs.Categories must hold at least one entry.
        /// </summary>
        private static string _cat = Buffs.Categories[0];
        private static string _query = "";
        /// <summary>
        /// The selected effect may be null; PaintInspector then shows a hint instead of details.
        /// </summary>
        private static Buffs.Entry _sel;
        /// <summary>
        /// While this is true, the rail shows a name field in place of the save button, and the
        /// slash key no longer jumps to search.
        /// </summary>
        private static bool _naming;
        /// <summary>
        /// Holds the unscaled time of the next inspector repaint; it starts at zero, so the first
        /// Tick paints straight away.
        /// </summary>
        private static float _refreshAt;

        /// <summary>The hammer builds every tab once, empty, then shows them; this is
        /// the whole of that tab's layout.</summary>
        internal static void Build(RectTransform area)
        {
            _area = area;

            Line(RailW, 0, 1, Body);
            _search = AdminHammerUi.Search(area, "Search buffs", 12, 14, RailW - 24, q =>
            {
                // The query is lowercased once here, so Visible only has to lowercase the entry
                // names it compares against.
                _query = (q ?? "").Trim().ToLowerInvariant();
                PaintRail();
                PaintToolbar();
                PaintGrid();
            });

            _rail = Scroll(area, "Rail", 12, 60, RailW - 24, 485);

            _toolbar = Place(Node(area, "Toolbar"), RailW + 1, 0, WorkW - 1, 58);
            var sep = Box(area, "ToolbarLine", LineSoft, NoColor, 1);
            sep.raycastTarget = false;
            Place(sep.rectTransform, RailW + 1, 58, WorkW - 1, 1);

            _grid = Scroll(area, "Grid", RailW + 1, 59, WorkW - 1, Body - 60);

            Line(RailW + WorkW, 0, 1, Body);
            _ins = Place(Node(area, "Inspector"), RailW + WorkW + 1, 0, InsW - 1, Body);

            // Build runs once, so only one handler is added. It repaints only while the tab is
            // showing, because hidden tabs are rebuilt on Show anyway.
            AdminHammerApi.TargetChanged += () =>
            {
                if (_area != null && _area.gameObject.activeInHierarchy) Paint();
            };
        }

        internal static void Show()
        {
            // The previous selection survives hiding and showing the tab; only the first Show
            // picks the first effect in the current category.
            _sel ??= Buffs.All.FirstOrDefault(e => e.Category == _cat);
            Paint();
        }

        internal static void Tick()
        {
            // Timers count down in real time; repainting the inspector once a second
            // is all the timer the player sees.
            if (Time.unscaledTime > _refreshAt)
            {
                _refreshAt = Time.unscaledTime + 1f;
                PaintInspector();
            }


            // Slash does not take focus while the user is typing in the search box or naming a
            // profile, so it can still be typed there.
            if (Input.GetKeyDown(KeyCode.Slash) && _search != null && !_search.isFocused && !_naming)
                _search.ActivateInputField();
        }

        internal static void Footer(RectTransform foot)
        {
            // Each Key call returns the x where the next item starts, which chains the hints from
            // left to right.
            float x = 16, h = foot.sizeDelta.y;
            x = Key(foot, "Click", "select", x, h);
            x = Key(foot, "Right click", "turn on or off", x, h);
            var hint = Text(foot, "A profile gives all of its effects at once",
                "medium", 12.5f, C("mute"), x, 0, 300, h, TextAlignmentOptions.Left);
            x += Width(hint) + 18;
            Key(foot, "/", "search", x, h);
        }

        // ---- the other player ------------------------------------------
        // "" means yourself, which is the only way an effect can be taken off.

        private static string TargetName => AdminHammerApi.Target;
        private static bool Me => TargetName.Length == 0;

        /// <summary>
        /// Resolves the target name to a character id among the online players. If two players
        /// share a name, the first one wins; if nobody matches, the result is ZDOID.None, which
        /// callers treat as offline.
        /// </summary>
        private static ZDOID TargetId => Buffs.Others()
            .Where(p => p.m_name == TargetName).Select(p => p.m_characterID).DefaultIfEmpty(ZDOID.None).First();

        private static void Paint()
        {
            PaintRail();
            PaintToolbar();
            PaintGrid();
            PaintInspector();
        }

        /// <summary>
        /// A non-empty search covers every category and matches either the display name or the
        /// effect's internal name. An empty search shows only the current category.
        /// </summary>
        private static IEnumerable<Buffs.Entry> Visible() => _query.Length > 0
            ? Buffs.All.Where(e => e.Name.ToLowerInvariant().Contains(_query) || e.Se.name.ToLowerInvariant().Contains(_query))
            : Buffs.All.Where(e => e.Category == _cat);

        // ---- the rail: profiles above categories, like the filters ------

        private static void PaintRail()
        {
            Clear(_rail);
            float w = RailW - 24f, y = 0;

            Section(_rail, "Profiles", 2, y, w);
            y += 22;

            foreach (var p in Profiles.All)
            {
                // Counts how many effects in the profile are marked unlimited. For example, 5
                // effects with 2 unlimited shows "5 · 2∞" on the right of the row.
                var unlimited = p.Fx.Count(f => f.Unlimited);

                // Applying a profile is by far the thing you do most, so that is
                // the whole row; removing one hides behind the small ×.
                var line = Box(_rail, "Profile", C("raised"), LineSoft);
                Place(line.rectTransform, 0, y, w - 32, 34);
                Text(line.transform, p.Name, "medium", 13.5f, Color.white,
                    10, 0, w - 32 - 80, 34, TextAlignmentOptions.Left).overflowMode = TextOverflowModes.Ellipsis;
                Text(line.transform, $"{p.Fx.Count}{(unlimited > 0 ? $" · {unlimited}∞" : "")}",
                    "mono", 11.5f, C("mute"), w - 32 - 70, 0, 60, 34, TextAlignmentOptions.Right);
                On(line, () => Apply(p));

                // Deleting acts at once, without asking for confirmation, and repaints only the
                // rail.
                var del = Box(_rail, "Delete", NoColor, NoColor, 8);
                Place(del.rectTransform, w - 28, y, 28, 34);
                Fill(Text(del.transform, "×", "medium", 16, C("mute"), 0, 0, 28, 34, TextAlignmentOptions.Center).rectTransform, 0);
                On(del, () =>
                {
                    Profiles.Delete(p);
                    AdminHammerApi.Status("Deleted " + p.Name);
                    PaintRail();
                });
                y += 38;
            }

            if (_naming)
            {
                // The field is rebuilt on every rail repaint. Enter submits it through onSubmit,
                // and the Save button reads the same text.
                var name = Search(_rail, "Profile name", 0, y, w - 66, _ => { });
                name.characterLimit = 24;
                name.onSubmit.AddListener(Save);
                name.ActivateInputField();
                Primary(_rail, "Save", w - 60, y, 60, 34, () => Save(name.text));
                y += 40;
            }
            else
            {
                // Only the local player's active effects can be read, so for another target the
                // count is 0 and the button turns into an inactive hint.
                int having = Me ? Buffs.All.Count(e => Buffs.Active(e) != null) : 0;
                var save = Box(_rail, "SaveProfile", NoColor, C("line2"));
                Place(save.rectTransform, 0, y, w, 32);
                Fill(Text(save.transform,
                    having > 0 ? $"Save current as profile ({having})" : "Turn effects on to save a profile",
                    "medium", 12.5f, having > 0 ? C("dim") : C("mute"), 0, 0, w, 32, TextAlignmentOptions.Center).rectTransform, 0);
                if (having > 0) On(save, () => { _naming = true; PaintRail(); });
                y += 38;
            }

            var sep = Box(_rail, "Sep", LineSoft, NoColor, 1);
            sep.raycastTarget = false;
            Place(sep.rectTransform, 0, y + 4, w, 1);
            y += 14;

            foreach (var c in Buffs.Categories)
            {
                var n = Buffs.All.Count(e => e.Category == c);
                if (n == 0) continue;
                // A category row is highlighted only when no search is running. Clicking one
                // clears the search and selects that category's first effect.
                CatRow(_rail, c, n, _query.Length == 0 && c == _cat, y, w, () =>
                {
                    _cat = c;
                    _query = "";
                    if (_search != null) _search.text = "";
                    _sel = Buffs.All.FirstOrDefault(e => e.Category == c);
                    Paint();
                });
                y += 38;
            }

            // The scroll content height is the y reached after the last row.
            _rail.sizeDelta = new Vector2(0, y);
        }

        private static void Save(string name)
        {
            // A blank or whitespace-only name is ignored, and the name field stays open.
            name = (name ?? "").Trim();
            if (name.Length == 0) return;
            // Records every currently active effect by its internal name, together with whether it
            // is set to unlimited.
            var fx = Buffs.All.Where(e => Buffs.Active(e) != null)
                .Select(e => (e.Se.name, Buffs.IsUnlimited(e))).ToList();
            Profiles.Save(name, fx);
            _naming = false;
            AdminHammerApi.Status($"Saved {name}: {fx.Count} effects");
            PaintRail();
        }

        private static void Apply(Profiles.Profile p)
        {
            // Profile entries are matched by internal name, and any name no longer in Buffs.All is
            // dropped. The reported count is therefore what was actually applied.
            var loaded = p.Fx
                .Select(f => (e: Buffs.All.FirstOrDefault(x => x.Se.name == f.Name), unlimited: f.Unlimited))
                .Where(f => f.e != null).ToList();

            if (Me)
            {
                foreach (var (e, unlimited) in loaded)
                {
                    Buffs.SetUnlimited(e, unlimited);
                    Player.m_localPlayer?.GetSEMan().AddStatusEffect(e.Hash, true);
                    Buffs.KeepUnlimited();
                }
            }
            else
            {
                var id = TargetId;
                // Nothing is given if the target is offline.
                if (id.IsNone()) { AdminHammerApi.Status(TargetName + " is not online"); return; }
                // For another player, unlimited is carried over as keep-topping-up for that
                // effect.
                foreach (var (e, unlimited) in loaded) { Buffs.GiveTo(id, e); if (unlimited) Buffs.SetKept(id, e, true); }
            }

            AdminHammerApi.Status(Me ? $"{p.Name}: {loaded.Count} effects on"
                : $"Gave {p.Name} to {TargetName}: {loaded.Count} effects");
            Paint();
        }

        // ---- the toolbar: what this list is, and how much of it there is -

        private static void PaintToolbar()
        {
            Clear(_toolbar);
            var label = _query.Length > 0 ? "Results" : _cat;
            var title = Text(_toolbar, label, "bold", 15, Color.white, 16, 0, 200, 58, TextAlignmentOptions.Left);
            // The result count sits just right of the title, at its measured width plus 6.
            Text(_toolbar, Visible().Count().ToString(), "mono", 12, C("mute"),
                16 + Width(title) + 6, 1, 60, 58, TextAlignmentOptions.Left);
            var who = Text(_toolbar, Me ? "your effects" : "effects for " + TargetName,
                "medium", 12, C("dim"), 0, 0, 260, 58, TextAlignmentOptions.Right);
            // The target label is right-aligned so that it ends at WorkW - 17. "Showing" is placed
            // to its left, using the label's measured width plus an 8 gap.
            Place(who.rectTransform, WorkW - 277, 0, 260, 58);
            Place(Text(_toolbar, "Showing", "medium", 12, C("mute"), 0, 0, 60, 58,
                    TextAlignmentOptions.Right).rectTransform,
                WorkW - 17 - Width(who) - 8 - 60, 0, 60, 58);
        }

        // ---- the grid ---------------------------------------------------

        private static void PaintGrid()
        {
            Clear(_grid);
            var visible = Visible().ToList();
            // ZDOID.None is used for yourself, since kept effects are only looked up for other
            // players.
            var who = Me ? ZDOID.None : TargetId;

            const int cols = 3;
            // Three columns: (580 - 1 - 32 - 16) / 3 = 177 wide each, spaced 185 apart from x =
            // 16. For example, item 4 lands at column 1, row 1, which is x 201, y 82.
            const float tile = (WorkW - 1 - 32 - 16) / cols;
            for (int i = 0; i < visible.Count; i++)
            {
                var e = visible[i];
                var t = Tile(_grid, e.Se.m_icon, e.Name, e == _sel,
                    16 + i % cols * (tile + 8), 14 + i / cols * 68, tile,
                    () => { _sel = e; PaintGrid(); PaintInspector(); },
                    () => { _sel = e; DoGive(e); Paint(); },
                    () => { _sel = e; if (Me && Buffs.Active(e) != null) DoRemove(e); else DoGive(e); Paint(); });

                // The ON tag appears only for yourself, because another player's active effects
                // cannot be read.
                if (Me && Buffs.Active(e) != null) Tag(t, "ON", "on");
                if (Me ? Buffs.IsUnlimited(e) : Buffs.Kept(who, e)) Tag(t, "∞", "inf");
            }

            // Each row is 68 tall. For example, 7 effects make 3 rows, so the content is 14 + 204
            // + 10 = 228 high.
            int rows = Mathf.CeilToInt(visible.Count / (float)cols);
            _grid.sizeDelta = new Vector2(0, 14 + rows * 68 + 10);
        }

        // ---- the inspector ----------------------------------------------

        private static void PaintInspector()
        {
            // Tick can call this before Build has created the inspector.
            if (_ins == null) return;
            Clear(_ins);
            const float x = 18, w = InsW - 37;

            if (_sel == null)
            {
                Para(_ins, "Pick an effect to give it or take it off.", 14, C("mute"), x, 18, w, 60);
                return;
            }

            IconBox(_ins, _sel.Se.m_icon, _sel.Name, x, 18, 56, 12);
            var nameT = Text(_ins, _sel.Name, "bold", 18, Color.white, x + 68, 18, w - 68, 44, TextAlignmentOptions.TopLeft);
            nameT.textWrappingMode = TextWrappingModes.Normal;  // two lines, so a long name isn't cut off
            nameT.maxVisibleLines = 2;
            nameT.lineSpacing = -10;
            Text(_ins, _sel.Se.name, "mono", 12, C("mute"), x + 68, 58, w - 68, 18, TextAlignmentOptions.Left);

            var active = Me ? Buffs.Active(_sel) : null;
            var who = Me ? ZDOID.None : TargetId;
            // A ttl of zero or less reads as no time limit. Otherwise the remaining time is
            // rounded up, so 12.3 s shows as "13 s left".
            string state = !Me ? "For " + TargetName
                : active == null ? "Off"
                : active.m_ttl <= 0 ? "On, no time limit" : $"On, {Mathf.CeilToInt(active.GetRemaningTime())} s left";

            // y continues below the height Meta uses for the three rows.
            float y = 92 + Meta(_ins, x, 92, w, new[]
            {
                ("Category", _sel.Category),
                ("Duration", _sel.Se.m_ttl > 0 ? $"{Mathf.RoundToInt(_sel.Se.m_ttl)} s" : "Set by the game"),
                ("State", state),
            });

            y += 10;
            // The same switch means "unlimited" for yourself and "kept topped up" for another
            // player.
            bool switchOn = Me ? Buffs.IsUnlimited(_sel) : Buffs.Kept(who, _sel);
            Text(_ins, Me ? "No time limit" : "Keep topping up while I'm online",
                "medium", 13, C("dim"), x, y, w - 50, 22, TextAlignmentOptions.Left);
            Switch(_ins, x + w - 38, y, switchOn, yes =>
            {
                if (Me) Buffs.SetUnlimited(_sel, yes);
                else { var id = TargetId; if (!id.IsNone()) Buffs.SetKept(id, _sel, yes); }
                PaintGrid();
                PaintInspector();
            });

            y += 32;
            Para(_ins, Me
                    ? "Right click a tile to turn an effect on or off."
                    : "Effects can't be taken off another player. Switching this off lets the effect run out.",
                12.5f, C("mute"), x, y, w, 40);

            // Buttons are pinned to the bottom: "Remove all" ends at 473 + 36 = 509, inside the
            // 559-high body.
            const float bottom = 423;
            Primary(_ins, "Give", x, bottom, (w - 8) / 2, 42, () => { DoGive(_sel); Paint(); });
            Secondary(_ins, "Remove", x + (w - 8) / 2 + 8, bottom + 3, (w - 8) / 2, 36,
                () => { DoRemove(_sel); Paint(); }, enabled: !Me || active != null);
            Secondary(_ins, "Remove all", x, bottom + 50, w, 36, () => { RemoveAll(); Paint(); });
        }

        private static void DoGive(Buffs.Entry e)
        {
            if (Me) { Buffs.Give(e); return; }
            var id = TargetId;
            if (id.IsNone()) { AdminHammerApi.Status(TargetName + " is not online"); return; }
            Buffs.GiveTo(id, e);
            AdminHammerApi.Status("Gave " + e.Name + " to " + TargetName);
        }

        private static void DoRemove(Buffs.Entry e)
        {
            if (Me) { Buffs.Remove(e); return; }
            // There is nothing to delete from the character we can't reach; switching
            // unlimited off lets it run out like any other effect.
            var id = TargetId;
            if (!id.IsNone()) Buffs.SetKept(id, e, false);
            AdminHammerApi.Status("Stopped topping up " + e.Name + " on " + TargetName + "; it runs out normally");
        }

        private static void RemoveAll()
        {
            // For another player, "remove all" only empties that player's keep set; the effects
            // themselves run out on their own.
            if (!Me)
            {
                var id = TargetId;
                if (Buffs.Keep.TryGetValue(id, out var set)) set.Clear();
                AdminHammerApi.Status("Stopped topping up everything on " + TargetName);
                return;
            }
            var player = Player.m_localPlayer;
            if (player == null) return;
            // Removes each catalogued effect that is currently active on the local player.
            foreach (var e in Buffs.All.Where(e => Buffs.Active(e) != null))
                player.GetSEMan().RemoveStatusEffect(e.Hash, true);
            AdminHammerApi.Status("Removed all effects");
        }

        // ---- plumbing ---------------------------------------------------

        private static void Line(float x, float y, float w, float h)
        {
            // Dividers do not catch raycasts, so clicks pass through to whatever lies beneath
            // them.
            var l = Box(_area, "Line", C("glassLine"), NoColor, 1);
            l.raycastTarget = false;
            Place(l.rectTransform, x, y, w, h);
        }
    }
}
