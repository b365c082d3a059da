// Stand-in for the game's immediate-mode UI (Verse.Widgets, Text, windows, tabs, float menus):
// not the real game. Nothing is painted. Each frame records what was drawn (labels, buttons,
// checkboxes, text fields) in StandInUI, and a click queued by label, a checkbox toggle or typed
// text queued by index is answered by the control that matches it during the next frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using RimWorld;
using UnityEngine;

namespace UnityEngine
{
    public static class GUI
    {
        public static Color color = Color.white;
        public static bool enabled = true;
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void BeginClip(Rect position) { }
        public static void EndClip() { }
    }
}

namespace Verse
{
    /// <summary>The record of one frame and the input queued for the next one.</summary>
    public static class StandInUI
    {
        public static readonly List<string> Lines = new List<string>();
        public static string PendingClick;
        /// <summary>How many enabled buttons with the queued label to pass over before one takes the click.</summary>
        public static int PendingClickSkip;
        public static int PendingCheckbox = -1;
        public static int PendingTextField = -1;
        public static string PendingText;
        /// <summary>Set when the queued input was taken by a control during the last frame.</summary>
        public static bool InputTaken;

        static int checkboxes, textFields;
        static List<(Rect rect, string text)> labels = new List<(Rect, string)>();
        static List<(Rect rect, string text)> lastLabels = new List<(Rect, string)>();

        public static string Plain(string text) => Regex.Replace(text ?? "", "<[^>]+>", "").Replace("\n", " / ");

        public static void BeginFrame()
        {
            Lines.Clear(); checkboxes = 0; textFields = 0; InputTaken = false;
            lastLabels = labels; labels = new List<(Rect, string)>();
            GUI.enabled = true; GUI.color = Color.white;
        }

        /// <summary>Drops input that no control took, so it does not fire in a later frame.</summary>
        public static void EndFrame() { PendingClick = null; PendingClickSkip = 0; PendingCheckbox = -1; PendingTextField = -1; PendingText = null; }

        internal static void Record(string line) => Lines.Add(line);

        internal static void Label(Rect rect, string text)
        {
            labels.Add((rect, Plain(text)));
            Record("label: " + Plain(text));
        }

        internal static bool Button(string kind, string text)
        {
            Record($"{kind}: {Plain(text)}{(GUI.enabled ? "" : " (disabled)")}");
            return TakeClick(text);
        }

        internal static bool TakeClick(string text)
        {
            if (!GUI.enabled || PendingClick == null || Plain(text) != PendingClick) return false;
            if (PendingClickSkip-- > 0) return false;
            PendingClick = null; InputTaken = true;
            return true;
        }

        /// <summary>An invisible button answers a click on a label drawn inside its rect, in this
        /// frame or the last one.</summary>
        internal static bool Invisible(Rect rect)
        {
            if (PendingClick == null || !GUI.enabled) return false;
            bool Inside(Rect r) => r.x >= rect.x && r.y >= rect.y && r.xMax <= rect.xMax && r.yMax <= rect.yMax;
            if (!labels.Concat(lastLabels).Any(l => l.text == PendingClick && Inside(l.rect))) return false;
            PendingClick = null; InputTaken = true;
            return true;
        }

        internal static void Checkbox(ref bool value, string label, bool disabled)
        {
            int index = checkboxes++;
            if (!disabled && GUI.enabled && PendingCheckbox == index) { value = !value; PendingCheckbox = -1; InputTaken = true; }
            Record($"checkbox #{index}: {(value ? "[x]" : "[ ]")}{(label == null ? "" : " " + label)}{(disabled || !GUI.enabled ? " (disabled)" : "")}");
        }

        internal static string TextField(string text)
        {
            int index = textFields++;
            if (GUI.enabled && PendingTextField == index) { text = PendingText ?? ""; PendingTextField = -1; InputTaken = true; }
            Record($"text #{index}: \"{text}\"");
            return text;
        }
    }

