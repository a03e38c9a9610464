// The start's command language: it feeds the game the input that Unity would, one command a line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using WeldeRia.Digging;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using UnityEngine.UIElements;

namespace WeldeRia.Example
{
    public sealed class Commands
    {
        private readonly Scene m_Scene;
        private readonly TextWriter m_Output;

        public Commands(Scene scene, TextWriter output)
        {
            m_Scene = scene;
            m_Output = output;
        }

        /// <summary>Runs one command line; a line it cannot read is reported and skipped.</summary>
        public void Run(string line)
        {
            string[] words = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("#"))
                return;
            try
            {
                Execute(words[0].ToLowerInvariant(), words.Skip(1).ToArray());
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
            {
                m_Output.WriteLine("? " + line.Trim() + ": " + e.Message);
            }
        }

        private void Execute(string command, string[] args)
        {
            switch (command)
            {
                case "wait":
                    Engine.Run(Number(args[0]));
                    break;
                case "press":
                    Key key = InputState.ParseKey(args[0]);
                    InputState.Press(key);
                    SendKey(key);
                    Engine.Step();
                    break;
                case "hold":
                    Hold(args[0], Number(args[1]));
                    break;
                case "click":
                    InputState.PressMouse(0);
                    Engine.Step();
                    break;
                case "rclick":
                    InputState.PressMouse(1);
                    Engine.Step();
                    break;
                case "look":
                    InputState.MoveMouse(new Vector2(Number(args[0]), Number(args[1])));
                    Engine.Step();
                    break;
                case "ui":
                    Click(Find(args[0], args.Length > 1 ? int.Parse(args[1], CultureInfo.InvariantCulture) : 1)
                        ?? throw new ArgumentException("no visible, enabled element " + string.Join(" ", args)));
                    Engine.Step();
                    break;
                case "drag":
                    Drag(Find(args[0]) ?? throw new ArgumentException("no visible, enabled element " + args[0]), Number(args[1]));
                    break;
                case "set":
                    SetValue(Find(args[0]) ?? throw new ArgumentException("no visible, enabled element " + args[0]),
                        string.Join(" ", args.Skip(1)));
                    Engine.Step();
                    break;
                case "show":
                    m_Output.Write(Screen());
                    break;
                default:
                    throw new ArgumentException("unknown command");
            }
        }

        private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        private static void Hold(string name, float seconds)
        {
            bool mouse = name.Equals("Mouse", StringComparison.OrdinalIgnoreCase);
            Key key = mouse ? Key.None : InputState.ParseKey(name);
            if (mouse)
                InputState.SetMouseDown(0, true);
            else
                InputState.SetDown(key, true);
            Engine.Run(seconds);
            if (mouse)
                InputState.SetMouseDown(0, false);
            else
                InputState.SetDown(key, false);
            Engine.Step();
        }

        /// <summary>The shown documents, the top one first.</summary>
        private IEnumerable<UIDocument> Shown()
            => m_Scene.Documents.Where(d => d != null && d.isActiveAndEnabled).OrderByDescending(d => d.sortingOrder);

