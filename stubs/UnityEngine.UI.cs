// Stand-in for Unity's UI controls: a slider and a button, without drawing or input handling.
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Slider : MonoBehaviour
    {
        public float minValue;
        public float maxValue = 1f;
        public bool wholeNumbers;
        public UnityEvent<float> onValueChanged = new UnityEvent<float>();
        private float _value;

        /// <summary>Clamped to the range and rounded when wholeNumbers; a change raises onValueChanged.</summary>
        public float value
        {
            get => _value;
            set => Set(value, true);
        }

        public void SetValueWithoutNotify(float input) => Set(input, false);

        private void Set(float input, bool notify)
        {
            float v = Math.Clamp(input, minValue, maxValue);
            if (wholeNumbers)
                v = MathF.Round(v);
            if (v == _value)
                return;
            _value = v;
            if (notify)
                onValueChanged.Invoke(v);
        }
    }

    public class Button : MonoBehaviour
    {
        public UnityEvent onClick = new UnityEvent();
    }
}
