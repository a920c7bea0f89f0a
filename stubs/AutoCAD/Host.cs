// Stand-in for AutoCAD: its documents, editor, context menus and a small command line that plays
// the host's part (see README.md), not AutoCAD itself.
using System.Globalization;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public class Document
    {
        internal readonly Queue<string> Queued = new();

        public Database Database { get; } = new();
        public Editor Editor { get; } = new();

        // Queued as if typed: a newline ends each command.
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand) =>
            Array.ForEach(command.Split('\n', StringSplitOptions.RemoveEmptyEntries), Queued.Enqueue);
    }

    public class DocumentCollection
    {
        public Document MdiActiveDocument { get; } = new();
    }

    public static class Application
    {
        internal static readonly Dictionary<ContextMenuExtension, RXClass> ObjectMenus = [];

        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;

        public static event EventHandler Idle;

        internal static void OnIdle() => Idle?.Invoke(null, EventArgs.Empty);

        public static void AddObjectContextMenuExtension(RXClass rxClass, ContextMenuExtension menu) => ObjectMenus[menu] = rxClass;

        public static void RemoveObjectContextMenuExtension(RXClass rxClass, ContextMenuExtension menu) => ObjectMenus.Remove(menu);
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new();
    }
}

namespace Autodesk.AutoCAD.Windows
{
    public class MenuItemCollection : List<MenuItem>
    {
        public new int Add(MenuItem item)
        {
            base.Add(item);
            return Count - 1;
        }
    }

    public class ContextMenuExtension
    {
        public MenuItemCollection MenuItems { get; } = [];

        public event EventHandler Popup;

        internal void OnPopup() => Popup?.Invoke(this, EventArgs.Empty);
    }

    public class MenuItem(string text)
    {
        public string Text => text;
        public bool Enabled { get; set; } = true;
        public MenuItemCollection MenuItems { get; } = [];

        public event EventHandler Click;

        internal void OnClick() => Click?.Invoke(this, EventArgs.Empty);
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { OK, Error }

    public record SelectedObject(ObjectId ObjectId);

    public class SelectionSet : List<SelectedObject>;

    public record PromptSelectionResult(PromptStatus Status, SelectionSet Value);

    public class PromptSelectionOptions
    {
        /// <summary>
        /// Never read here, as the drawings have no layers, where AutoCAD uses it to leave out
        /// objects on locked layers.
        /// </summary>
        public bool RejectObjectsOnLockedLayers { get; set; }
    }

    // Taken, not evaluated: the drawings hold polylines only.
    public class SelectionFilter(params TypedValue[] values);

    public class Editor
    {
        internal SelectionSet PickSet = [];

        public void WriteMessage(string message) => Console.Write(message);

        public PromptSelectionResult SelectImplied() => Result(PickSet);

        private static PromptSelectionResult Result(SelectionSet picked) => new(picked.Count > 0 ? PromptStatus.OK : PromptStatus.Error, picked);

        // The pickset when there is one, else what the user picks at the prompt.
        public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filter)
        {
            if (PickSet.Count > 0)
            {
                return SelectImplied();
            }
            string input = Host.ReadLine() ?? "";
            Console.WriteLine("Select objects: " + input);
            return Result(Host.Pick(input));
        }

        public void Regen()
        {
            foreach (Polyline entity in HostApplicationServices.WorkingDatabase.Entities)
            {
                _ = Overrule.For(entity)?.WorldDraw(entity, new()) ?? entity.Draw(new());
            }
        }
    }
}

namespace Autodesk.AutoCAD
{
    // The command line: one command a line on standard input.
    internal static class Host
    {
        private static readonly Document doc = ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        private static readonly Dictionary<string, MethodInfo> commands = new(StringComparer.OrdinalIgnoreCase);
        private static IExtensionApplication application;

        internal static string ReadLine() => doc.Queued.Count > 0 ? doc.Queued.Dequeue() : Console.ReadLine();