    public enum GameFont { Tiny, Small, Medium }

    public static class Text
    {
        public static GameFont Font = GameFont.Small;
        public static TextAnchor Anchor = TextAnchor.UpperLeft;
    }

    public static class UI
    {
        /// <summary>
        /// Fixed at 1920 by 1080 here. In the game these follow the real screen size divided by the
        /// UI scale, so layout code here sees the same size on every run.
        /// </summary>
        public static int screenWidth = 1920;
        public static int screenHeight = 1080;
    }

    public static class Mouse
    {
        /// <summary>
        /// Always false here, so hover-only branches never run. In the game it reports whether the
        /// mouse is over the rect.
        /// </summary>
        public static bool IsOver(Rect rect) => false;
    }

    public static class TooltipHandler
    {
        public static void TipRegion(Rect rect, string tip) => StandInUI.Record("tip: " + StandInUI.Plain(tip));
    }

    [StaticConstructorOnStartup]
    public static class TexButton
    {
        public static readonly Texture2D Plus = new Texture2D(1, 1) { name = "Plus" };
        public static readonly Texture2D Info = new Texture2D(1, 1) { name = "Info" };
        public static readonly Texture2D CloseXSmall = new Texture2D(1, 1) { name = "CloseXSmall" };
        public static readonly Texture2D CloseXBig = new Texture2D(1, 1) { name = "CloseXBig" };
    }

    public static class GenUI
    {
        public static Rect ContractedBy(this Rect r, float margin) => ContractedBy(r, margin, margin);
        public static Rect ContractedBy(this Rect r, float marginX, float marginY) =>
            new Rect(r.x + marginX, r.y + marginY, r.width - marginX * 2f, r.height - marginY * 2f);
        public static Rect TopPartPixels(this Rect r, float h) => new Rect(r.x, r.y, r.width, h);
        public static Rect BottomPartPixels(this Rect r, float h) => new Rect(r.x, r.yMax - h, r.width, h);
        public static Rect TopHalf(this Rect r) => new Rect(r.x, r.y, r.width, r.height / 2f);
        public static Rect BottomHalf(this Rect r) => new Rect(r.x, r.y + r.height / 2f, r.width, r.height / 2f);
        public static Rect AtZero(this Rect r) => new Rect(0f, 0f, r.width, r.height);
    }

    public static class GenText
    {
        /// <summary>Nothing is measured here, so text is never cut.</summary>
        public static string Truncate(this string str, float width, Dictionary<string, string> cache = null) => str;
        public static string Truncate(this TaggedString str, float width, Dictionary<string, string> cache = null) => str.RawText;
        public static string CapitalizeFirst(this string str) =>
            string.IsNullOrEmpty(str) ? str : char.ToUpperInvariant(str[0]) + str.Substring(1);
    }

    public static class ColoredText
    {
        public static string Colorize(this string s, Color c) =>
            $"<color=#{(int)(c.r * 255):X2}{(int)(c.g * 255):X2}{(int)(c.b * 255):X2}>{s}</color>";
        public static string Colorize(this TaggedString s, Color c) => Colorize(s.RawText, c);
    }

    public enum HorizontalJustification { Left, Right }

    /// <summary>Cuts columns off a rect from the left or the right; what is left is its Rect.</summary>
    public class RectDivider
    {
        Rect rest;
        readonly Vector2 margin;
        public RectDivider(Rect rect, int contextHash, Vector2? margin = null)
        {
            rest = rect;
            this.margin = margin ?? new Vector2(4f, 4f);
        }
        public Rect Rect => rest;

        public Rect NewCol(float width, HorizontalJustification justification = HorizontalJustification.Left)
        {
            width = Math.Min(width, rest.width);
            Rect col;
            if (justification == HorizontalJustification.Left)
            {
                col = new Rect(rest.x, rest.y, width, rest.height);
                rest = new Rect(rest.x + width + margin.x, rest.y, Math.Max(0f, rest.width - width - margin.x), rest.height);
            }
            else
            {
                col = new Rect(rest.xMax - width, rest.y, width, rest.height);
                rest = new Rect(rest.x, rest.y, Math.Max(0f, rest.width - width - margin.x), rest.height);
            }
            return col;
        }

