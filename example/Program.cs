// The example host: loads AddEvents from a game folder through the stand-in loader, then plays
// the game's part from one action a line on standard input (see README).
using System.Globalization;
using UnityEngine;

// Exactly one argument, the game folder, is accepted; anything else prints usage and exits with
// code 2.
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <game folder>");
    return 2;
}

// Start has to come before the loop, since every action below acts on the loaded plugin and the
// game's managers.
Game.Start(args[0], typeof(AddEvents.Plugin).Assembly);

string line;
while ((line = Console.ReadLine()) != null)
{
    // Everything from the first '#' on is dropped and the rest trimmed, so 'frames 5 # wait' runs
    // 'frames 5', and lines holding only a comment are skipped without an echo.
    int comment = line.IndexOf('#');
    line = (comment >= 0 ? line[..comment] : line).Trim();
    if (line.Length == 0)
    {
        continue;
    }

    Console.WriteLine($"> {line}");
    // A failing action, such as an unknown word or a bad number, is reported, and reading
    // continues with the next line.
    try
    {
        Run(line);
    }
    catch (Exception ex)
    {
        Console.WriteLine($"[Host] error in '{line}': {ex.Message}");
    }
}

return 0;

static void Run(string line)
{
    // parts keeps everything after the first space as one piece, so event JSON that contains
    // spaces survives: 'event { "Type": 2006 }' gives parts[1] = '{ "Type": 2006 }'. words splits
    // on every space and serves the other actions.
    var parts = line.Split(' ', 2, StringSplitOptions.TrimEntries);
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // Each case guard checks the argument count, so a known word with the wrong count falls to
    // default and throws.
    switch (words[0])
    {
        case "host" when words.Length == 1:
            Game.SetMaster(true);
            break;
        case "client" when words.Length == 1:
            Game.SetMaster(false);
            break;
        case "block" when words.Length == 3:
            Game.AddLevelLayoutBlock(words[1], uint.Parse(words[2], CultureInfo.InvariantCulture));
            break;
        case "player" when words.Length == 5:
            Game.SetPlayer(int.Parse(words[1], CultureInfo.InvariantCulture), new Vector3(Number(words[2]), Number(words[3]), Number(words[4])));
            break;
        case "level" when words.Length == 2:
            Game.BuildLevel(uint.Parse(words[1], CultureInfo.InvariantCulture));
            break;
        case "event" when parts.Length == 2:
            Game.RunEvent(parts[1]);
            break;
        case "die" when words.Length == 2:
            Game.KillPlayer(int.Parse(words[1], CultureInfo.InvariantCulture));
            break;
        case "revive" when words.Length == 2:
            Game.RevivePlayer(int.Parse(words[1], CultureInfo.InvariantCulture));
            break;
        case "frames" when words.Length == 2:
            Game.RunFrames(int.Parse(words[1], CultureInfo.InvariantCulture));
            break;
        case "receive" when words.Length == 1:
            Console.WriteLine($"[Host] received {Game.Receive()} packet(s)");
            break;
        case "checkpoint" when words.Length == 1:
            Game.Checkpoint();
            break;
        case "restart" when words.Length == 1:
            Game.Restart();
            break;
        case "cleanup" when words.Length == 1:
            Game.Cleanup();
            break;
        case "scene" when words.Length == 1:
            foreach (var entry in Game.DescribeScene())
            {
                Console.WriteLine($"[Host] {entry}");
            }

            break;
        default:
            throw new FormatException("not an action, or wrong arguments");
    }
}

// Invariant culture keeps '.' as the decimal point whatever the machine's locale.
static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);
