// Stand-in for UnityEngine.EventSystems (Unity UI): selection tracking, event data and handler interfaces.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public interface IPointerDownHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler { void OnPointerClick(PointerEventData eventData); }
    public interface ISelectHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler { void OnDeselect(BaseEventData eventData); }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
    }

    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => enabled && gameObject.activeInHierarchy;
    }

    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> systems = new List<EventSystem>();
        GameObject selected;

        public static EventSystem current => systems.Count > 0 ? systems[0] : null;

        public GameObject currentSelectedGameObject => selected;

        public void SetSelectedGameObject(GameObject go)
        {
            if (go == selected) return;
            var prev = selected;
            selected = go;
            // Unlike Unity, which stores the new selection only after OnDeselect, deselect
            // handlers here already see the new object, and disabled components get the calls too.
            if (prev != null) foreach (var h in prev.GetComponents<IDeselectHandler>()) h.OnDeselect(new BaseEventData(this));
            if (go != null) foreach (var h in go.GetComponents<ISelectHandler>()) h.OnSelect(new BaseEventData(this));
        }

        void OnEnable() { if (!systems.Contains(this)) systems.Add(this); }
        void OnDisable() => systems.Remove(this);
    }
}
