// Example host: reads typed commands from standard input and plays the game's part for them over
// the engine stand-in (not the game). Type "help" for the commands.
using System;
using System.Linq;
using RimWorld;
using Verse;

namespace TradeNetwork.Example
{
    /// <summary>
    /// Runs a console loop that turns each typed line into one action on the running game. Main
    /// loads Core and the mod first, because PopulateMap looks its defs up by name and the mod's
    /// static constructors must run before the game exists. It then builds the map and reads lines
    /// until input ends or "quit" is typed. Run splits each line into a command and the rest, and
    /// the rest is kept whole so labels and typed text may hold spaces. The input commands store a
    /// pending click, checkbox or text in StandInUI and then call Draw, whose frame is where the
    /// open windows are drawn and can take it.
    /// </summary>
    public static class Program
    {
        const string Help = @"research            finish the trade network research
buttons             list the main buttons and whether each is visible
open <defName>      press a visible main button
draw                draw one frame and print what it drew
click <label> [#n]  click a button by its label (the nth one with that label), then draw
check <n>           tick checkbox #n, then draw
type <n> <text>     type text into text field #n, then draw
wait [ms]           run frames for ms (default 3000) so the backend's replies arrive
ticks <n>           run n game ticks
load <name>         put a pawn into the trade pod
gizmos              list the trade pod's gizmos
gizmo <label>       use a trade pod gizmo by its label
things | silver | messages | letters | quit";

        public static void Main(string[] args)
        {
            // The mod root is the first argument when one is given; otherwise it is found by
            // searching upward from the program's folder for About/About.xml.
            Host.LoadMods(args.Length > 0 ? args[0] : Host.FindModRoot());
            Host.PopulateMap(Host.StartNewGame());
            Console.WriteLine($"Player {SteamIdHelper.Get()}: new game started. Type help for the commands.");
            // ReadLine gives null at end of input, so piped input ends the loop just as "quit"
            // does.
            for (string line; (line = Prompt()) != null && line.Trim() != "quit";)
            {
                // Any exception is printed, and the loop goes on to the next line. This includes a
                // failed int.Parse, a First with no match, or a null trade pod.
                try { Run(line.Trim()); }
                catch (Exception ex) { Console.WriteLine("error: " + ex.Message); }
            }
        }

        static void Run(string line)
        {
            // With at most two parts, "type 2 hello world" gives the command "type" and the
            // argument "2 hello world".
            string[] parts = line.Split(new[] { ' ' }, 2);
            string arg = parts.Length > 1 ? parts[1] : "";
            Map map = Find.CurrentMap;
            switch (parts[0])
            {
                // A blank line, after trimming, splits to a single empty command and does nothing.
                case "": break;
                case "help": Console.WriteLine(Help); break;
                case "research": Find.ResearchManager.FinishProject(DefDatabase<ResearchProjectDef>.GetNamed("TN_InterstellarTradeNetwork")); break;
                case "buttons":
                    foreach (var b in DefDatabase<MainButtonDef>.AllDefs) Console.WriteLine($"{b.defName} ({b.label}): {(b.Worker.Visible ? "visible" : "hidden")}");
                    break;
                case "open":
                    var button = DefDatabase<MainButtonDef>.GetNamed(arg);
                    if (button.Worker.Visible) button.Worker.Activate(); else Console.WriteLine("that button is hidden");
                    break;
                case "draw": Console.WriteLine(Host.Frame()); break;
                case "click":
                    // For "Save #2" the match gives the label "Save" and 2, so one button labelled
                    // "Save" is skipped and the second one is clicked. Without the suffix, the
                    // whole argument is the label and the skip is 0.
                    var nth = System.Text.RegularExpressions.Regex.Match(arg, @"^(.*) #(\d+)$");
                    StandInUI.PendingClick = nth.Success ? nth.Groups[1].Value : arg;
                    StandInUI.PendingClickSkip = nth.Success ? int.Parse(nth.Groups[2].Value) - 1 : 0;
                    Draw();
                    break;
                // The number is stored before Draw so that the frame Draw runs can act on it.
                case "check": StandInUI.PendingCheckbox = int.Parse(arg); Draw(); break;
                case "type":
                    string[] typed = arg.Split(new[] { ' ' }, 2);
                    StandInUI.PendingTextField = int.Parse(typed[0]);
                    StandInUI.PendingText = typed.Length > 1 ? typed[1] : "";
                    Draw();
                    break;
                // With no argument it waits 3000 ms, so the backend's replies have time to arrive.
                case "wait": Host.Wait(arg == "" ? 3000 : int.Parse(arg)); break;
                case "ticks": Host.Ticks(int.Parse(arg)); break;
                case "load":
                    // A pawn matches by its short name or its label. When none matches, First
                    // throws and Main prints the error.
                    Pawn pawn = map.mapPawns.AllPawnsSpawned.First(p => p.Name?.ToStringShort == arg || p.LabelNoCount == arg);
                    Host.TradePod().GetComp<CompTransporter>().GetDirectlyHeldThings().TryAdd(pawn);
                    break;
                case "gizmos":
                    // Only Command_Action gizmos are listed, and a disabled one is shown with its
                    // reason.
                    foreach (var g in Host.TradePod().GetGizmos().OfType<Command_Action>()) Console.WriteLine($"{g.defaultLabel}{(g.disabled ? " (disabled: " + g.disabledReason + ")" : "")}");
                    break;
                case "gizmo":
                    var gizmo = Host.TradePod().GetGizmos().OfType<Command_Action>().First(g => g.defaultLabel == arg);
                    // A disabled gizmo's action is not run; its reason is printed instead.
                    if (gizmo.disabled) Console.WriteLine("disabled: " + gizmo.disabledReason); else gizmo.action();
                    break;
                case "things":
                    foreach (var t in map.listerThings.AllThings) Console.WriteLine($"{t.LabelCap} at {t.Position}");
                    break;
                case "silver": Console.WriteLine(SilverHandler.CountSilver(map)); break;
                case "messages": foreach (var m in Messages.Live) Console.WriteLine(m.text); break;
                case "letters": foreach (var l in Find.LetterStack.LettersListForReading) Console.WriteLine($"{l.label}: {l.text}"); break;
                default: Console.WriteLine("unknown command; type help"); break;
            }
        }

        /// <summary>
        /// At end of input this returns null, which ends Main's loop.
        /// </summary>
        static string Prompt()
        {
            Console.Write("> ");
            return Console.ReadLine();
        }

        static void Draw()
        {
            string frame = Host.Frame();
            // InputTaken is read after the frame, so it reports whether any window used the
            // pending input during that frame.
            if (!StandInUI.InputTaken) Console.WriteLine("(nothing took that input)");
            Console.WriteLine(frame);
        }
    }
}
