// The start's command language: it feeds the game the input that Unity would, one command a line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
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
                    InputState.Press(InputState.ParseKey(args[0]));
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
                    Click(Find(args[0]) ?? throw new ArgumentException("no visible, enabled element " + args[0]));
                    Engine.Step();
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

        /// <summary>The visible, enabled element of that name in the shown documents, the top one first.</summary>
        public VisualElement Find(string name)
        {
            foreach (UIDocument document in Shown())
            {
                VisualElement found = document.rootVisualElement.Query(name).ToList()
                    .FirstOrDefault(e => Visible(e) && e.enabledInHierarchy);
                if (found != null)
                    return found;
            }
            return null;
        }

        private static void Click(VisualElement element)
        {
            using (ClickEvent click = ClickEvent.GetPooled())
            {
                click.target = element;
                element.SendEvent(click);
            }
        }

        private static void SetValue(VisualElement element, string value)
        {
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
            return text.ToString();
        }

        private static void Collect(VisualElement element, List<string> lines)
        {
            if (element.resolvedStyle.display == DisplayStyle.None || !element.visible)
                return;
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
                Collect(child, lines);
        }
    }
}
