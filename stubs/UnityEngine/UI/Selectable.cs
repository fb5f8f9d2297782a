// Stand-in for the Unity engine: uGUI selectables (Selectable, Button, Slider, InputField).
// Selection follows the EventSystem (pointer down selects an interactable selectable), a
// Button raises onClick on a left click, and an InputField takes keyboard focus, validates
// and limits what is typed, masks passwords in its text component and submits on Enter.
using System.Text;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace UnityEngine.UI
{
    public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler
    {
        public enum Transition
        {
            None = 0,
            ColorTint = 1,
            SpriteSwap = 2,
            Animation = 3
        }

        private bool m_Interactable = true;

        public bool interactable
        {
            get => m_Interactable;
            set
            {
                if (m_Interactable == value) return;
                m_Interactable = value;
                // A selectable that turns non-interactable gives up the selection.
                var es = EventSystem.current;
                if (!value && es && es.currentSelectedGameObject == gameObject) es.SetSelectedGameObject(null);
            }
        }

        public Transition transition { get; set; } = Transition.ColorTint;

        public Graphic targetGraphic { get; set; }

        /// <summary>Interactable itself and not switched off by a CanvasGroup above it.</summary>
        public virtual bool IsInteractable()
        {
            if (!m_Interactable) return false;
            for (var t = transform; t != null; t = t.parent)
            {
                var g = t.GetComponent<CanvasGroup>();
                if (g == null || !g.enabled) continue;
                if (!g.interactable) return false;
                if (g.ignoreParentGroups) break;
            }
            return true;
        }

        public virtual void Select()
        {
            var es = EventSystem.current;
            if (es == null || es.alreadySelecting) return;
            es.SetSelectedGameObject(gameObject);
        }

        // Called by the EventSystem when this object gains or loses the selection.
        internal virtual void StandInSelect(BaseEventData eventData)
        {
        }

        internal virtual void StandInDeselect(BaseEventData eventData)
        {
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            var es = EventSystem.current;
            if (IsInteractable() && es != null) es.SetSelectedGameObject(gameObject, eventData);
        }

        public virtual void OnPointerUp(PointerEventData eventData)
        {
        }

        public virtual void OnPointerEnter(PointerEventData eventData)
        {
        }

        public virtual void OnPointerExit(PointerEventData eventData)
        {
        }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (!IsActive() || !IsInteractable()) return;
            onClick.Invoke();
        }
    }

    public class Slider : Selectable
    {
    }

    public class InputField : Selectable, IPointerClickHandler
    {
        public enum ContentType
        {
            Standard = 0,
            Autocorrected = 1,
            IntegerNumber = 2,
            DecimalNumber = 3,
            Alphanumeric = 4,
            Name = 5,
            EmailAddress = 6,
            Password = 7,
            Pin = 8,
            Custom = 9
        }

        public enum LineType
        {
            SingleLine = 0,
            MultiLineSubmit = 1,
            MultiLineNewline = 2
        }

        public class SubmitEvent : UnityEvent<string>
        {
        }

        public class OnChangeEvent : UnityEvent<string>
        {
        }

        private string m_Text = "";
        private string m_OriginalText = "";
        private Text m_TextComponent;
        private ContentType m_ContentType = ContentType.Standard;
        private LineType m_LineType = LineType.SingleLine;
        private int m_CharacterLimit;
        private int m_Caret;
        private bool m_AllowInput;
        private bool m_ActivateNextUpdate;
        private bool m_WasCanceled;

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();

        public bool readOnly { get; set; }

        /// <summary>True once the field has keyboard focus (the frame after activation).</summary>
        public bool isFocused => m_AllowInput;

        public string text
        {
            get => m_Text;
            set => SetText(value, true);
        }

        public void SetTextWithoutNotify(string input)
        {
            SetText(input, false);
        }

        /// <summary>0 means no limit. The limit applies to text typed or set afterwards.</summary>
        public int characterLimit
        {
            get => m_CharacterLimit;
            set => m_CharacterLimit = Mathf.Max(0, value);
        }

        public ContentType contentType
        {
            get => m_ContentType;
            set
            {
                m_ContentType = value;
                // Every content type except Standard/Autocorrected/Custom is single line.
                if (value != ContentType.Standard && value != ContentType.Autocorrected && value != ContentType.Custom)
                    m_LineType = LineType.SingleLine;
                UpdateLabel();
            }
        }

        public LineType lineType
        {
            get => m_LineType;
            set
            {
                if (m_LineType == value) return;
                m_LineType = value;
                // A line type other than a content type's own turns the content type into Custom.
                if (m_ContentType != ContentType.Standard && m_ContentType != ContentType.Autocorrected)
                    m_ContentType = ContentType.Custom;
                EnforceTextHOverflow();
            }
        }

        public bool multiLine => m_LineType != LineType.SingleLine;

        public Text textComponent
        {
            get => m_TextComponent;
            set
            {
                m_TextComponent = value;
                EnforceTextHOverflow();
            }
        }

        public int caretPosition
        {
            get => m_Caret;
            set => m_Caret = Mathf.Clamp(value, 0, m_Text.Length);
        }

        /// <summary>Asks for keyboard focus; it is taken in this frame's LateUpdate.</summary>
        public void ActivateInputField()
        {
            if (!IsActive() || !IsInteractable()) return;
            if (isFocused) return;
            m_ActivateNextUpdate = true;
        }

        public void DeactivateInputField()
        {
            m_ActivateNextUpdate = false;
            if (!m_AllowInput) return;
            m_AllowInput = false;
            // Escape puts back the text the field had when it was focused.
            if (m_WasCanceled) text = m_OriginalText;
            m_WasCanceled = false;
            UpdateLabel();
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            ActivateInputField();
        }

        internal override void StandInSelect(BaseEventData eventData)
        {
            ActivateInputField();
        }

        internal override void StandInDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
        }

        protected override void OnDisable()
        {
            DeactivateInputField();
            base.OnDisable();
        }

        private void ActivateNow()
        {
            m_ActivateNextUpdate = false;
            var es = EventSystem.current;
            if (es && es.currentSelectedGameObject != gameObject && !es.alreadySelecting) es.SetSelectedGameObject(gameObject);
            m_AllowInput = true;
            m_OriginalText = m_Text;
            m_WasCanceled = false;
            m_Caret = m_Text.Length;
            UpdateLabel();
        }

        private void LateUpdate()
        {
            if (m_ActivateNextUpdate && !isFocused && IsActive() && IsInteractable()) ActivateNow();
            m_ActivateNextUpdate = false;
        }

        // Keys reach a focused field only while it is the selected object.
        private void Update()
        {
            if (!m_AllowInput) return;
            var es = EventSystem.current;
            if (es && es.currentSelectedGameObject != gameObject) return;
            var kb = Keyboard.current;
            if (kb == null) return;
            if (kb.escapeKey.wasPressedThisFrame)
            {
                m_WasCanceled = true;
                DeactivateInputField();
                return;
            }
            if ((kb.enterKey.wasPressedThisFrame || kb[Key.NumpadEnter].wasPressedThisFrame) && m_LineType != LineType.MultiLineNewline)
            {
                StandInSubmit();
                return;
            }
            if (kb.backspaceKey.wasPressedThisFrame && !readOnly && m_Caret > 0)
            {
                m_Caret--;
                ChangeText(m_Text.Remove(m_Caret, 1));
            }
            if (kb[Key.Delete].wasPressedThisFrame && !readOnly && m_Caret < m_Text.Length)
                ChangeText(m_Text.Remove(m_Caret, 1));
        }

        // ---- stand-in API (not part of the engine's interface) ---------------------------------

        /// <summary>
        /// Types characters as a player would: the field is focused at once, the text is replaced
        /// (or appended to at the caret) one character at a time through validation and the
        /// character limit, and onValueChanged fires per accepted character. Returns false when
        /// the field cannot take input (inactive, not interactable or read-only).
        /// </summary>
        public bool StandInType(string typed, bool replace = true)
        {
            if (!IsActive() || !IsInteractable() || readOnly) return false;
            if (!isFocused) ActivateNow();
            if (replace && m_Text.Length > 0)
            {
                m_Caret = 0;
                ChangeText("");
            }
            foreach (char ch in typed ?? "")
            {
                if (ch == '\n' && !multiLine) continue;
                char c = Validate(m_Text, m_Caret, ch);
                if (c == '\0') continue;
                if (m_CharacterLimit > 0 && m_Text.Length >= m_CharacterLimit) break;
                string next = m_Text.Insert(m_Caret, c.ToString());
                m_Caret++;
                ChangeText(next);
            }
            return true;
        }

        /// <summary>Submits as Enter does on a focused field: onSubmit, then focus is dropped.</summary>
        public void StandInSubmit()
        {
            var value = m_Text;
            onSubmit.Invoke(value);
            DeactivateInputField();
        }

        // ---- text handling ------------------------------------------------------------------

        private void SetText(string value, bool sendCallback)
        {
            if (m_Text == value) return;
            value ??= "";
            value = value.Replace("\0", "");
            if (!multiLine) value = value.Replace("\n", "").Replace("\t", "");
            string result;
            if (HasValidation())
            {
                // Validated character by character, as if typed, within the limit.
                var sb = new StringBuilder();
                int n = m_CharacterLimit > 0 ? Mathf.Min(m_CharacterLimit, value.Length) : value.Length;
                for (int i = 0; i < n; i++)
                {
                    char c = Validate(sb.ToString(), sb.Length, value[i]);
                    if (c != '\0') sb.Append(c);
                }
                result = sb.ToString();
            }
            else
            {
                result = m_CharacterLimit > 0 && value.Length > m_CharacterLimit ? value.Substring(0, m_CharacterLimit) : value;
            }
            if (m_Text == result) return;
            m_Text = result;
            m_Caret = Mathf.Clamp(m_Caret, 0, m_Text.Length);
            if (sendCallback) onValueChanged.Invoke(m_Text);
            UpdateLabel();
        }

        private void ChangeText(string value)
        {
            m_Text = value;
            m_Caret = Mathf.Clamp(m_Caret, 0, m_Text.Length);
            onValueChanged.Invoke(m_Text);
            UpdateLabel();
        }

        private bool HasValidation()
        {
            return m_ContentType == ContentType.IntegerNumber || m_ContentType == ContentType.DecimalNumber
                   || m_ContentType == ContentType.Pin;
        }

        // Returns the character to insert at pos, or '\0' to refuse it.
        private char Validate(string current, int pos, char ch)
        {
            switch (m_ContentType)
            {
                case ContentType.IntegerNumber:
                case ContentType.DecimalNumber:
                {
                    // Nothing goes in front of a leading minus sign.
                    if (pos == 0 && current.Length > 0 && current[0] == '-') return '\0';
                    if (ch >= '0' && ch <= '9') return ch;
                    if (ch == '-' && pos == 0) return ch;
                    if (m_ContentType == ContentType.DecimalNumber && (ch == '.' || ch == ',') && current.IndexOf('.') < 0)
                        return '.';
                    return '\0';
                }
                case ContentType.Pin:
                    return ch >= '0' && ch <= '9' ? ch : '\0';
                default:
                    return ch;
            }
        }

        // Shows the text (masked for passwords and pins) in the text component.
        private void UpdateLabel()
        {
            if (m_TextComponent == null) return;
            bool masked = m_ContentType == ContentType.Password || m_ContentType == ContentType.Pin;
            m_TextComponent.text = masked ? new string('*', m_Text.Length) : m_Text;
        }

        private void EnforceTextHOverflow()
        {
            if (m_TextComponent == null) return;
            m_TextComponent.horizontalOverflow = multiLine ? HorizontalWrapMode.Wrap : HorizontalWrapMode.Overflow;
        }
    }
}
