// The start: the game with the RalvoRo mod, driven by commands typed or piped in, one a line.
// After each command one frame runs; what the mod logs and any dialog print as they happen.
using System.Globalization;
using static Game.Game;

Start("RalvoRo");
Console.WriteLine("Game started with RalvoRo. Type help for the commands.");
string line;
while ((line = Console.ReadLine()) is not null)
{
    var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    Console.WriteLine("> " + line.Trim());
    if (words[0] == "quit") break;
    try
    {
        var output = Run(words[0], words[1..]);
        Frame();
        // What a command shows is read after its frame, when the menu has caught up.
        if (output() is { Length: > 0 } text) Console.WriteLine(text);
    }
    catch (Exception exception) when (exception is ArgumentException or FormatException or IndexOutOfRangeException)
    {
        Console.WriteLine("? " + exception.Message);
    }
}
// What the mod hands back when it is unloaded: the game's state and the menu as it left them.
Quit();
Console.WriteLine(State());
Console.WriteLine(Tree());
Console.WriteLine("Game closed.");

static float N(string word) => float.Parse(word, CultureInfo.InvariantCulture);

static Func<string> Run(string command, string[] args)
{
    switch (command)
    {
        case "menu":
            // The longest run of words that names an element is the path; the words after it are the value.
            for (int count = args.Length; count > 0; count--)
                if (TryFind(string.Join(' ', args[..count])) is { } element)
                {
                    Use(string.Join(' ', args[..count]), count < args.Length ? string.Join(' ', args[count..]) : null);
                    return () => Describe(element);
                }
            throw new ArgumentException($"No menu element {string.Join(' ', args)}.");
        case "tree": return Tree;
        case "press": Press(args); return None;
        case "stick": Stick(args[0], N(args[1]), N(args[2])); return None;
        case "look": Look(N(args[0]), N(args[1])); return None;
        case "point": Point(N(args[0]), N(args[1])); return None;
        case "panel": return () => string.Join('\n', PanelText());
        case "jump": Jump(); return None;
        case "hurt": Hurt(N(args[0])); return None;
        case "fire": Fire(); return None;
        case "reload": Reload(); return None;
        case "hold": HoldItem(args[0]); return None;
        case "wait": Wait(N(args[0])); return None;
        case "fusion": Fusion(args[0] == "on"); return None;
        case "scene": LoadScene(); return () => "Scene loaded.";
        case "state": return State;
        case "help":
            return () => "menu PATH [VALUE] | tree | press BUTTON... | stick left|right X Y | look PITCH YAW | point X Y | panel | jump | hurt AMOUNT | fire | reload | hold pistol|nothing | wait SECONDS | scene | fusion on|off | state | quit";
        default: throw new ArgumentException($"Unknown command {command}.");
    }
}

static string None() => "";
