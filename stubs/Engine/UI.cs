// Stand-in for the Unity engine's UI and TextMeshPro components: they keep what is set on them,
// and a button runs its listeners when the host clicks it.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        private List<Action> _listeners = new List<Action>();

        public void AddListener(Action call) => _listeners.Add(call);

        public void Invoke()
        {
            foreach (Action call in _listeners.ToArray()) call();
        }

        /// <summary>The engine copies an event's listeners with the object that holds it.</summary>
        internal UnityEvent Copy()
        {
            var copy = (UnityEvent)MemberwiseClone();
            copy._listeners = new List<Action>(_listeners);
            return copy;
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
        public bool preserveAspect;
        public bool raycastTarget = true;
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;
        public Graphic targetGraphic;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent
        {
        }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        /// <summary>A pointer click: runs onClick only on an active, interactable button.</summary>
        public void Click()
        {
            if (gameObject.activeInHierarchy && enabled && interactable) onClick.Invoke();
        }
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text = "";
        public bool enableAutoSizing;
        public float fontSizeMin;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
