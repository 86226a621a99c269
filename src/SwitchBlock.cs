/*
 * A Toggle that animates its target graphic as a sliding knob: on fills the left half in ColorOn,
 * off fills the right half in ColorOff. Update polls isOn and restarts MoveSwitch on each change,
 * which eases the anchors and color over speed seconds. OnInvertedValueChanged re-raises each
 * value change negated.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;

public class SwitchBlock : Toggle
{
    [System.Serializable]
    public class UnityEventBool : UnityEvent<bool> { }

    public Color ColorOn = Color.green;
    public Color ColorOff = Color.red;
    public float speed = 0.2F;

    private RectTransform targetGraphicRectTransform;
    private bool _lastIsOn;

    public UnityEventBool OnInvertedValueChanged;

    protected override void Start()
    {
        base.Start();

        if (targetGraphic)
        {
            targetGraphicRectTransform = targetGraphic.GetComponent<RectTransform>();
        }

        // Seeded so the starting state does not trigger an animation in the first Update.
        _lastIsOn = isOn;

        if (targetGraphicRectTransform)
        {
            targetGraphicRectTransform.anchorMin = isOn ? Vector2.zero : new Vector2(0.5f, 0);
            targetGraphicRectTransform.anchorMax = isOn ? new Vector2(0.5f, 1) : Vector2.one;
        }

        if (targetGraphic)
        {
            targetGraphic.color = isOn ? ColorOn : ColorOff;
        }

        onValueChanged.AddListener((bool value) => {
            OnInvertedValueChanged.Invoke(!value);
        });
    }

    void Update()
	{
		if (!targetGraphicRectTransform && targetGraphic)
		{
			targetGraphicRectTransform = targetGraphic.GetComponent<RectTransform>();
		}

		// Polling catches changes set through isOn as well as clicks; stopping earlier coroutines
		// keeps two animations from fighting.
		if (_lastIsOn != isOn)
		{
            // toggle state on or off
            // set target color
			StopAllCoroutines();
			StartCoroutine(MoveSwitch());
            _lastIsOn = isOn;
        }
	}

	/// <summary>
	/// Delta runs from 1 to 0 when switching on and from 0 to 1 when switching off; e.g. with speed
	/// 0.2, after 0.1 s it is 0.5, giving anchors (0.25, 0) to (0.75, 1), and the last step snaps
	/// to the exact end.
	/// </summary>
	IEnumerator MoveSwitch()
	{
		float maxTime = speed;
		float time = maxTime;
		while (time > 0)
		{
			time -= Time.deltaTime;
            Move(isOn ? (time) / maxTime : 1 - (time) / maxTime);
			yield return new WaitForEndOfFrame();
		}
        Move(isOn ? 0 : 1);
	}

	void Move(float delta)
	{
		if (targetGraphicRectTransform)
		{
			targetGraphicRectTransform.anchorMin = Vector2.Lerp(Vector2.zero, new Vector2(0.5f, 0), delta);
			targetGraphicRectTransform.anchorMax = Vector2.Lerp(new Vector2(0.5f, 1), Vector2.one, delta);
		}
		if (targetGraphic)
		{
			targetGraphic.color = Color.Lerp(ColorOn, ColorOff, delta);
		}
	}
}
