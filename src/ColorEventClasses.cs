/*
 * UnityEvent types that carry a Color, or three float values.
 */
using System;
using UnityEngine;
using UnityEngine.Events;

[Serializable]
public class ColorChangedEvent : UnityEvent<Color> { }

public class HSVChangedEvent : UnityEvent<float, float, float> { }
