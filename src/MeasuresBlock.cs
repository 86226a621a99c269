/*
 * Keeps between 4 and 24 measure input fields laid out six per row container, and reads or writes
 * their angles. Add, Remove, Set and the count field only change elementCount. Refresh, run each
 * frame, then creates or destroys fields at the end and pads the last row with empty placeholders
 * so the total stays a multiple of 6. SetMeasuresArray and GetMeasuresArray move values in and out
 * as one-decimal, dot-separated text. SpecialRandom fills the first half with distinct table
 * angles and the second half with their negatives.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using System;

public class MeasuresBlock : MonoBehaviour
{
    public GameObject template_element;

    public InputField inputFieldCount;
    public Button button_Remove;
    public Button button_Add;

    public RectTransform RandomButton;

    public Transform[] elementsContainers;


    private List<GameObject> _elements = new List<GameObject>();
    private List<InputField> _inputFields = new List<InputField>();
    List<GameObject> _emptyElements = new List<GameObject>();

    int elementCount = 4;

    void Start()
    {
        // Seeds Unity's generator from the clock's ticks, truncated to int, so SpecialRandom
        // differs between runs.
        UnityEngine.Random.InitState((int)System.DateTime.Now.Ticks);
        try
		{
            elementCount = int.Parse(inputFieldCount.text);
        }
        catch(System.Exception)
		{
            // Unparsable count text falls back to 24; parsed text is not clamped here.
            elementCount = 24;
		}
        
        Refresh();
    }

    // Update is called once per frame
    void Update()
    {
        Refresh();

        button_Remove.interactable = (elementCount > 4);
        button_Add.interactable = (elementCount < 24);
    }

    void Refresh()
    {
        int elementsCount = _elements.Count;
        
        // Placeholders are rebuilt on every change in count, since how much of the last row is
        // filled depends on it.
        if(elementCount < elementsCount)
		{
            // Remove empty Elements
            foreach (var o in _emptyElements)
                Destroy(o);
            _emptyElements.Clear();
            // Remove elements
            while (_elements.Count > elementCount && _elements.Count > 0)
            {
                Destroy(_elements[_elements.Count - 1].gameObject);
                _elements.RemoveAt(_elements.Count - 1);
                _inputFields.RemoveAt(_inputFields.Count - 1);
            }
            // New Empty Elements
            while ((elementCount + _emptyElements.Count) % 6 != 0)
            {
                GameObject emptyElement = new GameObject();
                emptyElement.AddComponent<RectTransform>();
                emptyElement.transform.SetParent(elementsContainers[_elements.Count / 6]);
                _emptyElements.Add(emptyElement);
            }
            inputFieldCount.text = elementCount.ToString("F0");
        }
        else if(elementCount > elementsCount)
		{
            // Remove empty Elements
            foreach (var o in _emptyElements)
                Destroy(o);
            _emptyElements.Clear();
            // New elements
            while (_elements.Count < elementCount && _elements.Count < 24)
            {
                InputField inputField = InstantiateNewElement();
                _elements.Add(inputField.transform.parent.gameObject);
                _inputFields.Add(inputField);
            }
            // New Empty Elements
            while ((elementCount + _emptyElements.Count) % 6 != 0)
            {
                GameObject emptyElement = new GameObject();
                emptyElement.AddComponent<RectTransform>();
                emptyElement.transform.SetParent(elementsContainers[_elements.Count / 6]);
                _emptyElements.Add(emptyElement);
            }
            inputFieldCount.text = elementCount.ToString("F0");
        }

        // Integer division happens before rounding: 10 elements gives sibling index 1 + 9/6 = 2,
        // and 24 gives 4.
        RandomButton.SetSiblingIndex(1 + Mathf.RoundToInt((elementCount - 1) / 6));
    }

    public void SetMeasuresArray(List<float> angles)
	{
        // Refresh runs at once so the fields exist before their texts are written; if fewer than
        // four angles are given, the extra fields keep their old text.
        elementCount = Mathf.Clamp(angles.Count, 4, 24);
        Refresh();

        for (int i = 0; i < Mathf.Min(angles.Count, elementCount); i++)
            _inputFields[i].text = angles[i].ToString("F1").Replace(',', '.');

    }

    // Add a new element
    InputField InstantiateNewElement()
	{
        // The new element goes in row _elements.Count / 6 and is labelled with its 1-based
        // position; the caller stores the InputField's parent as the element.
        GameObject element = Instantiate(template_element, elementsContainers[_elements.Count/6]);
        element.transform.Find("Label").GetComponent<Text>().text = (_elements.Count+1).ToString();
        return element.transform.Find("InputField").GetComponent<InputField>();
    }

    // Add pairs
    public void Add()
    {
        // Only changes elementCount; Refresh applies it on the next frame.
        elementCount = Mathf.Clamp(elementCount + 2, 4, 24);
    }
    // Remove pairs
    public void Remove()
	{
        elementCount = Mathf.Clamp(elementCount - 2, 4, 24);
    }

    public void Set(int value)
	{
        elementCount = Mathf.Clamp(value, 4, 24);
	}

    public float[] GetMeasuresArray()
    {
        // Commas become dots before parsing, as the settings set a dot decimal culture. Text that
        // cannot be parsed becomes 0.
        return _inputFields.Select(x => ParseFloat(x.text.Replace(',','.'), 0f)).ToArray();
    }

    public void OnEndEdit_InputFieldCount(InputField inputField)
    {
        if (inputField.text != elementCount.ToString("F0"))
        {
			try
			{
                // Reads the count field, rounds down to an even number and clamps to 4..24: "9"
                // gives 8, "30" gives 24, and unparsable text gives 24.
                elementCount = Mathf.RoundToInt(Mathf.Clamp(Mathf.Floor(int.Parse(inputFieldCount.text)/2f)*2f,4f,24f));
			}
			catch (Exception)
			{
                elementCount = 24;
			}

            inputField.text = elementCount.ToString("F0");
            Set(elementCount);
        }
    }

    public void OnEndEdit_InputFieldMeasure(InputField inputField)
    {
        float value = ParseFloat(inputField.text.Replace(',','.'), 0f);
        Debug.Log("InputFieldMeasure : " + inputField.text + " -> " + value.ToString() + " -> " + value.ToString("F1").Replace(',', '.'));
        // Rewrites the field as one decimal with a dot, so "12,34" becomes "12.3" and unparsable
        // text becomes "0.0".
        inputField.text = value.ToString("F1").Replace(',', '.');
    }

    float ParseFloat(string str, float defaultValue = 0)
	{
        try
		{
            // float.Parse follows the current culture; any exception yields defaultValue.
            return float.Parse(str);
		}
        catch(Exception)
		{
            return defaultValue;
		}
	}

    public void SpecialRandom()
	{
        Debug.Log("Fill with Special Random angles");

        // With an odd field count, the last field stays empty after clearing.
        int count = _inputFields.Count / 2;

        Debug.Log("Count = " + count.ToString() + " First values from 0 to " + (count - 1).ToString() + " last values from " + (count).ToString() + " to " + (_inputFields.Count - 1).ToString());

        Debug.Log("Clear inputFields");
        foreach (var field in _inputFields)
		{
            field.text = "";
		}

        int[] angleTable = new int[] { -45, -40, -35, -30, -25, -20, -15, -10, -5, 5, 10, 15, 20, 25, 30, 35, 40, 45 };
        bool[] assigned = new bool[18];
        for (int i = 0; i < assigned.Length; i++)
            assigned[i] = false;
        
        Debug.Log("Assigned values : {" + string.Join(";", assigned.ToList().Select(x => x.ToString())) + "}");
        for (int i = 0; i < count; i++)
		{
            // The pool of 18 table angles is reset every 18 picks, so no angle repeats within a
            // pool.
            if (i % 18 == 0)
            {
                for (int j = 0; j < assigned.Length; j++)
                    assigned[j] = false;
            }

            int index = UnityEngine.Random.Range(0, assigned.Length);
            Debug.Log("Choosen random value : " + index.ToString());

            // A taken index probes forward, wrapping around, to the next free angle.
            while (assigned[index])
            {
                index = (index + 1) % assigned.Length;
                Debug.Log("Already assigned! New random value : " + index.ToString());
            }
            assigned[index] = true;
            Debug.Log("Assigned values : {" + string.Join(";", assigned.ToList().Select(x => x.ToString())) + "}");

            int value = angleTable[index];


            int pos = i;
            int negPos = UnityEngine.Random.Range(0, count);

            // The negative goes to a random empty slot in the second half, probing forward. It
            // avoids the same relative slot as the positive unless this is the last pair, where
            // one slot remains. With count 4, value 15 at field 0 and negPos 2 put -15.0 in field
            // 6.
            while(_inputFields[count + negPos].text != "" || (negPos == pos && i<count-1))
			{
                negPos = (negPos + 1) % count;
            }

            _inputFields[pos].text = (value).ToString("F1").Replace(",", ".");
            _inputFields[negPos + count].text = (-value).ToString("F1").Replace(",", ".");

            Debug.Log("Assign value " + value.ToString() + " to " + pos.ToString());
            Debug.Log("Assign value " + (-value).ToString() + " to " + (negPos + count).ToString() + " (" + negPos.ToString() + ")");
        }
    }
}
