using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Android.Graphics;
using Android.Views;
using TalviMex.Control;
using TalviMex.Manager;
using Color = System.Drawing.Color;
using Bitmap = Android.Graphics.Bitmap;

namespace TalviMex.Example
{
    /// <summary>
    /// Does the Android host's part for one worksheet and runs a script against it, one step a
    /// line ("#" starts a comment):
    ///   type TEXT              types TEXT key by key
    ///   key [Ctrl+][Shift+][Alt+]NAME [N]   presses a key N times (Enter, Escape, Delete, Back,
    ///                          Left, Right, Up, Down, Home, End, PageUp, PageDown, Tab, Space,
    ///                          Insert, F1-F12, A-Z, 0-9, ".", "=", "\")
    ///   click X Y [N]          touches at X,Y (N taps: double click)
    ///   drag X1 Y1 X2 Y2       touches down at X1,Y1, moves and lifts at X2,Y2
    ///   down X Y / move X Y / up X Y   one touch event
    ///   size W H / focus       lays the view out at W x H / gives it focus
    ///   insert COMMAND         Worksheet.Insert, as a toolbar does (UNDO, REDO, EXPAND, =/, ...)
    ///   menu NAME              runs a plug-in menu item or a context menu item of the current region
    ///   evaluate               evaluates the whole worksheet and waits
    ///   save FILE / open FILE / clear
    ///   collapse / expand      collapses or expands the current area
    ///   lock PW / unlock PW    locks or unlocks the current or selected areas
    ///   password PW            the password the host answers when the control asks for one
    ///   font N / color text|back NAME / border   formats the current or selected regions
    ///   answer decimals|threshold|zeros|fraction VALUE   formats the current region's answer
    ///   readonly on|off / view pages|list|canvas
    ///   png FILE               draws the whole worksheet to a PNG file
    ///   tooltip I FILE         draws the tooltip of the region listed as I to a PNG file
    ///   list                   prints every region
    /// </summary>
    public static class Program
    {
        const int ViewWidth = 800, ViewHeight = 600;

        static SessionProfile profile;
        static Worksheet sheet;
        static TextWriter output;
        static string password = string.Empty;
        static long clock = 1000;

        public static int Main(string[] args)
        {
            using (TextReader script = args.Length > 0 ? new StreamReader(args[0]) : Console.In)
                Run(script, Console.Out);
            return 0;
        }

        /// <summary>Sets up the host and a new worksheet, then runs every step of the script.</summary>
        public static void Run(TextReader script, TextWriter writer)
        {
            output = writer;
            // The stand-in MessageBox writes to the trace listeners: the host shows its messages.
            var messages = new MessageListener();
            Trace.Listeners.Add(messages);
            try
            {
                SetUpHost();
                string line;
                int number = 0;
                while ((line = script.ReadLine()) != null)
                {
                    number++;
                    line = line.Trim();
                    if (line.Length == 0 || line.StartsWith("#"))
                        continue;
                    try
                    {
                        Step(line);
                        WaitForEvaluation();
                    }
                    catch (Exception e)
                    {
                        Report("line " + number + ": " + line, e);
                    }
                }
            }
            catch (Exception e)
            {
                Report("set-up", e);
            }
            finally
            {
                Trace.Listeners.Remove(messages);
            }
        }

        class MessageListener : TraceListener
        {
            public override void Write(string message)
            {
                output.Write(message);
            }

            public override void WriteLine(string message)
            {
                output.WriteLine("message: " + message);
            }
        }

        static void Report(string where, Exception e)
        {
            while (e is TypeInitializationException && e.InnerException != null)
                e = e.InnerException;
            output.WriteLine("{0}: {1}: {2}", where, e.GetType().Name, e.Message);
            string frame = (e.StackTrace ?? string.Empty).Split('\n')[0].Trim();
            if (frame.Length > 0)
                output.WriteLine("  " + frame);
        }

