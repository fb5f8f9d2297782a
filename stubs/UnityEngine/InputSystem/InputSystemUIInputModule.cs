// Stand-in for the Unity engine: the Input System's UI input module. Each frame it turns the
// mouse device (moved or clicked through InputSystem's stand-in API) into pointer events on
// the UI: hover enter/exit, down/up/click and drags, topmost graphic first.
using UnityEngine.EventSystems;

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : UIBehaviour
    {
        private Vector2 m_LastPosition;
        private bool m_Seen;

        private void Update()
        {
            // Only the module on the current EventSystem's object drives the pointer.
            var es = EventSystem.current;
            if (!es || es.gameObject != gameObject) return;
            var mouse = Mouse.current;
            if (mouse == null) return;

            var pos = mouse.position.ReadValue();
            bool pressedL = mouse.leftButton.wasPressedThisFrame, releasedL = mouse.leftButton.wasReleasedThisFrame;
            bool pressedR = mouse.rightButton.wasPressedThisFrame, releasedR = mouse.rightButton.wasReleasedThisFrame;
            bool moved = !m_Seen ? pos != Vector2.zero : pos != m_LastPosition;
            // An untouched mouse leaves the pointer state alone, so the console's direct clicks
            // and hovers are not undone by a mouse parked at the screen corner.
            if (!moved && !pressedL && !releasedL && !pressedR && !releasedR) return;
            m_Seen = true;
            m_LastPosition = pos;

            var over = EventSystem.StandInPointerMove(pos);
            if (pressedL) EventSystem.StandInPointer.Press(PointerEventData.InputButton.Left, over);
            if (pressedR) EventSystem.StandInPointer.Press(PointerEventData.InputButton.Right, over);
            if (releasedL) EventSystem.StandInPointer.Release(PointerEventData.InputButton.Left, over);
            if (releasedR) EventSystem.StandInPointer.Release(PointerEventData.InputButton.Right, over);
        }
    }
}