        public static implicit operator Rect(RectDivider d) => d.rest;
    }

    public static class Widgets
    {
        public static readonly Texture2D PlaceholderIconTex = new Texture2D(1, 1) { name = "Placeholder" };

        public static void Label(Rect rect, string label) => StandInUI.Label(rect, label);
        /// <summary>
        /// With active false, the button is still recorded without the disabled mark and still
        /// takes and clears a matching queued click before the call returns false. The game draws
        /// an inactive button and leaves clicks alone.
        /// </summary>
        public static bool ButtonText(Rect rect, string label, bool drawBackground = true, bool doMouseoverSound = true, bool active = true) =>
            StandInUI.Button("button", label) && active;
        public static bool ButtonImage(Rect butRect, Texture2D tex, bool doMouseoverSound = true) =>
            StandInUI.Button("image button", tex?.name ?? "?");
        public static bool ButtonInvisible(Rect butRect, bool doMouseoverSound = true) => StandInUI.Invisible(butRect);
        public static void Checkbox(Vector2 topLeft, ref bool checkOn, float size = 24f, bool disabled = false, bool paintable = false) =>
            StandInUI.Checkbox(ref checkOn, null, disabled);
        public static void CheckboxLabeled(Rect rect, string label, ref bool checkOn) => StandInUI.Checkbox(ref checkOn, StandInUI.Plain(label), false);
        public static string TextField(Rect rect, string text) => StandInUI.TextField(text);
        public static string TextArea(Rect rect, string text, bool readOnly = false) => readOnly ? text : StandInUI.TextField(text);

        /// <summary>
        /// Nothing is clipped or scrolled here, and scrollPosition stays unchanged. So every
        /// control inside the view is recorded and can take queued input, while in the game only
        /// the part inside outRect is seen or clickable.
        /// </summary>
        public static void BeginScrollView(Rect outRect, ref Vector2 scrollPosition, Rect viewRect, bool showScrollbars = true) { }
        public static void EndScrollView() { }
        public static void DrawBoxSolid(Rect rect, Color color) { }
        public static void DrawBoxSolidWithOutline(Rect rect, Color solidColor, Color outlineColor, int outlineThickness = 1) { }
        public static void DrawBox(Rect rect, int thickness = 1) { }
        public static void DrawHighlight(Rect rect) { }
        public static void DrawLightHighlight(Rect rect) { }
        public static void DrawHighlightIfMouseover(Rect rect) { }
        public static void DrawMenuSection(Rect rect) { }
        public static void DrawOptionBackground(Rect rect, bool selected) { }
        public static void DrawLineHorizontal(float x, float y, float length) { }
        public static void DrawLineVertical(float x, float y, float length) { }
        public static void DrawTextureFitted(Rect outerRect, Texture tex, float scale) { }
        public static void ThingIcon(Rect rect, ThingDef thingDef) { }
        public static void ThingIcon(Rect rect, Thing thing, float alpha = 1f) { }
    }

    public class TabRecord
    {
        public string label;
        public Action clickedAction;
        public bool selected;
        public TabRecord(string label, Action clickedAction, bool selected)
        {
            this.label = label; this.clickedAction = clickedAction; this.selected = selected;
        }
    }

    public static class TabDrawer
    {
        public static TabRecord DrawTabs(Rect baseRect, List<TabRecord> tabs, float maxTabWidth = 200f)
        {
            TabRecord clicked = null;
            foreach (var tab in tabs)
                if (StandInUI.Button(tab.selected ? "tab (selected)" : "tab", tab.label) && clicked == null) clicked = tab;
            clicked?.clickedAction?.Invoke();
            return clicked;
        }
    }

