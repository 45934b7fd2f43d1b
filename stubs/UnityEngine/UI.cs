// Stand-in for Unity (UnityEngine.UI, EventSystems, Events, InputSystem): the UI and input types.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        protected readonly List<Delegate> listeners = new();

        public void RemoveAllListeners()
        {
            listeners.Clear();
        }

        // Listeners set in the editor; the stand-in has none.
        public int GetPersistentEventCount() => 0;
        public string GetPersistentMethodName(int index) => "";
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call)
        {
            listeners.Add(call);
        }

        public void RemoveListener(UnityAction call)
        {
            listeners.Remove(call);
        }

        public void Invoke()
        {
            foreach (UnityAction call in listeners.ToList()) call();
        }
    }

    public abstract class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call)
        {
            listeners.Add(call);
        }

        public void RemoveListener(UnityAction<T0> call)
        {
            listeners.Remove(call);
        }

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> call in listeners.ToList()) call(arg0);
        }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }

        public void SetSelectedGameObject(GameObject selected)
        {
            currentSelectedGameObject = selected;
        }
    }

    public class PointerEventData
    {
        public Vector2 scrollDelta { get; set; }
    }
}

namespace UnityEngine
{
    public sealed class CanvasRenderer : Component
    {
        internal float alpha = 1f;

        public void SetAlpha(float alpha)
        {
            this.alpha = alpha;
        }
    }

    public class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;
    using UnityEngine.EventSystems;

    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();

        // No tween: the alpha is set at once.
        public void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale)
        {
            canvasRenderer.SetAlpha(alpha);
        }

        /// <summary>
        /// Empty in this stub, so nothing is marked for rebuild. In Unity it flags the mesh to be
        /// rebuilt, and that rebuild is when mesh effects get their ModifyMesh call.
        /// </summary>
        public virtual void SetVerticesDirty()
        {
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public enum Type
        {
            Simple = 0,
            Sliced = 1
        }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new(0f, 0f, 1f, 1f);
    }

    public class Text : MaskableGraphic
    {
        public string text { get; set; } = "";
    }

    public struct ColorBlock
    {
    }

    public struct SpriteState
    {
    }

    public struct Navigation
    {
        public enum Mode
        {
            None = 0,
            Automatic = 3
        }

        public Mode mode { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public enum Transition
        {
            None = 0,
            ColorTint = 1
        }

        public bool interactable { get; set; } = true;
        public Transition transition { get; set; } = Transition.ColorTint;
        public Navigation navigation { get; set; } = new() { mode = Navigation.Mode.Automatic };
        public ColorBlock colors { get; set; }
        public SpriteState spriteState { get; set; }
        public Graphic targetGraphic { get; set; }

        public virtual void Select()
        {
            EventSystem.current?.SetSelectedGameObject(gameObject);
        }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new();
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool>
        {
        }

        private bool on;

        public ToggleEvent onValueChanged = new();

        public bool isOn
        {
            get => on;
            set
            {
                if (on == value) return;
                on = value;
                onValueChanged.Invoke(value);
            }
        }

        public void SetIsOnWithoutNotify(bool value)
        {
            on = value;
        }
    }

    public class Scrollbar : Selectable
    {
        public float value { get; set; }
    }

    public class InputField : Selectable
    {
        public bool isFocused => EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject;
    }

    public class ScrollRect : UIBehaviour
    {
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public float scrollSensitivity { get; set; } = 1f;
        // The wheel moves the content: up shows what lies above.
        public virtual void OnScroll(PointerEventData data)
        {
            if (content != null)
            {
                // Only the y position moves here, with no clamping or elasticity. Unity also
                // applies the horizontal and vertical flags and the movement type.
                content.anchoredPosition -= new Vector2(0f, data.scrollDelta.y * scrollSensitivity);
            }
        }
    }

    /// <summary>
    /// Layout groups in this stub only hold settings and never size or place any child. Unity
    /// applies these settings during layout rebuilds.
    /// </summary>
    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new();
        public TextAnchor childAlignment { get; set; }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childControlWidth { get; set; }
        public bool childControlHeight { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint
        {
            Flexible = 0,
            FixedColumnCount = 1,
            FixedRowCount = 2
        }

        public Vector2 cellSize { get; set; } = new(100f, 100f);
        public Vector2 spacing { get; set; }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;
    }

    public class LayoutElement : UIBehaviour
    {
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
    }

    /// <summary>
    /// This stub never resizes its RectTransform, while Unity's fitter does so during layout.
    /// </summary>
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode
        {
            Unconstrained = 0,
            MinSize = 1,
            PreferredSize = 2
        }

        public FitMode verticalFit { get; set; }
    }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// Empty in this stub, so no layout is recomputed. Unity recalculates the layout under the
        /// given root at once.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
        }
    }

    public abstract class BaseMeshEffect : UIBehaviour
    {
        public Graphic graphic => GetComponent<Graphic>();

        public abstract void ModifyMesh(VertexHelper vh);
    }

    /// <summary>
    /// Masks in this stub clip nothing, unlike Unity's masks.
    /// </summary>
    public class Mask : UIBehaviour
    {
    }

    public class RectMask2D : UIBehaviour
    {
    }

    public class VertexHelper
    {
        private readonly List<UIVertex> stream = new();

        public void Clear()
        {
            stream.Clear();
        }

        public void GetUIVertexStream(List<UIVertex> stream)
        {
            stream.Clear();
            stream.AddRange(this.stream);
        }

        public void AddUIVertexTriangleStream(List<UIVertex> verts)
        {
            stream.AddRange(verts);
        }
    }
}

namespace UnityEngine.InputSystem
{
    using UnityEngine.InputSystem.Utilities;

    public struct InputBinding
    {
        public string path { get; set; }
        /// <summary>
        /// Always the plain path in this stub. Unity returns the override path when one is set.
        /// </summary>
        public string effectivePath => path;
    }

    public sealed class InputAction
    {
        private readonly InputBinding[] bindingList;

        public InputAction(string name = null, string binding = null)
        {
            this.name = name;
            bindingList = binding == null ? Array.Empty<InputBinding>() : new[] { new InputBinding { path = binding } };
        }

        public string name { get; }
        public ReadOnlyArray<InputBinding> bindings => new(bindingList);
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        public struct Enumerator : IEnumerator<TValue>
        {
            private readonly TValue[] array;
            private int index;

            internal Enumerator(TValue[] array)
            {
                this.array = array;
                index = -1;
            }

            public TValue Current => array[index];
            object IEnumerator.Current => Current;
            public bool MoveNext() => ++index < (array?.Length ?? 0);

            public void Reset()
            {
                index = -1;
            }

            public void Dispose()
            {
            }
        }

        private readonly TValue[] array;

        public ReadOnlyArray(TValue[] array)
        {
            this.array = array;
        }

        public int Count => array?.Length ?? 0;
        public TValue this[int index] => array[index];
        public Enumerator GetEnumerator() => new(array);
        IEnumerator<TValue> IEnumerable<TValue>.GetEnumerator() => GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