        static void SetUpHost()
        {
            // What an Android app does at start: the global profile with the host's plug-ins,
            // a session profile, then the view, laid out and focused.
            if (!GlobalProfile.Plugins.Any(p => p.Plugin is WorksheetFiles))
            {
                GlobalProfile.Plugins.Add(new PluginInfo(new WorksheetFiles(), WorksheetFiles.Info, string.Empty));
                GlobalProfile.Plugins.Add(new PluginInfo(new TextPlugin(), TextPlugin.Info, string.Empty));
                Worksheet.ResetCustomRegionPlugins();
            }
            profile = new SessionProfile();
            sheet = new Worksheet(new Android.Content.Context(), profile);
            sheet.Params.AutoEvaluation = true;
            sheet.OnPasswordRequest += delegate(Worksheet s, ref string p) { p = password; };
            sheet.Layout(0, 0, ViewWidth, ViewHeight);
            sheet.RequestFocus();
        }

        static void Step(string line)
        {
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string step = words[0].ToLowerInvariant(), rest = line.Substring(step.Length).Trim();
            switch (step)
            {
                case "type":
                    // At a person's pace: a key typed while the control evaluates is dropped.
                    foreach (char c in rest)
                    {
                        TypeChar(c);
                        WaitForEvaluation();
                    }
                    break;
                case "key":
                    for (int i = words.Length > 2 ? int.Parse(words[2]) : 1; i > 0; i--)
                    {
                        PressKey(words[1]);
                        WaitForEvaluation();
                    }
                    break;
                case "click":
                    for (int i = words.Length > 3 ? int.Parse(words[3]) : 1; i > 0; i--)
                    {
                        Touch(MotionEventActions.Down, Int(words[1]), Int(words[2]));
                        Touch(MotionEventActions.Up, Int(words[1]), Int(words[2]));
                    }
                    break;
                case "down":
                case "move":
                case "up":
                    Touch(step == "down" ? MotionEventActions.Down : step == "up" ? MotionEventActions.Up : MotionEventActions.Move, Int(words[1]), Int(words[2]));
                    break;
                case "drag":
                    int x1 = Int(words[1]), y1 = Int(words[2]), x2 = Int(words[3]), y2 = Int(words[4]);
                    Touch(MotionEventActions.Down, x1, y1);
                    for (int i = 1; i <= 5; i++)
                        Touch(MotionEventActions.Move, x1 + (x2 - x1) * i / 5, y1 + (y2 - y1) * i / 5);
                    Touch(MotionEventActions.Up, x2, y2);
                    break;
                case "size":
                    sheet.Layout(0, 0, Int(words[1]), Int(words[2]));
                    break;
                case "focus":
                    sheet.RequestFocus();
                    break;
                case "insert":
                    sheet.Insert(rest);
                    break;
                case "menu":
                    Menu(rest);
                    break;
                case "evaluate":
                    WaitForEvaluation();
                    if (!sheet.StartEvaluationAndWait(0, int.MaxValue, true, 10000))
                        output.WriteLine("evaluation did not finish in 10 s");
                    break;
                case "save":
                    using (var stream = File.Create(rest))
                        if (!DataFiles.SaveFileType(stream, sheet, FileContext(rest)))
                            output.WriteLine("not saved: " + rest);
                    break;
                case "open":
                    if (!sheet.Clear() || !DataFiles.OpenFileType(sheet, FileContext(rest)))
                        output.WriteLine("not opened: " + rest);
                    break;
                case "clear":
                    sheet.Clear();
                    break;
                case "collapse":
                case "expand":
                    ((AreaRegion)sheet.CurrentRegion).Collapse(step == "collapse");
                    break;
                case "lock":
                    sheet.LockRegion(rest);
                    break;
                case "unlock":
                    sheet.UnlockRegion(rest);
                    break;
                case "password":
                    password = rest;
                    break;
                case "font":
                    sheet.SetRegionFontSize(Int(words[1]));
                    break;
                case "color":
                    sheet.SetRegionColor(Color.FromName(words[2]), words[1] == "back" ? 2 : 0);
                    break;
                case "border":
                    sheet.SetRegionBorder();
                    break;
                case "answer":
                    FormatAnswer(words[1], words[2]);
                    break;
                case "readonly":
                    sheet.Status = words[1] == "on" ? WorksheetEditStatus.ReadOnly : WorksheetEditStatus.Editable;
                    break;
                case "view":
                    sheet.UpdatePageModel(words[1] == "pages" ? PageModelViewMode.DrawingPages : words[1] == "list" ? PageModelViewMode.DrawingList : PageModelViewMode.DrawingCanvas);
                    break;
                case "png":
                    DrawToPng(rest);
                    break;
                case "tooltip":
                    Bitmap tooltip = sheet.GetCurrentTooltip(sheet.GetRegionIndex(Regions()[Int(words[1])]));
                    if (tooltip == null)
                        output.WriteLine("no tooltip");
                    else
                        using (var stream = File.Create(words[2]))
                            tooltip.Compress(Bitmap.CompressFormat.Png, 100, stream);
                    break;
                case "list":
                    List();
                    break;
                default:
                    throw new ArgumentException("unknown step");
            }
        }

