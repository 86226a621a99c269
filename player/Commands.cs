// The player's typed commands: what the patient and the clinician do, and `screen`, the
// stand-in for looking at the screen.
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Player
{
    public static class Commands
    {
        /// <summary>
        /// Parse with the invariant culture so "0.5" reads the same on every machine; a
        /// comma-decimal locale would otherwise reject or misread it.
        /// </summary>
        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        public static void Run(string line)
        {
            // Split on spaces and drop the empty pieces, so repeated spaces make no empty words. A
            // blank line ends here with no output.
            var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            // Rejoins the words from the given index with single spaces, so runs of spaces in
            // typed text collapse to one.
            string rest(int from) => string.Join(" ", words.Skip(from));
            switch (words[0])
            {
                case "key": Input.PressKey(Input.ParseKey(rest(1))); break;
                // The key name may span several words and the last word is always the seconds:
                // "hold left shift 0.5" holds "left shift" for 0.5 s.
                case "hold": Input.HoldKey(Input.ParseKey(string.Join(" ", words.Skip(1).SkipLast(1))), F(words[^1])); break;
                case "axis": Input.SetAxis(words[1], F(words[2]), F(words[3])); break;
                case "click": Click(Find(words[1])); break;
                // Any word other than "on" turns the toggle off.
                case "toggle": Find(words[1]).GetComponent<Toggle>().isOn = words[2] == "on"; break;
                case "slide": Find(words[1]).GetComponent<Slider>().value = F(words[2]); break;
                case "type":
                    var field = Find(words[1]).GetComponent<InputField>();
                    field.text = rest(2);
                    // Setting the text does not raise onEndEdit, so it is invoked here to run the
                    // listeners that finishing a real edit would run.
                    field.onEndEdit.Invoke(field.text);
                    break;
                case "select": Find(words[1]).GetComponent<Dropdown>().value = int.Parse(words[2]); break;
                case "head":
                    var cam = Camera.main.transform;
                    cam.localPosition = new Vector3(F(words[1]), F(words[2]), F(words[3]));
                    cam.localEulerAngles = new Vector3(F(words[4]), F(words[5]), F(words[6]));
                    break;
                // Only "connect" connects; any other second word disconnects the device whose
                // serial is the third word.
                case "tracker": Valve.VR.OpenVR.SetDevice(words[2], words[1] == "connect"); break;
                case "screen": Console.WriteLine(Screen()); break;
                case "quit": Application.Quit(); break;
                default: Console.WriteLine("Commands: key NAME | hold NAME SECONDS | axis NAME VALUE SECONDS | click OBJECT | toggle OBJECT on|off | slide OBJECT VALUE | type OBJECT TEXT | select OBJECT INDEX | head X Y Z PITCH YAW ROLL | tracker connect|disconnect SERIAL | screen | quit"); break;
            }
        }

        /// <summary>An active object by name, or by the end of its path ("Panel/Button").</summary>
        public static GameObject Find(string name)
        {
            // FindObjectsOfType returns only active objects. When several match, the first one
            // returned wins.
            var found = UnityEngine.Object.FindObjectsOfType<Transform>()
                .FirstOrDefault(t => t.name == name || Path(t).EndsWith("/" + name));
            return found ? found.gameObject : throw new ArgumentException($"No active object named {name}");
        }

        /// <summary>
        /// The full path from the root, e.g. "Menu/VVSD/Slider_VVSD_RotationSpeed".
        /// </summary>
        static string Path(Transform t) => t.parent == null ? t.name : Path(t.parent) + "/" + t.name;

        public static void Click(GameObject go)
        {
            // Toggles and buttons are driven through their own API, and a non-interactable one
            // does nothing. After either branch the method returns, so a toggle or button never
            // also gets pointer events.
            if (go.GetComponent<Toggle>() is Toggle toggle) { if (toggle.interactable) toggle.isOn = !toggle.isOn; return; }
            if (go.GetComponent<Button>() is Button button) { if (button.interactable) button.onClick.Invoke(); return; }
            // Any other object gets a pointer down, then a click, in that order, with no pointer
            // up.
            var data = new PointerEventData(EventSystem.current);
            foreach (var h in go.GetComponents<IPointerDownHandler>()) h.OnPointerDown(data);
            foreach (var h in go.GetComponents<IPointerClickHandler>()) h.OnPointerClick(data);
        }

        /// <summary>The active texts, fields, toggles, sliders, dropdowns, buttons and cameras, one a line with their paths.</summary>
        public static string Screen()
        {
            // Texts inside an input field are skipped because the field's own line shows its text.
            // Images are listed only when turned about z.
            var lines = UnityEngine.Object.FindObjectsOfType<Transform>().SelectMany(t =>
            {
                var go = t.gameObject;
                var p = Path(t);
                return new[]
                {
                    go.GetComponent<Text>() is Text text && text.enabled && go.GetComponentInParent<InputField>() == null ? $"text    {p}: {text.text}" : null,
                    go.GetComponent<InputField>() is InputField f ? $"field   {p}: {f.text}" : null,
                    go.GetComponent<Toggle>() is Toggle tg ? $"toggle  {p}: {(tg.isOn ? "on" : "off")}" : null,
                    go.GetComponent<Slider>() is Slider s ? $"slider  {p}: {s.value.ToString(CultureInfo.InvariantCulture)}" : null,
                    go.GetComponent<Dropdown>() is Dropdown dd ? $"select  {p}: {dd.value} of [{string.Join(", ", dd.options.Select(o => o.text))}]" : null,
                    go.GetComponent<Button>() is Button b ? $"button  {p}{(b.interactable ? "" : " (disabled)")}" : null,
                    go.GetComponent<Image>() is Image im && im.enabled && t.eulerAngles.z != 0 ? $"image   {p}: turned {t.eulerAngles.z.ToString("F1", CultureInfo.InvariantCulture)}" : null,
                    go.GetComponent<Camera>() is Camera c && c.enabled ? $"camera  {p}: at {t.position}, angles {t.eulerAngles}, display {c.targetDisplay}" : null,
                };
            }).Where(l => l != null);
            // The markers show where the dump starts and ends in the console output.
            return "--- screen ---\n" + string.Join("\n", lines) + "\n--- end ---";
        }
    }
}
