// Stand-in for UI Toolkit's StyleSheet (UnityEngine.UIElements): a .uss file, of which only the
// display and opacity rules are kept (selectors .class, #name, Type, *, compounds like .a.b,
// descendant and child combinators, comma lists). Rules with pseudo-classes and all other
// properties are left out; a transition takes no time.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.UIElements
{
    public class StyleSheet : ScriptableObject
    {
        private sealed class Compound
        {
            public string Type;
            public string Name;
            public readonly List<string> Classes = new List<string>();
            public bool Child;   // joined to the compound on its left by '>' rather than a space
        }

        private sealed class Rule
        {
            public List<Compound> Parts;   // left to right
            public int Specificity;
            public string Property;
            public string Value;
        }

        private static readonly string[] k_Kept = { "display", "opacity" };

        [NonSerialized] private readonly List<Rule> m_Rules = new List<Rule>();

        /// Reads the display and opacity rules of a .uss file.
        internal static StyleSheet Load(string path)
        {
            var sheet = CreateInstance<StyleSheet>();
            sheet.name = Path.GetFileNameWithoutExtension(path);
            string text = File.ReadAllText(path);
            // Comments out.
            for (int start = text.IndexOf("/*"); start >= 0; start = text.IndexOf("/*"))
            {
                int end = text.IndexOf("*/", start + 2);
                text = end < 0 ? text.Substring(0, start) : text.Remove(start, end + 2 - start);
            }
            int at = 0;
            while (true)
            {
                int open = text.IndexOf('{', at);
                if (open < 0)
                    break;
                int close = text.IndexOf('}', open);
                if (close < 0)
                    break;
                string selectors = text.Substring(at, open - at).Trim();
                string body = text.Substring(open + 1, close - open - 1);
                at = close + 1;
                foreach (string declaration in body.Split(';'))
                {
                    int colon = declaration.IndexOf(':');
                    string property = colon > 0 ? declaration.Substring(0, colon).Trim() : null;
                    if (Array.IndexOf(k_Kept, property) < 0)
                        continue;
                    foreach (string selector in selectors.Split(','))
                    {
                        List<Compound> parts = ParseSelector(selector.Trim(), out int specificity);
                        if (parts != null)
                            sheet.m_Rules.Add(new Rule { Parts = parts, Specificity = specificity, Property = property,
                                Value = declaration.Substring(colon + 1).Trim() });
                    }
                }
            }
            return sheet;
        }

        private static List<Compound> ParseSelector(string selector, out int specificity)
        {
            specificity = 0;
            // A ':' drops the whole selector, so a rule such as ".a:hover" or ".a:focus" never
            // applies here, whereas Unity applies it while the element is in that state; '[', '+'
            // and '~' are not USS selector syntax in Unity either, so dropping those changes
            // nothing.
            if (selector.Length == 0 || selector.IndexOfAny(new[] { ':', '[', '+', '~' }) >= 0)
                return null;
            var parts = new List<Compound>();
            bool child = false;
            foreach (string token in selector.Replace(">", " > ").Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (token == ">")
                {
                    child = true;
                    continue;
                }
                var compound = new Compound { Child = child && parts.Count > 0 };
                child = false;
                int i = 0;
                while (i < token.Length)
                {
                    char kind = token[i];
                    int start = kind == '.' || kind == '#' ? i + 1 : i;
                    int end = start;
                    while (end < token.Length && token[end] != '.' && token[end] != '#')
                        end++;
                    string word = token.Substring(start, end - start);
                    if (kind == '.') { compound.Classes.Add(word); specificity += 100; }
                    else if (kind == '#') { compound.Name = word; specificity += 10000; }
                    else if (word != "*") { compound.Type = word; specificity += 1; }
                    i = end;
                }
                parts.Add(compound);
            }
            return parts.Count > 0 ? parts : null;
        }

        private static bool Matches(Compound c, VisualElement e)
            => (c.Type == null || e.GetType().Name == c.Type) && (c.Name == null || e.name == c.Name)
               && c.Classes.TrueForAll(e.ClassListContains);

        /// Matches the selector's parts right to left against the element and its ancestors.
        private static bool Matches(List<Compound> parts, int index, VisualElement e)
        {
            if (!Matches(parts[index], e))
                return false;
            if (index == 0)
                return true;
            if (parts[index].Child)
                return e.parent != null && Matches(parts, index - 1, e.parent);
            for (VisualElement a = e.parent; a != null; a = a.parent)
            {
                if (Matches(parts, index - 1, a))
                    return true;
            }
            return false;
        }

        /// The value the sheets on the element and its ancestors give one property of it: the
        /// most specific matching rule, the later one on a tie; null when none says.
        internal static string Value(VisualElement element, string property)
        {
            var sheets = new List<StyleSheet>();
            for (VisualElement a = element; a != null; a = a.parent)
                sheets.InsertRange(0, a.m_StyleSheets);
            string best = null;
            int bestSpecificity = -1;
            foreach (StyleSheet sheet in sheets)
            {
                foreach (Rule rule in sheet.m_Rules)
                {
                    if (rule.Property == property && rule.Specificity >= bestSpecificity && Matches(rule.Parts, rule.Parts.Count - 1, element))
                    {
                        best = rule.Value;
                        bestSpecificity = rule.Specificity;
                    }
                }
            }
            return best;
        }
    }
}
