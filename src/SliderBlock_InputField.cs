/*
 * Keeps an InputField and a Slider in step, showing the slider value scaled by coefValue and
 * letting typed text set it back. Unlike the Text version, Update only drives the bounds from
 * valueMin and valueMax and does not rewrite the field every frame, so typing is not overwritten.
 * The text is refreshed by the slider's change listener and by the two SetValueFrom handlers.
 */
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

[ExecuteInEditMode]
public class SliderBlock_InputField : MonoBehaviour
{
    public Slider slider;
    public InputField value;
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
        if (this.valueMin)
            this.slider.minValue = this.valueMin.value * this.coefValueMin;
        if (!this.valueMax)
            return;
        this.slider.maxValue = this.valueMax.value * this.coefValueMax;
    }

    /// <summary>
    /// Commas become dots, so a decimal written with a comma under the current culture shows as
    /// 1.5, matching what SetValueFromInputField parses.
    /// </summary>
    private string GetText() => (this.prefixe + this.GetValue().ToString(this.format) + this.suffixe).Replace(",", ".");


    public float GetValue() => this.coefValue * this.slider.value;

    public float GetMinValue() => (float)((double)this.coefValue * (double)this.slider.minValue);

    public float GetMaxValue() => (float)((double)this.coefValue * (double)this.slider.maxValue);

    public float GetMinPercentageValue() => this.coefValue * this.slider.minValue / 100f;

    public float GetMaxPercentageValue() => this.coefValue * this.slider.maxValue / 100f;

    public float GetPercentage() => this.coefValue * this.slider.value / 100f;


    public void SetValueFromInputField(string inputfieldValue)
    {
        try
        {
            // Example: with coefValue 2, typing "2,5" parses as 2.5 and sets the slider to 1.25.
            this.slider.value = float.Parse(inputfieldValue.Replace(",", "."), CultureInfo.InvariantCulture) / this.coefValue;
        }
        catch (System.Exception) { }
        // Text that fails to parse leaves the slider unchanged, and this line resets the field to
        // the current value.
        this.value.text = this.GetText();
    }

    public void SetValueFromSlider(float sliderValue)
    {
        // The argument is ignored; the text is rebuilt from the slider itself.
        this.value.text = this.GetText();
    }

    public void SetValue(float value) => this.slider.value = value / this.coefValue;

    public void SetMinValue(float value) => this.slider.minValue = value / this.coefValue;

    public void SetMaxValue(float value) => this.slider.maxValue = value / this.coefValue;

    public void SetMinPercentageValue(float value) => this.slider.minValue = 100f * value / this.coefValue;

    public void SetMaxPercentageValue(float value) => this.slider.maxValue = 100f * value / this.coefValue;

    public void SetPercentage(float value) => this.slider.value = 100f * value / this.coefValue;
}
