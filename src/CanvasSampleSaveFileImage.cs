/*
 * A button component that writes a 100×100 solid red PNG to a file the user picks in a save panel.
 * Awake builds and encodes the image once, so each click only shows the panel and writes the same
 * cached bytes.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using SFB;

[RequireComponent(typeof(Button))]
public class CanvasSampleSaveFileImage : MonoBehaviour, IPointerDownHandler
{
    public string Title = "";
    public string Directory = "";
    public string FileName = "";
    public string Extension = "";

    private byte[] _textureBytes;

    // Generate a texture that we can use for saving to disk
    private void Awake()
    {
        var width = 100;
        var height = 100;

        var texture = new Texture2D(width, height, TextureFormat.RGB24, false);

        for (var x = 0; x < width; x++)
        {
            for (var y = 0; y < height; y++)
            {
                texture.SetPixel(x, y, Color.red);
            }
        }

        texture.Apply();
        // The PNG bytes stay in _textureBytes for every later save, and the texture is destroyed
        // next because nothing else uses it.
        _textureBytes = texture.EncodeToPNG();
        Destroy(texture);
    }

    public void OnPointerDown(PointerEventData eventData)
    {
    }

    // Listen to button click and create a save panel
    private void Start()
    {
        var button = GetComponent<Button>();
        button.onClick.AddListener(OnClick);
    }

    public void OnClick()
    {
        var path = StandaloneFileBrowser.SaveFilePanel(Title, Directory, FileName, Extension);
        if (!string.IsNullOrEmpty(path))
        {
            System.IO.File.WriteAllBytes(path, _textureBytes);
        }
    }
}