        internal static SelectionSet Pick(string input)
        {
            string[] words = input.ToUpperInvariant().Split(' ');
            return [.. doc.Database.Entities
                .Where(e => words.Contains("ALL") || words.Contains(e.Handle.ToString()))
                .Select(e => new SelectedObject(new(doc.Database, e)))];
        }

        private static void Main()
        {
            while (true)
            {
                if (doc.Queued.Count == 0)
                {
                    Application.OnIdle();
                }
                string line = ReadLine();
                if (line == null)
                {
                    break;
                }
                Console.WriteLine("Command: " + line);
                Run(line.Trim());
            }
            application?.Terminate();
        }

        private static void Run(string line)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string argument = string.Join(' ', words.Skip(1));
            switch (words.FirstOrDefault()?.ToUpperInvariant())
            {
                case null:
                    break;
                case "NETLOAD":
                    Assembly plugin = Assembly.LoadFrom(Path.GetFullPath(argument));
                    foreach (MethodInfo method in plugin.GetTypes().SelectMany(t => t.GetMethods()).Where(m => m.IsDefined(typeof(CommandMethodAttribute))))
                    {
                        commands[method.GetCustomAttribute<CommandMethodAttribute>().GlobalName] = method;
                    }
                    // Only the type named by ExtensionApplicationAttribute is started, where
                    // AutoCAD, lacking the attribute, looks through the assembly's types for an
                    // IExtensionApplication.
                    application = (IExtensionApplication)Activator.CreateInstance(plugin.GetCustomAttribute<ExtensionApplicationAttribute>().Type);
                    application.Initialize();
                    break;
                case "PLINE":
                    Polyline polyline = new() { Database = doc.Database, Handle = doc.Database.Entities.Count + 1 };
                    foreach (string vertex in words.Skip(1))
                    {
                        if (vertex is "C" or "c")
                        {
                            polyline.Closed = true;
                            continue;
                        }
                        double[] numbers = [.. vertex.Split(',').Select(n => double.Parse(n, CultureInfo.InvariantCulture))];
                        polyline.Vertices.Add((new(numbers[0], numbers[1], 0), numbers.Length > 2 ? numbers[2] : 0));
                    }
                    doc.Database.Entities.Add(polyline);
                    Console.WriteLine($"polyline {polyline.Handle}");
                    break;
                case "TEXTSIZE":
                    doc.Database.Textsize = double.Parse(argument, CultureInfo.InvariantCulture);
                    break;
                case "LUPREC":
                    doc.Database.Luprec = int.Parse(argument);
                    break;
                case "SELECT":
                    doc.Editor.PickSet = Pick(argument);
                    break;
                case "RIGHTCLICK":
                    foreach ((ContextMenuExtension menu, RXClass rxClass) in Application.ObjectMenus)
                    {
                        if (doc.Editor.PickSet.Any(s => rxClass.Type.IsInstanceOfType(s.ObjectId.Target)))
                        {
                            menu.OnPopup();
                            Show(menu.MenuItems, "", argument);
                        }
                    }
                    break;
                case "REGEN":
                    doc.Editor.Regen();
                    break;
                default:
                    if (!commands.TryGetValue(words[0], out MethodInfo run))
                    {
                        Console.WriteLine("Unknown command");
                        break;
                    }
                    // Invoked with no instance, so only static command methods run, where AutoCAD
                    // also creates an instance for non-static ones.
                    run.Invoke(null, null);
                    doc.Editor.PickSet = [];
                    break;
            }
        }

        // Prints the menu, disabled items marked, and clicks the item named.
        private static void Show(MenuItemCollection items, string indent, string click)
        {
            foreach (MenuItem item in items)
            {
                string text = item.Text.Replace("&", "");
                Console.WriteLine(indent + text + (item.Enabled ? "" : " (disabled)"));
                Show(item.MenuItems, indent + "  ", click);
                if (item.Enabled && text.Equals(click, StringComparison.OrdinalIgnoreCase))
                {
                    item.OnClick();
                }
            }
        }
    }
}