        private static bool Visible(VisualElement element)
        {
            for (VisualElement e = element; e != null; e = e.parent)
            {
                if (e.resolvedStyle.display == DisplayStyle.None || !e.visible)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The n-th (from 1) visible, enabled element of that name in the shown documents, the top
        /// one first.
        /// </summary>
        public VisualElement Find(string name, int n = 1)
            => Shown().SelectMany(d => d.rootVisualElement.Query(name).ToList())
                .Where(e => Visible(e) && e.enabledInHierarchy).Skip(n - 1).FirstOrDefault();

        private static void Send(VisualElement element, EventBase e)
        {
            using (e)
            {
                e.target = element;
                element.SendEvent(e);
            }
        }

        /// <summary>As a mouse's click: the pointer comes over the element, presses it (which
        /// moves the focus), lets go and clicks.</summary>
        private static void Click(VisualElement element)
        {
            Vector2 at = Middle;
            Send(element, PointerOverEvent.GetPooled(at));
            Send(element, PointerDownEvent.GetPooled(at));
            Send(element, PointerUpEvent.GetPooled(at));
            Send(element, ClickEvent.GetPooled(at));
        }

        /// <summary>Presses the pointer on the element, moves it DX pixels across, lets go: a frame each.</summary>
        private static void Drag(VisualElement element, float dx)
        {
            Vector2 from = Middle, to = from + Vector2.right * dx;
            Send(element, PointerDownEvent.GetPooled(from));
            Engine.Step();
            Send(element, PointerMoveEvent.GetPooled(to));
            Engine.Step();
            Send(element, PointerUpEvent.GetPooled(to));
            Engine.Step();
        }

        /// <summary>Where the pointer is put: the stand-in lays nothing out, so the screen's middle.</summary>
        private static Vector2 Middle => new Vector2(UnityEngine.Screen.width / 2f, UnityEngine.Screen.height / 2f);

        /// <summary>As the engine does: the key's down event goes to the focused element of the shown documents.</summary>
        private void SendKey(Key key)
        {
            VisualElement focused = Shown().Select(d => d.rootVisualElement.panel?.focusController.focusedElement)
                .OfType<VisualElement>().FirstOrDefault(Visible);
            if (focused != null)
                Send(focused, KeyDownEvent.GetPooled(key == Key.Enter ? KeyCode.Return : key == Key.NumpadEnter ? KeyCode.KeypadEnter : KeyCode.None));
        }

        /// <summary>As a player's typing: the field takes the focus, then the value.</summary>
        private static void SetValue(VisualElement element, string value)
        {
            element.Focus();
            switch (element)
            {
                case TextField field:
                    field.value = value;
                    break;
                case Slider slider:
                    slider.value = Number(value);
                    break;
                default:
                    throw new ArgumentException(element.name + " takes no value");
            }
        }

        /// <summary>The screen as text: the visible text of every shown document, top to bottom.</summary>
        public string Screen()
        {
            var text = new StringBuilder();
            foreach (UIDocument document in Shown())
            {
                var lines = new List<string>();
                Collect(document.rootVisualElement, lines);
                if (lines.Count == 0)
                    continue;
                text.AppendLine("[" + document.name + "]");
                foreach (string line in lines)
                    text.AppendLine("  " + line);
            }
            return text.Append(Terminal()).ToString();
        }

        /// <summary>
        /// The shop terminal's screen, world-space text, while the local miner is within its use
        /// range: its shown labels, a line for those that share a row (a parent, and a top within
        /// the row's first one), a button's caption in brackets.
        /// </summary>
        private string Terminal()
        {
            CoopPlayer local = CoopPlayer.Local;
            Transform screen = m_Scene.Shop != null ? m_Scene.Shop.transform.Find("Screen") : null;
            if (local == null || screen == null || Vector3.Distance(local.transform.position, screen.position)
                > (float)Scene.FindField(typeof(ShopTerminal), "useRange").GetValue(m_Scene.Shop))
                return "";
            var text = new StringBuilder("[ShopTerminal]").AppendLine();
            string line = null;
            Transform row = null;
            float bottom = 0f;
            foreach (Text label in screen.GetComponentsInChildren<Text>())
            {
                if (!label.isActiveAndEnabled || string.IsNullOrWhiteSpace(label.text))
                    continue;
                bool caption = label.transform.parent.GetComponent<ShopButton>() != null;
                var owner = (RectTransform)(caption ? label.transform.parent : label.transform);
                string part = caption ? "[" + label.text + "]" : label.text;
                if (line != null && owner.parent == row && -owner.anchoredPosition.y < bottom)
                {
                    line += "  " + part;
                    continue;
                }
                if (line != null)
                    text.AppendLine("  " + line);
                line = part;
                row = owner.parent;
                bottom = -owner.anchoredPosition.y + owner.sizeDelta.y;
            }
            if (line != null)
                text.AppendLine("  " + line);
            return text.ToString();
        }

        private static void Collect(VisualElement element, List<string> lines, float opacity = 1f)
        {
            if (element.resolvedStyle.display == DisplayStyle.None || !element.visible)
                return;
            opacity *= element.resolvedStyle.opacity;
            // A picture or video with no text: what it shows, and whether it is fading out.
            if (!(element is TextElement) && element.style.backgroundImage.keyword == StyleKeyword.Undefined)
                lines.Add("(picture: " + element.style.backgroundImage.value.renderTexture?.name + (opacity < 1f ? ", fading)" : ")"));
            string line = element switch
            {
                Button button => string.IsNullOrEmpty(button.text) ? null : "[" + button.text + "]",
                TextElement label => string.IsNullOrWhiteSpace(label.text) ? null : label.text,
                TextField field => (string.IsNullOrEmpty(field.label) ? "" : field.label + ": ") + "«" + field.value + "»",
                Slider slider => (string.IsNullOrEmpty(slider.label) ? element.name : slider.label) + ": "
                                 + slider.value.ToString("0", CultureInfo.InvariantCulture),
                _ => null,
            };
            if (line != null)
                lines.Add(line);
            // A field's own label is already in its line.
            if (element is TextField || element is Slider)
                return;
            foreach (VisualElement child in element.Children())
                Collect(child, lines, opacity);
        }
    }
}
