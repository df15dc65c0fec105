// Stand-in for TextMeshPro's TMP_InputField and the text layout of TMP_Text (TMPro), not the
// package itself. Nothing is drawn: a text's size is "computed" once (ForceMeshUpdate, or the canvas
// rebuild), and the field's caret is placed on request (ForceLabelUpdate) or by that rebuild. When
// the rebuild has to compute the size of a text never laid out before, the caret moves and asks for
// a graphic rebuild from inside the rebuild loop: Unity refuses it with its error.
using UnityEngine;
using UnityEngine.EventSystems;

namespace TMPro
{
    public abstract partial class TMP_Text
    {
        // True until the text's size has been computed.
        public bool havePropertiesChanged = true;

        public void ForceMeshUpdate()
        {
            havePropertiesChanged = false;
        }
    }

    public partial class TMP_InputField : UIBehaviour
    {
        private bool m_Focused;

        public TMP_Text textComponent { get; set; }

        // Focus: the caret shows and is to be placed, at the latest by the next canvas rebuild.
        public void ActivateInputField()
        {
            m_Focused = true;
        }

        // Re-lays the label from its text now: a text changed since its last layout gets its size
        // computed here, and the caret is placed on that layout (nothing is drawn), so the next
        // canvas rebuild has nothing left to move.
        public void ForceLabelUpdate()
        {
            if (textComponent != null && textComponent.havePropertiesChanged) textComponent.ForceMeshUpdate();
        }

        // The canvas rebuild at the end of the frame (Unity: Canvas.willRenderCanvases), for a
        // focused field: a text never laid out gets its size computed there, and the caret, moved
        // by it, asks for a rebuild from inside the rebuild loop.
        private void LateUpdate()
        {
            if (!m_Focused || textComponent == null || !textComponent.havePropertiesChanged) return;
            textComponent.havePropertiesChanged = false;
            Debug.LogError("Trying to add Caret (TMP_SelectionCaret) for graphic rebuild while we are already inside a graphic rebuild loop. This is not supported.");
        }
    }
}
