// Stand-in for UI Toolkit's style values (UnityEngine.UIElements): the inline style an element
// keeps, the style value types the game sets, and the resolved display and visibility.
using UnityEngine;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Unity's StyleKeyword also has Initial, which this stub leaves out.
    /// </summary>
    public enum StyleKeyword { Undefined, Null, Auto, None }
    public enum DisplayStyle { Flex, None }
    public enum Visibility { Visible, Hidden }
    public enum LengthUnit { Pixel, Percent }
    public enum PickingMode { Position, Ignore }

    public struct Length
    {
        public float value { get; set; }
        public LengthUnit unit { get; set; }

        public Length(float value, LengthUnit unit = LengthUnit.Pixel)
        {
            this.value = value;
            this.unit = unit;
        }

        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
        public static implicit operator Length(float value) => new Length(value);
    }

    public struct Translate
    {
        public Length x { get; set; }
        public Length y { get; set; }
        public float z { get; set; }

        public Translate(Length x, Length y, float z = 0f)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public struct Scale
    {
        public Vector3 value { get; set; }

        public Scale(Vector2 scale) => value = new Vector3(scale.x, scale.y, 1f);
    }

    // keyword Undefined means "the value holds"; Null means "no inline value", as in Unity.
    public struct StyleLength
    {
        public Length value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleLength(Length v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleLength(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleLength(float v) => new StyleLength(new Length(v));
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        public static implicit operator StyleLength(StyleKeyword k) => new StyleLength(k);
    }

    public struct StyleFloat
    {
        public float value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleFloat(float v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFloat(StyleKeyword k) { value = 0f; keyword = k; }
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
        public static implicit operator StyleFloat(StyleKeyword k) => new StyleFloat(k);
    }

    public struct StyleColor
    {
        public Color value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleColor(Color v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleColor(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleColor(Color v) => new StyleColor(v);
        public static implicit operator StyleColor(StyleKeyword k) => new StyleColor(k);
    }

    public struct StyleEnum<T> where T : struct, System.IConvertible
    {
        public T value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleEnum(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public static implicit operator StyleEnum<T>(StyleKeyword k) => new StyleEnum<T>(k);
    }

    public struct StyleTranslate
    {
        public Translate value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleTranslate(Translate v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleTranslate(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleTranslate(Translate v) => new StyleTranslate(v);
        public static implicit operator StyleTranslate(StyleKeyword k) => new StyleTranslate(k);
    }

    public struct StyleScale
    {
        public Scale value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleScale(Scale v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleScale(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleScale(Scale v) => new StyleScale(v);
        public static implicit operator StyleScale(StyleKeyword k) => new StyleScale(k);
    }

    public struct StyleBackground
    {
        public Background value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleBackground(Background v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackground(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleBackground(Background v) => new StyleBackground(v);
        public static implicit operator StyleBackground(StyleKeyword k) => new StyleBackground(k);
    }

    /// The inline style of an element: what code (or the UXML style attribute) set on it.
    public interface IStyle
    {
        /// <summary>
        /// Only these ten properties are declared here, while Unity's IStyle has every style
        /// property, height among them; InlineStyle keeps a height that this interface does not
        /// expose.
        /// </summary>
        StyleEnum<DisplayStyle> display { get; set; }
        StyleEnum<Visibility> visibility { get; set; }
        StyleLength width { get; set; }
        StyleLength left { get; set; }
        StyleLength top { get; set; }
        StyleTranslate translate { get; set; }
        StyleScale scale { get; set; }
        StyleFloat opacity { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleBackground backgroundImage { get; set; }
    }

    /// What the element ends up with: display and opacity from the inline style, else the style sheets.
    public interface IResolvedStyle
    {
        /// <summary>
        /// Only display, visibility and opacity are resolved, while Unity's IResolvedStyle also
        /// gives width, height, colours and the other resolved properties.
        /// </summary>
        DisplayStyle display { get; }
        Visibility visibility { get; }
        float opacity { get; }
    }

    internal sealed class InlineStyle : IStyle
    {
        public StyleEnum<DisplayStyle> display { get; set; } = StyleKeyword.Null;
        public StyleEnum<Visibility> visibility { get; set; } = StyleKeyword.Null;
        public StyleLength width { get; set; } = StyleKeyword.Null;
        public StyleLength height { get; set; } = StyleKeyword.Null;
        public StyleLength left { get; set; } = StyleKeyword.Null;
        public StyleLength top { get; set; } = StyleKeyword.Null;
        public StyleTranslate translate { get; set; } = StyleKeyword.Null;
        public StyleScale scale { get; set; } = StyleKeyword.Null;
        public StyleFloat opacity { get; set; } = StyleKeyword.Null;
        public StyleColor backgroundColor { get; set; } = StyleKeyword.Null;
        public StyleBackground backgroundImage { get; set; } = StyleKeyword.Null;

        /// The UXML style attribute: display, visibility, width, height, left and top; the
        /// rest is left to the style sheets, which this stand-in does not apply.
        internal void Parse(string text)
        {
            foreach (string declaration in text.Split(';'))
            {
                int colon = declaration.IndexOf(':');
                if (colon < 0)
                    continue;
                string property = declaration.Substring(0, colon).Trim();
                string value = declaration.Substring(colon + 1).Trim();
                switch (property)
                {
                    case "display": display = value == "none" ? DisplayStyle.None : DisplayStyle.Flex; break;
                    case "visibility": visibility = value == "hidden" ? Visibility.Hidden : Visibility.Visible; break;
                    case "width": width = ParseLength(value); break;
                    case "height": height = ParseLength(value); break;
                    case "left": left = ParseLength(value); break;
                    case "top": top = ParseLength(value); break;
                }
            }
        }

        private static StyleLength ParseLength(string text)
        {
            if (text == "auto")
                return StyleKeyword.Auto;
            bool percent = text.EndsWith("%");
            string number = percent ? text.Substring(0, text.Length - 1) : text.EndsWith("px") ? text.Substring(0, text.Length - 2) : text;
            if (!float.TryParse(number, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v))
                return StyleKeyword.Null;
            return new Length(v, percent ? LengthUnit.Percent : LengthUnit.Pixel);
        }
    }

    internal sealed class ResolvedStyle : IResolvedStyle
    {
        private readonly VisualElement m_Element;

        internal ResolvedStyle(VisualElement element) => m_Element = element;

        public DisplayStyle display
        {
            get
            {
                StyleEnum<DisplayStyle> inline = m_Element.style.display;
                if (inline.keyword == StyleKeyword.Undefined)
                    return inline.value;
                if (inline.keyword == StyleKeyword.None)
                    return DisplayStyle.None;
                if (inline.keyword != StyleKeyword.Null)
                    return DisplayStyle.Flex;
                return StyleSheet.Value(m_Element, "display") == "none" ? DisplayStyle.None : DisplayStyle.Flex;
            }
        }

        public float opacity
        {
            get
            {
                StyleFloat inline = m_Element.style.opacity;
                if (inline.keyword == StyleKeyword.Undefined)
                    return inline.value;
                return float.TryParse(StyleSheet.Value(m_Element, "opacity"), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float v) ? v : 1f;
            }
        }

        // Visibility is inherited, as in Unity.
        public Visibility visibility
        {
            get
            {
                // Only inline values are read here, walking up through the parents, and style
                // sheets are never consulted, whereas in Unity a style sheet's visibility also
                // counts.
                for (VisualElement e = m_Element; e != null; e = e.parent)
                {
                    StyleEnum<Visibility> v = e.style.visibility;
                    if (v.keyword == StyleKeyword.Undefined)
                        return v.value;
                }
                return Visibility.Visible;
            }
        }
    }
}
