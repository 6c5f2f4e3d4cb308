using UnityEngine;
using UnityEngine.EventSystems;

namespace AlroTec
{
    /// <summary>
    /// Sits on the clear full-window image of the F9 pointer shield canvas. Taking pointer, drag
    /// and scroll events here keeps clicks, drags and wheel steps over the lab window from reaching
    /// the editor or the game UI below it.
    /// </summary>
    public sealed class LabPointerShield : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler,
        IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler
    {
        public void OnPointerDown(PointerEventData eventData) { }
        public void OnPointerUp(PointerEventData eventData) { }
        public void OnPointerClick(PointerEventData eventData) { }
        public void OnBeginDrag(PointerEventData eventData) { }
        public void OnDrag(PointerEventData eventData) { }
        public void OnEndDrag(PointerEventData eventData) { }
        public void OnScroll(PointerEventData eventData) { }
    }
}
