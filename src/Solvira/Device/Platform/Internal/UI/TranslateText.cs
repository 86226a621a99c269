using I2.Loc;
using UnityEngine;
using UnityEngine.UI;

namespace Solvira.Device.Platform.Internal.UI
{
    /// <summary>
    /// Attach to any text component
    /// </summary>
    [ExecuteInEditMode]
    public class TranslateText : MonoBehaviour
    {
        [TextArea(3, 10)]
        public string EnglishText;
        [TextArea(3, 10)]
        public string FrenchText;
        // Start is called before the first frame update
        void Start()
        {
            SetTranslation();
        }

        // Update is called once per frame
        void Update() { }


        /// <summary>
        /// Get the content in function of the translation
        /// </summary>
        /// <param name="EN">English content</param>
        /// <param name="FR">French content</param>
        /// <returns></returns>
        public static string GetTranslation(string EN, string FR)
        {
            // Any language other than "French" gets the English text.
            string result = EN;

            if (LocalizationManager.CurrentLanguage == "French")
                result = FR;

            return result;
        }

        /// <summary>
        /// Change the <see cref="Text.text"/> randing of the translation state
        /// </summary>
        private void SetTranslation()
        {
            // Applied only once at Start, so a later language change won't update this Text. The
            // component needs a Text on the same object.
            if (LocalizationManager.CurrentLanguage == "French")
                GetComponent<Text>().text = FrenchText;
            else GetComponent<Text>().text = EnglishText;
        }

    }
}
