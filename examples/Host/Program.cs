// The host: it does Unity's part for the game's scripts and no more. It builds the prefabs and
// the scenes (Scenes.cs), loads "menu", runs frames in real time, takes one player's input as
// typed commands on standard input and prints what the screen shows. One process is one player.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using FENRIVIA.RealTime;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityStandIn;

namespace Host
{
    /// <summary>
    /// The main loop and the player's commands.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Every number the host parses or prints goes through the invariant culture, so "0.5"
        /// reads and prints the same on any machine locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Lines pass from the reader thread to the main loop through this collection.
        /// CompleteAdding at end of input is what lets the loop finish.
        /// </summary>
        private static readonly BlockingCollection<string> _commands = new BlockingCollection<string>();

        public static int Main()
        {
            // Setting the default for new threads as well as the current thread also covers script
            // code that formats or parses numbers without naming a culture.
            CultureInfo.DefaultThreadCurrentCulture = Inv;
            CultureInfo.CurrentCulture = Inv;
            Console.OutputEncoding = Encoding.UTF8;

            // Register must come first so that a builder named "menu" exists. The one frame after
            // loading runs before any command is taken.
            Scenes.Register();
            Engine.LoadScene("menu");
            Engine.Frame();

            // Console.ReadLine blocks, so input is read on its own thread while the main loop
            // keeps running frames when no input arrives.
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    _commands.Add(line);
                }
                _commands.CompleteAdding();
            });
            // As a background thread the reader does not keep the process alive; Exit ends the
            // process anyway.
            reader.IsBackground = true;
            reader.Start();

            var clock = System.Diagnostics.Stopwatch.StartNew();
            // IsCompleted turns true only after CompleteAdding has been called and every queued
            // line has been taken, so all input is executed before the loop ends.
            while (!_commands.IsCompleted)
            {
                // Every command queued since the last frame runs before the next frame, so several
                // lines arriving together act within one frame.
                while (_commands.TryTake(out string line))
                {
                    // Leading spaces and a trailing carriage return are removed, but trailing
                    // spaces are kept, so text given to set keeps them.
                    if (!Execute(line.TrimStart().TrimEnd('\r')))
                    {
                        return Exit();
                    }
                }
                // About 60 frames a second.
                double start = clock.Elapsed.TotalMilliseconds;
                Engine.Frame();
                // The frame budget is 1000 / 60, about 16.67 ms. A frame that took 5.2 ms leaves
                // (int)11.47 = 11 ms of sleep; a frame over budget gives rest of 0 or less, and
                // the next frame starts at once.
                int rest = (int)(1000.0 / 60 - (clock.Elapsed.TotalMilliseconds - start));
                if (rest > 0)
                {
                    Thread.Sleep(rest);
                }
            }
            return Exit();
        }

        private static int Exit()
        {
            // The engine is told to quit, and output is flushed so the last lines reach a piped
            // reader. Environment.Exit then ends the process even while the reader thread is
            // blocked in ReadLine, so the return that follows is never reached.
            Engine.Quit();
            Console.Out.Flush();
            Environment.Exit(0);
            return 0;
        }

        /// <summary>
        /// Carries out one command; false for quit. A failing command is reported and skipped.
        /// </summary>
        private static bool Execute(string line)
        {
            // Blank lines and lines starting with # are skipped, so a command script can carry
            // notes.
            if (line.Length == 0 || line.StartsWith("#"))
            {
                return true;
            }
            // The command word is split off at the first space. rest keeps its inner spacing for
            // set, click and field, while args splits it on runs of spaces for the positional
            // commands.
            string[] words = line.Split(' ', 2);
            string rest = words.Length > 1 ? words[1] : string.Empty;
            string[] args = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            try
            {
                switch (words[0])
                {
                    case "set":
                        // In "set chat hello  world" the name is "chat" and the text is "hello
                        // world", spaces kept. With no text the field is set to empty.
                        string[] nameText = rest.Split(' ', 2);
                        Enter(nameText[0], nameText.Length > 1 ? nameText[1] : string.Empty);
                        break;
                    case "click":
                        // The whole remainder is the name, so an IMGUI caption containing spaces
                        // can be clicked.
                        Click(rest);
                        break;
                    case "key":
                        // Key names are parsed without regard to case, so "key space" gives
                        // KeyCode.Space.
                        HostInput.PressKey(Enum.Parse<KeyCode>(args[0], true));
                        break;
                    case "axis":
                        HostInput.SetAxis(args[0], Float(args[1]));
                        break;
                    case "mouse":
                        HostInput.MouseDown(int.Parse(args[0], Inv), Float(args[1]), Float(args[2]));
                        break;
                    case "release":
                        HostInput.MouseUp(int.Parse(args[0], Inv));
                        break;
                    case "send":
                        Send(args);
                        break;
                    case "field":
                        // Object, component and field names are one word each, and everything
                        // after them is the value text, as in "field Ball Rigidbody mass 2.5".
                        string[] f = rest.Split(' ', 4);
                        SetField(f[0], f[1], f[2], f.Length > 3 ? f[3] : string.Empty);
                        break;
                    case "wait":
                        // Execute does not return until Engine.Run does, so lines queued meanwhile
                        // wait for the loop to drain them afterwards.
                        Engine.Run(Float(args[0]));
                        break;
                    case "show":
                        Show();
                        break;
                    case "quit":
                        return false;
                    default:
                        Console.WriteLine("[Host] unknown command: " + line);
                        break;
                }
            }
            catch (Exception e)
            {
                // Parse errors, missing arguments and script failures all land here. A wrapped
                // exception shows its inner cause, and returning true keeps the session going.
                Console.WriteLine("[Host] " + line + ": " + (e.InnerException ?? e).Message);
            }
            return true;
        }

        private static float Float(string text)
        {
            // NumberStyles.Float accepts a sign, a decimal point and an exponent but no thousands
            // separator, so "1,2" fails to parse.
            return float.Parse(text, NumberStyles.Float, Inv);
        }

        /// <summary>
        /// The live object of that name, an active one first; null if none.
        /// </summary>
        private static GameObject Find(string name, bool activeOnly = false)
        {
            // Matches keep Engine.Objects order, and entries that compare equal to null are
            // skipped.
            var found = Engine.Objects.Where(o => o != null && o.name == name).ToList();
            // An active match wins over any inactive one. Otherwise the first match is returned,
            // unless activeOnly is set, which gives null.
            return found.FirstOrDefault(o => o.activeInHierarchy) ?? (activeOnly ? null : found.FirstOrDefault());
        }

        /// <summary>
        /// Types into an InputField (which takes the focus), else into an IMGUI text field.
        /// </summary>
        private static void Enter(string name, string text)
        {
            // Typing looks up inactive objects too, so a field inside a hidden panel can still be
            // filled.
            InputField field = Find(name)?.GetComponent<InputField>();
            if (field != null)
            {
                if (!field.interactable)
                {
                    Console.WriteLine("[Host] " + name + " is not interactable");
                    return;
                }
                field.text = text;
                // Taking focus here is what Show reports as "(focused)".
                HostUi.Focused = field;
            }
            else if (HostUi.Labels.Contains(name))
            {
                // Otherwise the name is checked against the IMGUI labels collected in the last
                // frame.
                HostUi.SetTextField(name, text);
            }
            else
            {
                Console.WriteLine("[Host] no field " + name);
            }
        }

        /// <summary>
        /// Presses a Button or flips a Toggle, else presses the IMGUI button of that caption.
        /// </summary>
        private static void Click(string name)
        {
            // Focus is cleared first, even when no matching button is found.
            HostUi.Focused = null;
            // Only active objects can be clicked.
            GameObject target = Find(name, true);
            Button button = target?.GetComponent<Button>();
            Toggle toggle = target?.GetComponent<Toggle>();
            if (button != null || toggle != null)
            {
                // When an object has both components, the Button's interactable flag decides, and
                // the Button is pressed.
                if (!(button != null ? button.interactable : toggle.interactable))
                {
                    Console.WriteLine("[Host] " + name + " is not interactable");
                }
                else if (button != null)
                {
                    button.onClick.Invoke();
                }
                else
                {
                    // The value is flipped first, then listeners get the new value.
                    toggle.isOn = !toggle.isOn;
                    toggle.onValueChanged.Invoke(toggle.isOn);
                }
            }
            else if (HostUi.Buttons.Contains(name))
            {
                HostUi.PressButton(name);
            }
            else
            {
                Console.WriteLine("[Host] no button " + name);
            }
        }

        /// <summary>
        /// SendMessage as an animation event does: "x,y,z" is a Vector3, a number a float.
        /// </summary>
        private static void Send(string[] args)
        {
            // A missing object throws, and Execute reports it; a missing method name throws an
            // index error, which is reported the same way.
            GameObject target = Find(args[0]) ?? throw new ArgumentException("no object " + args[0]);
            if (args.Length < 3)
            {
                target.SendMessage(args[1]);
                return;
            }
            // Only the third word is used, because args was split on spaces. "1,2,3" gives a
            // Vector3, "10" gives the float 10, and any other text, such as "1,2", is sent as a
            // string.
            string[] xyz = args[2].Split(',');
            object value = xyz.Length == 3
                ? new Vector3(Float(xyz[0]), Float(xyz[1]), Float(xyz[2]))
                : float.TryParse(args[2], NumberStyles.Float, Inv, out float number) ? number : args[2];
            target.SendMessage(args[1], value);
        }

        /// <summary>
        /// Sets a serialized field as the inspector does, the text parsed to the field's type.
        /// </summary>
        private static void SetField(string objectName, string componentName, string fieldName, string text)
        {
            GameObject target = Find(objectName) ?? throw new ArgumentException("no object " + objectName);
            // The component is matched by its short type name, and the first one on the object
            // wins.
            Component component = target.GetComponents<Component>().FirstOrDefault(c => c.GetType().Name == componentName)
                ?? throw new ArgumentException("no component " + componentName);
            FieldInfo field = Scenes.FieldOf(component.GetType(), fieldName);
            Type type = field.FieldType;
            // A string field takes the text as it is, and an enum field is parsed by name without
            // regard to case. Any other type goes through Convert.ChangeType with the invariant
            // culture, so "2.5" becomes a float and "true" a bool; a failed conversion throws and
            // is reported.
            object value = type == typeof(string) ? text
                : type.IsEnum ? Enum.Parse(type, text, true)
                : Convert.ChangeType(text, type, Inv);
            field.SetValue(component, value);
        }

        private static string F(float value)
        {
            string text = value.ToString("F2", Inv);
            // "F2" rounds to two places, so a value such as -0.001 prints as "-0.00". That result
            // is normalised to "0.00" so output does not flicker in sign.
            return text == "-0.00" ? "0.00" : text;
        }

        private static string V(Vector3 v)
        {
            return "(" + F(v.x) + ", " + F(v.y) + ", " + F(v.z) + ")";
        }

        private static string OneLine(string text)
        {
            // CRLF is folded to LF first, so each line break becomes one " | " rather than two.
            // Null gives an empty string.
            return (text ?? string.Empty).Replace("\r\n", "\n").Replace("\n", " | ");
        }

        /// <summary>
        /// Prints the screen: the active objects with what they show, then the IMGUI of the last frame.
        /// </summary>
        private static void Show()
        {
            // The whole report is built first and written at once between "=== show" and "===
            // end", so a reader can split one screen from the next.
            var s = new StringBuilder();
            s.Append("=== show: scene ").Append(SceneManager.GetActiveScene().name).Append('\n');
            // The snapshot lists only objects active in the hierarchy, in Engine.Objects order.
            foreach (GameObject o in Engine.Objects.Where(o => o != null && o.activeInHierarchy).ToList())
            {
                // Position and rotation are world-space values, the rotation as Euler angles in
                // degrees.
                s.Append(o.name).Append(" pos=").Append(V(o.transform.position)).Append(" rot=").Append(V(o.transform.eulerAngles));
                var identity = o.GetComponent<NetworkIdentity>();
                if (identity != null)
                {
                    s.Append(" owner=").Append(identity.OwnerPlayerNr).Append(" id=").Append(identity.Id);
                }
                s.Append('\n');
                var text = o.GetComponent<Text>();
                if (text != null)
                {
                    s.Append("  text: ").Append(OneLine(text.text)).Append('\n');
                }
                var input = o.GetComponent<InputField>();
                if (input != null)
                {
                    // "(focused)" marks the field last typed into; "(locked)" marks one that is
                    // not interactable.
                    s.Append("  input: ").Append(OneLine(input.text)).Append(HostUi.Focused == input ? " (focused)" : "")
                        .Append(input.interactable ? "" : " (locked)").Append('\n');
                }
                var toggle = o.GetComponent<Toggle>();
                if (toggle != null)
                {
                    s.Append("  toggle: ").Append(toggle.isOn ? "on" : "off").Append('\n');
                }
                var button = o.GetComponent<Button>();
                if (button != null)
                {
                    s.Append(button.interactable ? "  button\n" : "  button (disabled)\n");
                }
                var image = o.GetComponent<Image>();
                if (image != null)
                {
                    s.Append("  image: ").Append(image.color).Append('\n');
                }
                var renderer = o.GetComponent<Renderer>();
                if (renderer != null)
                {
                    s.Append("  color: ").Append(renderer.material.color).Append('\n');
                }
                var mesh = o.GetComponent<TextMesh>();
                if (mesh != null)
                {
                    s.Append("  textmesh: ").Append(OneLine(mesh.text)).Append('\n');
                }
                var animator = o.GetComponent<Animator>();
                if (animator != null)
                {
                    s.Append("  anim:").Append(string.Concat(animator.Parameters.Select(p => " " + p.Key + "=" + p.Value))).Append('\n');
                }
                var audio = o.GetComponent<AudioSource>();
                if (audio != null)
                {
                    s.Append("  audio: clip=").Append(audio.clip != null ? audio.clip.name : "none").Append(" plays=").Append(audio.PlayCount).Append('\n');
                }
                var particles = o.GetComponent<ParticleSystem>();
                if (particles != null)
                {
                    s.Append("  particles: plays=").Append(particles.PlayCount).Append('\n');
                }
            }
            // Labels and buttons here are those the IMGUI drew in the last frame, so a command
            // that changes the UI shows up only after a frame has run.
            foreach (string label in HostUi.Labels)
            {
                s.Append("gui label: ").Append(OneLine(label)).Append('\n');
            }
            foreach (string caption in HostUi.Buttons)
            {
                s.Append("gui button: ").Append(OneLine(caption)).Append('\n');
            }
            s.Append("=== end");
            Console.WriteLine(s.ToString());
            // Flushing makes each report appear at once when standard output is piped.
            Console.Out.Flush();
        }
    }
}
