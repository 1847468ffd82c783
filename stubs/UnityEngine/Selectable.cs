// Stand-in for the engine's UI controls (Selectable, Button, Toggle, InputField): state and events held in memory.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    // Runtime listeners are not copied by Instantiate: each component keeps its events by owner id.
    internal struct OwnedEvent<T> where T : new()
    {
        T m_event; int m_owner;
        public T Get(Object owner)
        {
            if (m_event == null || m_owner != owner.GetInstanceID()) { m_event = new T(); m_owner = owner.GetInstanceID(); }
            return m_event;
        }
        public void Set(Object owner, T value) { m_event = value; m_owner = owner.GetInstanceID(); }
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
    }

    /// <summary>
    /// This Button has no pointer or submit handling, so onClick runs only when invoked directly,
    /// unlike Unity's, which invokes it on click and on submit.
    /// </summary>
    public class Button : Selectable
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        OwnedEvent<ButtonClickedEvent> m_OnClick;
        public ButtonClickedEvent onClick { get => m_OnClick.Get(this); set => m_OnClick.Set(this, value); }
    }

    public class Toggle : Selectable
    {
        [Serializable] public class ToggleEvent : UnityEvent<bool> { }
        OwnedEvent<ToggleEvent> m_OnValueChanged;
        bool m_IsOn;
        public ToggleEvent onValueChanged { get => m_OnValueChanged.Get(this); set => m_OnValueChanged.Set(this, value); }
        public bool isOn { get => m_IsOn; set { if (m_IsOn == value) return; m_IsOn = value; onValueChanged.Invoke(value); } }
        public void SetIsOnWithoutNotify(bool value) => m_IsOn = value;
    }

    public class InputField : Selectable
    {
        [Serializable] public class EndEditEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        OwnedEvent<EndEditEvent> m_OnEndEdit;
        OwnedEvent<OnChangeEvent> m_OnValueChanged;
        string m_Text = "";

        public EndEditEvent onEndEdit { get => m_OnEndEdit.Get(this); set => m_OnEndEdit.Set(this, value); }
        public OnChangeEvent onValueChanged { get => m_OnValueChanged.Get(this); set => m_OnValueChanged.Set(this, value); }
        public Text textComponent { get; set; }
        // Focus is the event system's selection, as the engine's.
        public bool isFocused { get { var es = EventSystem.current; return es != null && es.currentSelectedGameObject == gameObject; } }
        public string text { get => m_Text; set { if (Set(value)) onValueChanged.Invoke(m_Text); } }
        public void SetTextWithoutNotify(string input) => Set(input);
        bool Set(string input)
        {
            input = input ?? "";
            if (m_Text == input) return false;
            m_Text = input;
            if (textComponent != null) textComponent.text = input;
            return true;
        }
    }
}
