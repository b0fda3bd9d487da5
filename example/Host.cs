/*
 * Drives a built store from text commands, one line at a time: the constructor builds the scene
 * from a StoreFile and runs one frame, and Do splits each line into a verb and its arguments.
 * Input verbs (click, type, slide, mouse) become events that Send queues and runs through a frame,
 * then checks whether a control took them. Other verbs change game state directly and are followed
 * by one frame. show returns the lines of the last drawn pass, and State lists every shelf's
 * slots, the carried box, the employee ticks and the files under the config folder.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using HutongGames.PlayMaker;
using UnityEngine;

namespace StoreOrganizer.Example
{
    /// <summary>
    /// Plays a user's commands on the store, a frame per command, and says what each shows.
    /// </summary>
    public sealed class Host
    {
        /// <summary>
        /// Folder that holds the config and saves folders Build creates; State prints config file
        /// paths relative to it.
        /// </summary>
        public readonly string Work;

        public Host(StoreFile store, string work)
        {
            Work = work;
            StoreBuilder.Build(store, work);
            // One frame runs before any command, so the built scene has been through a frame when
            // the first line arrives.
            Engine.Frame();
        }

        public string Do(string line)
        {
            // Only the first space splits the verb from the rest; last, the final space in the
            // trimmed rest, separates a trailing number for click, slide and similar verbs.
            var words = line.Trim().Split(new[] { ' ' }, 2);
            string verb = words[0], rest = words.Length > 1 ? words[1].Trim() : "";
            var last = rest.LastIndexOf(' ');
            try
            {
                switch (verb)
                {
                    case "show": return string.Join("\n", GUI.Shown);
                    case "state": return State();
                    case "click":
                        // A quoted target may hold spaces: for «click "Save all" 2», quoted is 9,
                        // text is «Save all» and tail is «2», so the second matching control is
                        // meant. An unclosed quote gives -1 and the line is read unquoted.
                        var quoted = rest.StartsWith("\"") ? rest.IndexOf('"', 1) : -1;
                        string text = quoted > 0 ? rest.Substring(1, quoted - 1) : rest, tail = quoted > 0 ? rest.Substring(quoted + 1).Trim() : "";
                        // Unquoted, a last word that parses as an int is the occurrence: «click
                        // Move 3» targets «Move» with occurrence 3, while «click Sort by name»
                        // keeps the whole rest as the target with occurrence 1.
                        if (quoted < 0 && last > 0 && int.TryParse(rest.Substring(last + 1), out _)) { text = rest.Substring(0, last); tail = rest.Substring(last + 1); }
                        return Send(new Event { type = EventType.ExecuteCommand, commandName = "click", target = text, occurrence = tail.Length > 0 ? int.Parse(tail) : 1 });
                    case "type":
                        var field = rest.Split(new[] { ' ' }, 2);
                        // The first word names the text field and everything after it is the text,
                        // empty when nothing follows.
                        return Send(new Event { type = EventType.ExecuteCommand, commandName = "type", target = field[0], text = field.Length > 1 ? field[1] : "" });
                    case "slide":
                        // The label is everything before the last space. With no space, last is
                        // -1, Substring throws an ArgumentException, and the catch below reports
                        // the line as unreadable.
                        return Send(new Event { type = EventType.ExecuteCommand, commandName = "slide", target = rest.Substring(0, last), value = Number(rest.Substring(last + 1)) });
                    case "mouse":
                        // The first word picks the kind and the numbers follow as x y and an
                        // optional dx dy, as in «mouse drag 100 200 5 0». An unknown kind gives
                        // index -1, and so does a line with fewer than two numbers; both throw
                        // IndexOutOfRangeException and are caught below.
                        var values = rest.Split(' ').Skip(1).Select(Number).ToArray();
                        var kinds = new[] { "down", "drag", "up", "scroll" };
                        var kind = new[] { EventType.MouseDown, EventType.MouseDrag, EventType.MouseUp, EventType.ScrollWheel }[Array.IndexOf(kinds, rest.Split(' ')[0])];
                        return Send(new Event { type = kind, mousePosition = new Vector2(values[0], values[1]), delta = values.Length > 3 ? new Vector2(values[2], values[3]) : Vector2.zero });
                    case "key":
                        // Keys are joined with plus signs, as in «LeftShift+L», and matched to
                        // KeyCode names without regard to case. An unknown name makes Enum.Parse
                        // throw an ArgumentException.
                        Engine.Press(rest.Split('+').Select(key => (KeyCode)Enum.Parse(typeof(KeyCode), key.Trim(), true)).ToArray());
                        break;
                    case "menu":
                    case "play":
                        // menu frees and shows the cursor and sets InOptions; play locks and hides
                        // it and clears InOptions.
                        Cursor.lockState = verb == "menu" ? CursorLockMode.None : CursorLockMode.Locked;
                        Cursor.visible = verb == "menu";
                        FsmVariables.GlobalVariables.FindFsmBool("InOptions").Value = verb == "menu";
                        break;
                    case "aim":
                        var aim = rest.Split(' ').Select(Number).ToArray();
                        Camera.main.transform.position = new Vector3(aim[0], aim[1], aim[2]);
                        Camera.main.transform.localEulerAngles = new Vector3(0, aim[3], 0);
                        break;
                    case "wait":
                        // The rounded quotient is the total number of frames, but the loop stops
                        // one short because the frame after the switch supplies the last. If
                        // seconds over Step rounds to 3, the loop runs 2 frames and the total is
                        // 3. A result of 0 or less still gets that one frame.
                        for (int frame = 1; frame < Math.Round(Number(rest) / Engine.Step); frame++) Engine.Frame();
                        break;
                    case "store":
                        // Any argument other than «open» closes the store.
                        GameData.Instance.isSupermarketOpen = rest == "open";
                        break;
                    case "customers":
                        StoreBuilder.SetCustomers(int.Parse(rest));
                        break;
                    case "save":
                        // A dash stands for an empty filename, since an empty argument cannot be
                        // typed.
                        FsmVariables.GlobalVariables.GetFsmString("CurrentFilename").Value = rest == "-" ? "" : rest;
                        break;
                    case "move":
                        var place = rest.Split(' ').Select(Number).ToArray();
                        // The net id is cut from a float. First throws InvalidOperationException
                        // when no shelf has that id, and the catch below reports it. The shelf
                        // keeps its height; a fourth number sets its yaw.
                        var moved = Shelf((uint)place[0]).transform;
                        moved.position = new Vector3(place[1], moved.position.y, place[2]);
                        if (place.Length > 3) moved.localEulerAngles = new Vector3(0, place[3], 0);
                        break;
                    default: return "unknown command: " + verb;
                }
            }
            catch (Exception error) when (error is FormatException || error is IndexOutOfRangeException || error is ArgumentException || error is InvalidOperationException)
            {
                // Only these parse and lookup failures become a message; any other exception
                // leaves Do.
                return $"cannot read «{line.Trim()}»: {error.Message}";
            }
            // Verbs that return nothing above run this one frame and answer with an empty string,
            // as an accepted input does.
            Engine.Frame();
            return "";
        }

        static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        /// <summary>
        /// Runs a frame with the input and says when nothing on screen took it.
        /// </summary>
        static string Send(Event input)
        {
            // The event is queued before the frame so the frame's GUI pass can offer it to the
            // controls.
            Engine.Queue(input);
            Engine.Frame();
            // A control that took the event called Use, which turns type into Used. rawType keeps
            // the kind given at creation, so a mouse event with no target is named by it in the
            // message. refused is set only when the named control was found while GUI.enabled was
            // off.
            if (input.type == EventType.Used) return "";
            return input.refused ? $"«{input.target}» is disabled" : $"nothing on screen took «{input.target ?? input.rawType.ToString()}»";
        }

        /// <summary>
        /// The sales fixtures, then the storage shelves.
        /// </summary>
        public static Data_Container[] Shelves() =>
            new[] { NPC_Manager.Instance.shelvesOBJ, NPC_Manager.Instance.storageOBJ }.SelectMany(root => root.transform.Cast<Transform>())
                .Select(child => child.GetComponent<Data_Container>()).Where(container => container).ToArray();

        /// <summary>
        /// The lookup is linear, over every fixture and storage shelf, each time it is called.
        /// </summary>
        public static Data_Container Shelf(uint netId) => Shelves().First(shelf => shelf.netId == netId);

        /// <summary>
        /// Every slot array, the player's box, the employees' work and the files in the config folder.
        /// </summary>
        string State()
        {
            var text = new StringBuilder();
            var npc = NPC_Manager.Instance;
            // productInfoArray holds pairs of product id and count, printed as «id:count»: [5, 12,
            // 7, 0] gives «5:12 7:0». An odd last element is skipped. Class 69, the default of
            // FixtureEntry.Class, is printed as storage.
            foreach (var container in Shelves())
                text.AppendLine($"{(container.containerClass == 69 ? "storage" : "fixture")} {container.netId} · " + string.Join(" ", Enumerable.Range(0, container.productInfoArray.Length / 2).Select(slot => $"{container.productInfoArray[slot * 2]}:{container.productInfoArray[slot * 2 + 1]}")));
            var box = StarterAssets.FirstPersonController.Instance.GetComponent<PlayerNetwork>();
            // When extraParameter2 is 0 the box is printed as empty; otherwise extraParameter2 3
            // and extraParameter1 5 give «box · 3 × #5».
            text.AppendLine(box.extraParameter2 == 0 ? "box · empty" : $"box · {box.extraParameter2} × #{box.extraParameter1}");
            text.AppendLine($"employee work · {npc.employeeTicks} ticks");
            var config = BepInEx.Paths.ConfigPath;
            // Ordinal sorting keeps the file list in the same order on every run, and the byte
            // sizes show whether a save changed a file.
            if (Directory.Exists(config))
                foreach (var file in Directory.GetFiles(config, "*", SearchOption.AllDirectories).OrderBy(path => path, StringComparer.Ordinal))
                    text.AppendLine($"file {Path.GetRelativePath(Work, file)} · {new FileInfo(file).Length} bytes");
            // TrimEnd drops the newline left after the last line.
            return text.ToString().TrimEnd();
        }
    }
}
