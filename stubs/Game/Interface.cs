// Stand-in for the game's words, start screen, sound manager, text input and interaction interfaces.
// The game's own word lists and its GUI are not here.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Audio;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

public class Localization
{
    private static Localization m_instance;
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private string m_language = "English";

    public static Localization instance => m_instance ??= new Localization();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupLanguage(string language)
    {
        m_language = language;
        m_translations.Clear();
        LoadCSV(language);
    }

    // Loads the game's own words of a language; none of them are here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool LoadCSV(string language) => true;

    public string GetSelectedLanguage() => m_language;

    public void AddWord(string key, string value) => m_translations[key] = value;

    public string Localize(string text) => Regex.Replace(text, @"\$(\w+)",
        m => m_translations.TryGetValue(m.Groups[1].Value, out string word) ? word : "[" + m.Groups[1].Value + "]");
}

public class FejdStartup : MonoBehaviour
{
    // Builds the start screen; the GUI is not rebuilt.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupGui()
    {
    }
}

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public AudioMixer m_masterMixer;

    private void Awake()
    {
        instance = this;
    }
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    private TextReceiver m_queuedSign;
    private int m_charLimit;

    private void Awake()
    {
        instance = this;
    }

    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_charLimit = charLimit;
    }

    // What the user typed and confirmed, cut to the limit, as the input field does.
    public void OnEnter(string text)
    {
        if (m_queuedSign == null)
            return;
        TextReceiver sign = m_queuedSign;
        m_queuedSign = null;
        sign.SetText(text.Length > m_charLimit ? text.Substring(0, m_charLimit) : text);
    }
}