        static FileContext FileContext(string file)
        {
            var context = new FileContext(profile, System.IO.Path.GetFullPath(file)) { SuppressUI = true };
            context.ErrorOccured += (c, message) => output.WriteLine("file error: " + message);
            return context;
        }

        static int Int(string s)
        {
            return int.Parse(s);
        }

        static void WaitForEvaluation()
        {
            var watch = Stopwatch.StartNew();
            while (sheet.IsInEvalution && watch.ElapsedMilliseconds < 10000)
                Thread.Sleep(10);
            if (sheet.IsInEvalution)
                output.WriteLine("evaluation still running after 10 s");
        }

        static List<RegionBase> Regions()
        {
            var list = new List<RegionBase>();
            RegionsEnumerator e = sheet.GetRegionsEnumerator();
            while (e.MoveNext())
                list.Add(e.Current);
            return list;
        }

        static void List()
        {
            List<RegionBase> regions = Regions();
            output.WriteLine("{0} region(s), current {1}, pointer {2},{3}", regions.Count,
                regions.IndexOf(sheet.CurrentRegion), sheet.Pointer.Location.X, sheet.Pointer.Location.Y);
            for (int i = 0; i < regions.Count; i++)
            {
                RegionBase r = regions[i];
                string text = string.Format("{0}: {1} at {2},{3}", i, Worksheet.AssemblyFileName(r), r.Location.X, r.Location.Y);
                var evaluable = r as RegionEvaluable;
                if (evaluable != null && evaluable.Terms != null)
                    text += " | " + TermsConverter.ToString(evaluable.Terms);
                if (r is RegionTranslatable || evaluable != null && evaluable.Description != null || r is AreaRegion && ((AreaRegion)r).LabelRegion != null)
                    text += " | \"" + (r is AreaRegion ? ((AreaRegion)r).Label : evaluable != null ? evaluable.DescriptionText : r.ToString()) + "\"";
                var math = r as MathRegion;
                if (math != null && math.Answer.Terms != null && math.Answer.Terms.Length > 0)
                    text += " | answer " + TermsConverter.ToString(math.Answer.Terms);
                if (evaluable != null && !string.IsNullOrEmpty(evaluable.ErrorText))
                    text += " | error " + evaluable.ErrorText;
                if (r.Selected)
                    text += " | selected";
                if (evaluable != null && !evaluable.Evaluable)
                    text += " | not evaluable";
                var area = r as AreaRegion;
                if (area != null)
                    text += (area.Collapsed ? " | collapsed" : " | expanded") + (string.IsNullOrEmpty(area.Password) ? "" : " | locked");
                output.WriteLine(text);
            }
        }

