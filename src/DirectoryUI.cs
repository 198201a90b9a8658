/*
 * Restores the save folder from the "SavePath" preference, writes the field back to it every
 * frame, and enables the listed buttons only while the field is non-empty.
 */
using UnityEngine;
using UnityEngine.UI;

public class DirectoryUI : MonoBehaviour
{
    public InputField PathInput;
    public Button[] DisableOnEmpty;

    public void Start ()
    {
        if (PlayerPrefs.HasKey ("SavePath"))
        {
            PathInput.text = PlayerPrefs.GetString ("SavePath");
        }
    }

    public void Update ()
    {
        PlayerPrefs.SetString ("SavePath", PathInput.text);
        foreach (Button button in DisableOnEmpty)
        {
            button.interactable = !string.IsNullOrEmpty (PathInput.text);
        }
    }
}