    public abstract class Window
    {
        public bool doCloseX, forcePause, absorbInputAroundWindow, closeOnClickedOutside = true, doCloseButton;
        public SoundDef soundAppear, soundClose;
        public Rect windowRect;
        public virtual Vector2 InitialSize => new Vector2(500f, 500f);
        protected virtual float Margin => 18f;
        public bool IsOpen => Find.WindowStack.IsOpen(this);

        public virtual void PreOpen() { windowRect = new Rect(0f, 0f, InitialSize.x, InitialSize.y); }
        public virtual void PostOpen() { }
        public virtual void PreClose() { }
        public virtual void PostClose() { }
        public virtual void Notify_ClickOutsideWindow() { }
        public abstract void DoWindowContents(Rect inRect);

        public virtual void Close(bool doCloseSound = true) => Find.WindowStack.TryRemove(this, doCloseSound);

        /// <summary>Draws the window's contents, then its close button.</summary>
        public void WindowOnGUI()
        {
            DoWindowContents(new Rect(0f, 0f, windowRect.width, windowRect.height).ContractedBy(Margin));
            GUI.enabled = true;
            // doCloseButton, forcePause, absorbInputAroundWindow and closeOnClickedOutside are
            // never read in this stub. So no bottom Close button appears and clicks outside do not
            // close the window, unlike the game.
            if (doCloseX && Widgets.ButtonImage(new Rect(windowRect.width - 30f, 0f, 18f, 18f), TexButton.CloseXBig)) Close();
        }
    }

    public class WindowStack
    {
        readonly List<Window> windows = new List<Window>();
        public IList<Window> Windows => windows;
        public int Count => windows.Count;

        public void Add(Window window)
        {
            window.PreOpen();
            windows.Add(window);
            window.PostOpen();
        }

        public bool IsOpen(Window window) => windows.Contains(window);
        public bool IsOpen(Type type) => windows.Any(w => type.IsInstanceOfType(w));
        public bool IsOpen<T>() => IsOpen(typeof(T));
        public T WindowOfType<T>() where T : class => windows.OfType<T>().FirstOrDefault();

        public bool TryRemove(Window window, bool doCloseSound = true)
        {
            if (!windows.Contains(window)) return false;
            window.PreClose();
            windows.Remove(window);
            window.PostClose();
            return true;
        }

        public bool TryRemove(Type windowType, bool doCloseSound = true)
        {
            var w = windows.LastOrDefault(x => windowType.IsInstanceOfType(x));
            return w != null && TryRemove(w, doCloseSound);
        }

        /// <summary>Draws every open window, topmost first, so a queued click reaches the top one.</summary>
        public void WindowStackOnGUI()
        {
            foreach (var w in windows.AsEnumerable().Reverse().ToList())
            {
                StandInUI.Record($"== {w.GetType().Name} ==");
                w.WindowOnGUI();
            }
        }
    }

    public class FloatMenuOption
    {
        public string Label;
        public Action action;
        public FloatMenuOption(string label, Action action) { Label = label; this.action = action; }
    }

    public class FloatMenu : Window
    {
        readonly List<FloatMenuOption> options;
        public FloatMenu(List<FloatMenuOption> options) { this.options = options; }
        public override void DoWindowContents(Rect inRect)
        {
            foreach (var opt in options)
            {
                GUI.enabled = opt.action != null;
                if (Widgets.ButtonText(inRect, opt.Label)) { opt.action(); Close(); }
            }
            GUI.enabled = true;
        }
    }

