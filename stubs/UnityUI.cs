// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.EventSystems, UnityEngine.Events): graphics, buttons,
// input fields, and an EventSystem whose raycasts find the graphics under a screen point, topmost first.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() { foreach (var call in listeners.ToArray()) call(); }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced }
        public Sprite sprite;
        public Type type;
    }

    public struct ColorBlock
    {
        public Color normalColor;
    }

    public class Selectable : Behaviour
    {
        public bool interactable = true;
        public ColorBlock colors;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        /// <summary>
        /// Nothing in this stub clicks a button: onClick runs only through Invoke, while in Unity a
        /// pointer click on an interactable button raises it.
        /// </summary>
        public ButtonClickedEvent onClick = new();
    }

    public class InputField : Selectable
    {
        public string text = "";
        public bool isFocused => gameObject.activeInHierarchy && EventSystems.EventSystem.current && EventSystems.EventSystem.current.currentSelectedGameObject == gameObject;
    }
}

namespace UnityEngine.EventSystems
{
    public struct RaycastResult
    {
        public GameObject gameObject;
    }

    public class PointerEventData
    {
        public Vector2 position;
        public PointerEventData(EventSystem eventSystem) { }
    }

    public class EventSystem : Behaviour
    {
        public static EventSystem current => FindObjectsByType<EventSystem>(FindObjectsSortMode.None).FirstOrDefault();
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;

        /// <summary>
        /// Ignores canvases and sorting order; later objects in the tree count as on top.
        /// </summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.AddRange(Object.All.Where(g => !g.transform.parent).SelectMany(g => Drawn(g.transform)).Reverse()
                .Where(g => g.raycastTarget && g.isActiveAndEnabled && g.transform is RectTransform r && r.ScreenRect().Contains(eventData.position))
                .Select(g => new RaycastResult { gameObject = g.gameObject }));
        }

        private static IEnumerable<UI.Graphic> Drawn(Transform t) =>
            t.gameObject.components.OfType<UI.Graphic>().Concat(t.children.SelectMany(Drawn));
    }
}
