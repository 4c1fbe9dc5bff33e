using UnityEngine;

/// <summary>
/// Browser storage of the WebGL player, which keeps PlayerPrefs in the browser's storage.
/// LoadData gives "" for a key never saved.
/// </summary>
public class WebStorage : MonoBehaviour
{
    public string LoadData(string key)
    {
        return PlayerPrefs.GetString(key, "");
    }

    public void SaveData(string key, string data)
    {
        PlayerPrefs.SetString(key, data);
        PlayerPrefs.Save();
    }

    public void DeleteData(string key)
    {
        PlayerPrefs.DeleteKey(key);
        PlayerPrefs.Save();
    }
}
