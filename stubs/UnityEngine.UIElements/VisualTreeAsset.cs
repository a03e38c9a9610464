// Stand-in for UI Toolkit's VisualTreeAsset (UnityEngine.UIElements): a .uxml file read by the
// stand-in-only Load, cloned into elements: VisualElement, Label, Button, TextField, Slider, and
// <Style src="X.uss"/> sheets (relative to the .uxml file). Namespace prefixes (ui:, engine:) are ignored.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Builds elements from the parsed XML recursively, each one added to its parent before its own
    /// children are built, and reads each style sheet from disk once per asset. Unlike Unity, whose
    /// UXML also has templates and many more element types and attributes, only the tags named
    /// above are built, and only the name, class, style, picking-mode, focusable, tooltip, enabled,
    /// text, label, max-length, value, low-value and high-value attributes are read; any other
    /// attribute is dropped without a warning.
    /// </summary>
    public class VisualTreeAsset : ScriptableObject
    {
        [NonSerialized] private XElement m_Xml;
        [NonSerialized] private string m_Folder;
        [NonSerialized] private readonly Dictionary<string, StyleSheet> m_Sheets = new Dictionary<string, StyleSheet>();

        /// Stand-in only: Unity imports .uxml files as assets; here the start loads them by path.
        public static VisualTreeAsset Load(string path)
        {
            var asset = CreateInstance<VisualTreeAsset>();
            asset.name = Path.GetFileNameWithoutExtension(path);
            asset.m_Xml = XDocument.Load(path).Root;
            asset.m_Folder = Path.GetDirectoryName(Path.GetFullPath(path));
            return asset;
        }

        /// Adds the file's elements (and its style sheets) to the target.
        public void CloneTree(VisualElement target)
        {
            if (m_Xml == null)
                return;
            foreach (XElement child in m_Xml.Elements())
                Build(child, target);
        }

        private void Build(XElement xml, VisualElement parent)
        {
            string type = xml.Name.LocalName;
            if (type == "Style")
            {
                parent.styleSheets.Add(Sheet((string)xml.Attribute("src") ?? (string)xml.Attribute("path")));
                return;
            }
            VisualElement e;
            switch (type)
            {
                case "VisualElement": e = new VisualElement(); break;
                case "Label": e = new Label(); break;
                case "Button": e = new Button(); break;
                case "TextField": e = new TextField(); break;
                case "Slider": e = new Slider(); break;
                default:
                    Debug.LogWarning("UXML " + name + ": <" + type + "> is not known to the stand-in; a VisualElement stands in.");
                    e = new VisualElement();
                    break;
            }
            string Get(string attribute) => (string)xml.Attribute(attribute);
            e.name = Get("name");
            foreach (string c in (Get("class") ?? "").Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                e.AddToClassList(c);
            if (Get("style") != null)
                ((InlineStyle)e.style).Parse(Get("style"));
            if (Get("picking-mode") != null)
                e.pickingMode = Get("picking-mode") == "Ignore" ? PickingMode.Ignore : PickingMode.Position;
            if (Get("focusable") != null)
                e.focusable = Get("focusable") == "true";
            if (Get("tooltip") != null)
                e.tooltip = Get("tooltip");
            if (Get("enabled") == "false")
                e.SetEnabled(false);
            if (e is TextElement text && Get("text") != null)
                text.text = Get("text");
            if (e is TextField field)
            {
                field.label = Get("label");
                if (Get("max-length") != null)
                    field.maxLength = int.Parse(Get("max-length"), CultureInfo.InvariantCulture);
                if (Get("value") != null)
                    field.SetValueWithoutNotify(Get("value"));
            }
            if (e is Slider slider)
            {
                slider.label = Get("label");
                if (Get("low-value") != null)
                    slider.lowValue = Number(Get("low-value"));
                if (Get("high-value") != null)
                    slider.highValue = Number(Get("high-value"));
                if (Get("value") != null)
                    slider.SetValueWithoutNotify(Number(Get("value")));
            }
            parent.Add(e);
            foreach (XElement child in xml.Elements())
                Build(child, e);
        }

        private static float Number(string text) => float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);

        /// The sheet at src, relative to the .uxml file (Unity's project:// paths fall back to the
        /// file name beside it), read once per asset.
        private StyleSheet Sheet(string src)
        {
            if (string.IsNullOrEmpty(src))
                return null;
            int query = src.IndexOfAny(new[] { '?', '#' });
            if (query >= 0)
                src = src.Substring(0, query);
            if (!m_Sheets.TryGetValue(src, out StyleSheet sheet))
            {
                string path = Path.Combine(m_Folder, src);
                if (!File.Exists(path))
                    path = Path.Combine(m_Folder, Path.GetFileName(src));
                sheet = StyleSheet.Load(path);
                m_Sheets[src] = sheet;
            }
            return sheet;
        }
    }
}