    public class Dialog_MessageBox : Window
    {
        readonly string text, buttonAText, buttonBText;
        readonly Action buttonAAction, buttonBAction;
        /// <summary>
        /// title, buttonADestructive, acceptAction and cancelAction are stored nowhere in this
        /// stub, so they have no effect. In the game the title is shown above the text.
        /// </summary>
        public Dialog_MessageBox(TaggedString text, string buttonAText = null, Action buttonAAction = null, string buttonBText = null,
            Action buttonBAction = null, string title = null, bool buttonADestructive = false, Action acceptAction = null, Action cancelAction = null)
        {
            this.text = text; this.buttonAText = buttonAText ?? "OK"; this.buttonAAction = buttonAAction;
            this.buttonBText = buttonBText; this.buttonBAction = buttonBAction;
        }
        public override void DoWindowContents(Rect inRect)
        {
            Widgets.Label(inRect, text);
            if (Widgets.ButtonText(inRect, buttonAText)) { buttonAAction?.Invoke(); Close(); }
            if (buttonBText != null && Widgets.ButtonText(inRect, buttonBText)) { buttonBAction?.Invoke(); Close(); }
        }
    }

    public class ThingFilter
    {
        readonly HashSet<ThingDef> allowed = new HashSet<ThingDef>();
        /// <summary>
        /// parentFilter is ignored and every ThingDef is allowed. In the game only what the parent
        /// filter allows is switched on.
        /// </summary>
        public void SetAllowAll(ThingFilter parentFilter) { foreach (var d in DefDatabase<ThingDef>.AllDefs) allowed.Add(d); }
        public void SetAllow(ThingDef def, bool allow) { if (allow) allowed.Add(def); else allowed.Remove(def); }
        public bool Allows(ThingDef def) => allowed.Contains(def);
    }

    public class QuickSearchWidget
    {
        public string text = "";
        public void Reset() => text = "";
        public void Unfocus() { }
    }

    public static class ThingFilterUI
    {
        public class UIState
        {
            public QuickSearchWidget quickSearch = new QuickSearchWidget();
        }

        /// <summary>One checkbox per item def; the filter is edited in place.</summary>
        public static void DoThingFilterConfigWindow(Rect rect, UIState state, ThingFilter filter, ThingFilter parentFilter = null, int openMask = 1,
            IEnumerable<ThingDef> forceHiddenDefs = null, IEnumerable<ThingDef> allowedHotkeyFilters = null, bool suppressSmallVolume = false,
            bool customListing = false, bool storageFilterMode = false, IEnumerable<ThingDef> storageAllowableDefs = null, Map tmpMap = null)
        {
            // A flat list of item defs sorted by label stands in for the game's category tree.
            // parentFilter, forceHiddenDefs, the quick-search text and the other options change
            // nothing here.
            foreach (var def in DefDatabase<ThingDef>.AllDefs.Where(d => d.category == ThingCategory.Item).OrderBy(d => d.label))
            {
                bool on = filter.Allows(def), before = on;
                Widgets.CheckboxLabeled(rect, def.LabelCap, ref on);
                if (on != before) filter.SetAllow(def, on);
            }
        }
    }

    public abstract class Gizmo
    {
        public bool disabled;
        public string disabledReason;
        public void Disable(string reason = null) { disabled = true; disabledReason = reason; }
    }

    public class Command_Action : Gizmo
    {
        public string defaultLabel, defaultDesc;
        public Texture2D icon;
        public Action action;
    }
}

namespace RimWorld
{
    using Verse;

    public abstract class MainTabWindow : Window
    {
        public MainButtonDef def;
        public virtual Vector2 RequestedTabSize => new Vector2(1010f, 640f);
        public override Vector2 InitialSize => RequestedTabSize;
        public MainTabWindow() { doCloseX = true; }
    }

    public abstract class MainButtonWorker
    {
        public MainButtonDef def;
        public virtual bool Visible => def.buttonVisible;
        public abstract void Activate();
    }

    public class MainButtonWorker_ToggleTab : MainButtonWorker
    {
        public override void Activate()
        {
            Window tab = def.TabWindow;
            if (tab == null) return;
            if (Find.WindowStack.IsOpen(tab)) tab.Close();
            else Find.WindowStack.Add(tab);
        }
    }
}
