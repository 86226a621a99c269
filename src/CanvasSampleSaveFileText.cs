/*
 * A button component that opens a save panel on click and writes the fixed _data string to the
 * chosen path, replacing any existing file there.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using SFB;

[RequireComponent(typeof(Button))]
public class CanvasSampleSaveFileText : MonoBehaviour, IPointerDownHandler
{
    public string Title = "";
    public string Directory = "";
    public string FileName = "";
    public string Extension = "";

    /// <summary>
    /// The text written on every save; nothing in this class changes it.
    /// </summary>
    private string _data = "Example text created by StandaloneFileBrowser";

    public void OnPointerDown(PointerEventData eventData)
    {
    }

    // Listen to button click and create a save panel
    void Start()
    {
        var button = GetComponent<Button>();
        button.onClick.AddListener(OnClick);
    }

    public void OnClick()
    {
        var path = StandaloneFileBrowser.SaveFilePanel(Title, Directory, FileName, Extension);
        // A null or empty path from the panel writes nothing.
        if (!string.IsNullOrEmpty(path))
        {
            System.IO.File.WriteAllText(path, _data);
        }
    }
}
