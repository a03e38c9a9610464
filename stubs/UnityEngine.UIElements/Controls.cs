// Stand-in for UI Toolkit's controls (UnityEngine.UIElements): Label and Button text, Button.clicked
// on a ClickEvent, and fields whose value sends a ChangeEvent when it changes (TextField, Slider).
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public class TextElement : VisualElement
    {
        public virtual string text { get; set; } = "";
    }

    public class Label : TextElement { }

    public class Button : TextElement
    {
        public Button()
        {
            focusable = true;
            // A click on the button or on anything inside it, while the button is enabled.
            RegisterCallback<ClickEvent>(e =>
            {
                if (enabledInHierarchy)
                    clicked?.Invoke();
            });
        }

        public event Action clicked;
    }

    public interface INotifyValueChanged<T>
    {
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (!(control is VisualElement e))
                return false;
            e.RegisterCallback(callback);
            return true;
        }
    }

    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        private TValueType m_Value;
        private Label m_Label;

        protected BaseField() => focusable = true;

        /// The caption beside the field, a Label child as in Unity.
        public string label
        {
            get => m_Label?.text;
            set
            {
                if (m_Label == null)
                {
                    if (string.IsNullOrEmpty(value))
                        return;
                    m_Label = new Label();
                    m_Label.AddToClassList("unity-base-field__label");
                    Insert(0, m_Label);
                }
                m_Label.text = value ?? "";
            }
        }

        public TValueType value
        {
            get => m_Value;
            set
            {
                TValueType previous = m_Value;
                SetValueWithoutNotify(value);
                if (EqualityComparer<TValueType>.Default.Equals(previous, m_Value))
                    return;
                using (ChangeEvent<TValueType> e = ChangeEvent<TValueType>.GetPooled(previous, m_Value))
                {
                    e.target = this;
                    SendEvent(e);
                }
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue) => m_Value = newValue;
    }

    public interface ITextEdition
    {
        string placeholder { get; set; }
    }

    public class TextField : BaseField<string>, ITextEdition
    {
        private int m_MaxLength = -1;

        public TextField() => SetValueWithoutNotify("");

        /// At most this many characters; -1 for no limit. A longer value is cut.
        public int maxLength
        {
            get => m_MaxLength;
            set
            {
                m_MaxLength = value;
                SetValueWithoutNotify(this.value);
            }
        }

        public ITextEdition textEdition => this;

        /// The grey text shown while the field is empty.
        string ITextEdition.placeholder { get; set; } = "";

        public override void SetValueWithoutNotify(string newValue)
        {
            newValue ??= "";
            if (m_MaxLength >= 0 && newValue.Length > m_MaxLength)
                newValue = newValue.Substring(0, m_MaxLength);
            base.SetValueWithoutNotify(newValue);
        }

        /// Selects the whole text; the stand-in keeps no selection.
        public void SelectAll() { }
    }

    public class Slider : BaseField<float>
    {
        private float m_Low;
        private float m_High = 10f;

        public float lowValue
        {
            get => m_Low;
            set
            {
                m_Low = value;
                SetValueWithoutNotify(this.value);
            }
        }

        public float highValue
        {
            get => m_High;
            set
            {
                m_High = value;
                SetValueWithoutNotify(this.value);
            }
        }

        /// The value is kept between lowValue and highValue.
        public override void SetValueWithoutNotify(float newValue)
            => base.SetValueWithoutNotify(Mathf.Clamp(newValue, Mathf.Min(m_Low, m_High), Mathf.Max(m_Low, m_High)));
    }
}
