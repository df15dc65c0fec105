// Stand-in for the RuntimeIcons mod (not the mod itself): items get their inventory icon from a
// photo taken by a camera. A photo of an object destroyed before the pass is empty ("100% Empty
// Sprite"): the error sprite is put on the item instead, and kept for the rest of the game.
using UnityEngine;

namespace RuntimeIcons.Components
{
    public partial class RenderingRequest
    {
        public GrabbableObject GrabbableObject;
        public Sprite ErrorSprite;
    }

    public partial class RenderingResult
    {
        public RenderingRequest Request;
        public Sprite Sprite;
        public bool IsEmpty;
    }

    public partial class CameraQueueComponent : MonoBehaviour
    {
        public bool PullLastRender(RenderingResult render)
        {
            if (render == null || render.Request == null) return false;
            Item item = render.Request.GrabbableObject.itemProperties;
            if (render.IsEmpty)
            {
                Debug.LogWarning("RuntimeIcons : " + item.itemName + " : 100% Empty Sprite");
                item.itemIcon = render.Request.ErrorSprite;
            }
            else
            {
                item.itemIcon = render.Sprite;
            }
            return true;
        }
    }
}
