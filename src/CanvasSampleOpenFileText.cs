/*
 * A button component that shows an open-file panel on click and puts the text of the first chosen
 * file into the output Text. The path is turned into a file URI and loaded by a coroutine, so the
 * text appears only when the load finishes, frames after the click.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using SFB;

[RequireComponent(typeof(Button))]
public class CanvasSampleOpenFileText : MonoBehaviour, IPointerDownHandler
{
    public string Title = "";
    public string FileName = "";
    public string Directory = "";
    public string Extension = "";
    public bool Multiselect;

    public void OnPointerDown(PointerEventData eventData)
    {
    }

    // Listen to button click and open a file panel
    [System.Obsolete]
    void Start()
    {
        var button = GetComponent<Button>();
        button.onClick.AddListener(OnClick);
    }

    [System.Obsolete]
    void OnClick()
    {
        var paths = StandaloneFileBrowser.OpenFilePanel(Title, Directory, Extension, Multiselect);
        // Nothing happens when no path comes back, and with Multiselect set every path past the
        // first is ignored.
        if (paths.Length > 0)
        {
            StartCoroutine(OutputRoutine(new System.Uri(paths[0]).AbsoluteUri));
        }
    }
    [System.Obsolete]
    private System.Collections.IEnumerator OutputRoutine(string url)
    {
        var loader = new WWW(url);
        yield return loader;
        output.text = loader.text;
        loader.Dispose();
    }

    public Text output;
}