        static void FormatAnswer(string what, string value)
        {
            var math = (MathRegion)sheet.CurrentRegion;
            switch (what)
            {
                case "decimals": math.Answer.DecimalPlaces = Int(value); break;
                case "threshold": math.Answer.ExponentialThreshold = Int(value); break;
                case "zeros": math.Answer.TrailingZeros = bool.Parse(value); break;
                case "fraction": math.Answer.FractionType = (FractionsType)Enum.Parse(typeof(FractionsType), value, true); break;
                default: throw new ArgumentException("unknown answer format");
            }
            math.UpdateResult();
        }

        /// <summary>
        /// Plug-in menu items insert a new region at the pointer (Worksheet.Insert(ButtonAction));
        /// context menu items act on the current region.
        /// </summary>
        static void Menu(string name)
        {
            foreach (PluginInfo pi in Worksheet.CustomRegionPlugins)
            {
                MenuButton button = Find(((IPluginCustomRegion)pi.Plugin).GetMenuItems(profile), name);
                if (pi.Enabled && button != null)
                {
                    sheet.Insert(button.Action);
                    return;
                }
            }
            if (sheet.HasCurrentRegion)
            {
                MenuButton button = Find(sheet.GetStaticContextMenuItems(new[] { sheet.CurrentRegion }), name);
                if (button != null && button.Action == null)
                    throw new ArgumentException("menu item " + name + " opens a submenu: " + string.Join(", ", button.Children.Select(b => b.Name)));
                if (button != null)
                {
                    // As the sheet's own input does, in one transaction: the history step and the
                    // evaluation request of the action are dropped outside one.
                    using (sheet.History.CreateTransaction())
                        button.Action(new MenuButtonArgs(sheet) { CurrentRegion = sheet.CurrentRegion, MenuButton = button });
                    return;
                }
            }
            throw new ArgumentException("no menu item " + name);
        }

        static MenuButton Find(IEnumerable<MenuButton> buttons, string name)
        {
            foreach (MenuButton b in buttons ?? new MenuButton[0])
            {
                if (b.Name == name || b.Text == name)
                    return b;
                MenuButton child = Find(b.Children, name);
                if (child != null)
                    return child;
            }
            return null;
        }

        static void DrawToPng(string file)
        {
            // The whole worksheet: the view is laid out tall enough for every region while drawing.
            Rectangle bounds = sheet.GetRegionsBounds(false);
            int oldWidth = sheet.Width, oldHeight = sheet.Height;
            int width = System.Math.Max(oldWidth, bounds.Right + 20), height = System.Math.Max(oldHeight, bounds.Bottom + 20);
            sheet.Layout(0, 0, width, height);
            Bitmap bitmap = Bitmap.CreateBitmap(width, height, Bitmap.Config.Argb8888);
            sheet.Draw(new Canvas(bitmap));
            using (var stream = File.Create(file))
                bitmap.Compress(Bitmap.CompressFormat.Png, 100, stream);
            sheet.Layout(0, 0, oldWidth, oldHeight);
        }

        // ---------------------------------------------------------------- input, as Android delivers it

        static void Touch(MotionEventActions action, int x, int y)
        {
            clock += action == MotionEventActions.Down ? 100 : 20;
            sheet.OnTouchEvent(MotionEvent.Obtain(clock, clock, action, x, y, MetaKeyStates.None));
        }

        static void Key(Keycode code, MetaKeyStates meta)
        {
            // As a keyboard sends them: the modifier keys go down first and come up last.
            var modifiers = new[] { MetaKeyStates.CtrlOn, MetaKeyStates.ShiftOn, MetaKeyStates.AltOn }.Where(m => (meta & m) != 0).ToArray();
            MetaKeyStates held = MetaKeyStates.None;
            foreach (MetaKeyStates m in modifiers)
                Send(true, ModifierKey(m), held |= m);
            Send(true, code, meta);
            Send(false, code, meta);
            foreach (MetaKeyStates m in modifiers.Reverse())
                Send(false, ModifierKey(m), held &= ~m);
        }

