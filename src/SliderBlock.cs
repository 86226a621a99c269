/*
 * Shows a Slider's value, scaled by coefValue, in a Text with a prefix, a suffix and a number
 * format, refreshing it every frame, in edit mode too. Getters multiply the raw slider value by
 * coefValue and setters divide by it, so callers work in scaled units. Optional valueMin and
 * valueMax sliders drive the bounds each frame.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

[ExecuteInEditMode]
public class SliderBlock : MonoBehaviour
{
    public Slider slider;
    public Text value;
    public string prefixe;
    public string suffixe;

    public float coefValue = 1f;
    public float coefValueMin = 1f;
    public float coefValueMax = 1f;

    public Slider valueMin;
    public Slider valueMax;

    public string format;

    private void Start()
    {
        if (this.slider)
            this.slider.onValueChanged.AddListener(x => this.value.text = this.GetText());
        this.value.text = this.GetText();
    }

    private void Update()
    {
        this.value.text = this.GetText();
        if (this.valueMin)
            this.slider.minValue = this.valueMin.value * this.coefValueMin;
        if (!this.valueMax)
            return;
        this.slider.maxValue = this.valueMax.value * this.coefValueMax;
    }

    private string GetText() => this.prefixe + this.GetValue().ToString(this.format) + this.suffixe;

    public float GetValue() => this.coefValue * this.slider.value;

    public float GetMinValue() => (float)((double)this.coefValue * (double)this.slider.minValue);

    public float GetMaxValue() => (float)((double)this.coefValue * (double)this.slider.maxValue);

    public float GetMinPercentageValue() => this.coefValue * this.slider.minValue / 100f;

    public float GetMaxPercentageValue() => this.coefValue * this.slider.maxValue / 100f;

    /// <summary>
    /// Example: coefValue 2 and a slider value of 30 give GetValue 60 and GetPercentage 0.6;
    /// SetPercentage(0.6) puts the slider back at 30.
    /// </summary>
    public float GetPercentage() => this.coefValue * this.slider.value / 100f;

    public void SetValue(float value) => this.slider.value = value / this.coefValue;

    public void SetMinValue(float value) => this.slider.minValue = value / this.coefValue;

    public void SetMaxValue(float value) => this.slider.maxValue = value / this.coefValue;

    public void SetMinPercentageValue(float value) => this.slider.minValue = 100f * value / this.coefValue;

    public void SetMaxPercentageValue(float value) => this.slider.maxValue = 100f * value / this.coefValue;

    public void SetPercentage(float value) => this.slider.value = 100f * value / this.coefValue;
}
