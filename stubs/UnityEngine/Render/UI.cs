// Stand-in for the engine (UnityEngine): Animator and the UI library (UnityEngine.UI, UnityEngine.EventSystems);
// the components hold what is set on them; nothing is laid out or drawn.
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        public bool raycastTarget { get; set; } = true;
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public bool supportRichText { get; set; } = true;
    }

    public abstract class Selectable : UIBehaviour { }

    public class InputField : Selectable
    {
        public string text { get; set; } = "";
    }
}