        static Keycode ModifierKey(MetaKeyStates m)
        {
            return m == MetaKeyStates.CtrlOn ? Keycode.CtrlLeft : m == MetaKeyStates.ShiftOn ? Keycode.ShiftLeft : Keycode.AltLeft;
        }

        static void Send(bool down, Keycode code, MetaKeyStates meta)
        {
            clock += 20;
            var e = new KeyEvent(clock, clock, down ? KeyEventActions.Down : KeyEventActions.Up, code, 0, meta);
            if (down)
                sheet.OnKeyDown(code, e);
            else
                sheet.OnKeyUp(code, e);
        }

        static void TypeChar(char c)
        {
            // A character with no key of its own arrives the way Android sends text: one
            // ACTION_MULTIPLE event carrying the characters.
            Keycode code;
            if (TryGetKey(c.ToString(), out code))
                Key(code, char.IsUpper(c) ? MetaKeyStates.ShiftOn : MetaKeyStates.None);
            else
            {
                clock += 50;
                sheet.OnKeyMultiple(Keycode.Unknown, 1, new KeyEvent(clock, c.ToString(), 0, 0));
            }
        }

        static void PressKey(string name)
        {
            MetaKeyStates meta = MetaKeyStates.None;
            while (true)
            {
                if (name.StartsWith("Ctrl+", StringComparison.OrdinalIgnoreCase) && name.Length > 5)
                    meta |= MetaKeyStates.CtrlOn;
                else if (name.StartsWith("Shift+", StringComparison.OrdinalIgnoreCase) && name.Length > 6)
                    meta |= MetaKeyStates.ShiftOn;
                else if (name.StartsWith("Alt+", StringComparison.OrdinalIgnoreCase) && name.Length > 4)
                    meta |= MetaKeyStates.AltOn;
                else
                    break;
                name = name.Substring(name.IndexOf('+') + 1);
            }
            Keycode code;
            if (!TryGetKey(name, out code))
                throw new ArgumentException("unknown key " + name);
            Key(code, meta);
        }

        static readonly Dictionary<string, Keycode> NamedKeys = new Dictionary<string, Keycode>(StringComparer.OrdinalIgnoreCase)
        {
            { "Enter", Keycode.Enter }, { "Escape", Keycode.Escape }, { "Esc", Keycode.Escape },
            { "Delete", Keycode.ForwardDel }, { "Back", Keycode.Del }, { "Backspace", Keycode.Del },
            { "Left", Keycode.DpadLeft }, { "Right", Keycode.DpadRight }, { "Up", Keycode.DpadUp }, { "Down", Keycode.DpadDown },
            { "Home", Keycode.MoveHome }, { "End", Keycode.MoveEnd }, { "PageUp", Keycode.PageUp }, { "PageDown", Keycode.PageDown },
            { "Tab", Keycode.Tab }, { "Space", Keycode.Space }, { " ", Keycode.Space }, { "Insert", Keycode.Insert },
            { ".", Keycode.Period }, { "=", Keycode.Equals }, { "\\", Keycode.Backslash },
        };

        static bool TryGetKey(string name, out Keycode code)
        {
            if (NamedKeys.TryGetValue(name, out code))
                return true;
            char c = name.Length == 1 ? char.ToUpperInvariant(name[0]) : '\0';
            if (c >= 'A' && c <= 'Z')
                return Enum.TryParse(c.ToString(), out code);
            if (c >= '0' && c <= '9')
                return Enum.TryParse("Num" + c, out code);
            return name.Length > 1 && name[0] == 'F' && Enum.TryParse(name, out code);
        }
    }
}
