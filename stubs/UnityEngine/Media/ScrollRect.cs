// Stand-in for Unity's UI ScrollRect (UnityEngine.UI, not the package itself): a scroll view; the
// mouse wheel moves it by scrollSensitivity per notch (Unity's default 1).
namespace UnityEngine.UI
{
    public partial class ScrollRect : EventSystems.UIBehaviour
    {
        public float scrollSensitivity { get; set; } = 1f;

        // Unity rebuilds the view's layout here; nothing is laid out in the stand-in.
        protected virtual void OnEnable()
        {
        }
    }
}
