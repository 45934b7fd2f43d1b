// Stand-in for the game (assembly_valheim): translation of $tokens.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Localization
{
    private static Localization m_instance;
    private static LocalizationSettings m_localizationSettings = ScriptableObject.CreateInstance<LocalizationSettings>();
    private static readonly Regex s_word = new Regex("\\$([^ (){}\\[\\]+\\-!?/\\\\&%,.:=<>\\n]+)");
    private Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private LRUCache<string> m_cache = new LRUCache<string>();
    private Dictionary<Text, string> m_textStrings = new Dictionary<Text, string>();
    private Dictionary<TMP_Text, string> m_textMeshStrings = new Dictionary<TMP_Text, string>();

    public static Localization instance
    {
        get
        {
            if (m_instance == null)
            {
                // The game's localization files, loaded with the game; the stand-in ships none.
                m_localizationSettings ??= ScriptableObject.CreateInstance<LocalizationSettings>();
                m_instance = new Localization();
                // Always English here; the game starts in the language the player chose.
                m_instance.SetupLanguage("English");
            }
            return m_instance;
        }
    }

    public bool SetupLanguage(string language)
    {
        m_translations.Clear();
        if (m_localizationSettings == null)
        {
            return false;
        }
        foreach (TextAsset file in m_localizationSettings.Localizations)
        {
            List<List<string>> rows = DoQuoteLineSplit(new StringReader(file.text));
            int column = rows.Count > 0 ? rows[0].IndexOf(language) : -1;
            if (column < 0)
            {
                continue;
            }
            foreach (List<string> row in rows.Skip(1))
            {
                if (row.Count > column && row[0].Length > 0 && row[column].Length > 0)
                {
                    m_translations[row[0]] = row[column];
                }
            }
        }
        return true;
    }

    private List<List<string>> DoQuoteLineSplit(StringReader reader)
    {
        List<List<string>> rows = new List<List<string>>();
        for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
        {
            List<string> row = new List<string>();
            StringBuilder cell = new StringBuilder();
            bool quoted = false;
            foreach (char c in line)
            {
                if (c == '"')
                {
                    quoted = !quoted;
                }
                else if (c == ',' && !quoted)
                {
                    row.Add(cell.ToString());
                    cell.Clear();
                }
                else
                {
                    cell.Append(c);
                }
            }
            row.Add(cell.ToString());
            rows.Add(row);
        }
        return rows;
    }

    public void AddWord(string key, string value)
    {
        m_translations[key] = value;
    }

    public string Translate(string word)
    {
        return m_translations.TryGetValue(word, out string text) ? text : "[" + word + "]";
    }

    public string Localize(string text)
    {
        return text == null ? "" : s_word.Replace(text, match => m_translations.TryGetValue(match.Groups[1].Value, out string word) ? word : match.Value);
    }

    public string Localize(string text, params string[] words)
    {
        for (int i = 0; i < words.Length; i++)
        {
            text = text.Replace("$" + (i + 1), Localize(words[i]));
        }
        return Localize(text);
    }

    public void Localize(Transform root)
    {
        foreach (Text text in root.GetComponentsInChildren<Text>(true))
        {
            m_textStrings[text] = text.text;
            text.text = Localize(text.text);
        }
        foreach (TMP_Text text in root.GetComponentsInChildren<TMP_Text>(true))
        {
            m_textMeshStrings[text] = text.text;
            text.text = Localize(text.text);
        }
    }

    public void RemoveTextFromCache(Text text)
    {
        if (m_textStrings.ContainsKey(text))
        {
            m_textStrings.Remove(text);
        }
    }

    public void RemoveTextFromCache(TMP_Text text)
    {
        if (m_textMeshStrings.ContainsKey(text))
        {
            m_textMeshStrings.Remove(text);
        }
    }

    public void ReLocalizeAll()
    {
        foreach (Text text in m_textStrings.Keys.ToList())
        {
            if (m_textStrings.TryGetValue(text, out string source))
            {
                text.text = Localize(source);
            }
        }
        foreach (TMP_Text text in m_textMeshStrings.Keys.ToList())
        {
            if (m_textMeshStrings.TryGetValue(text, out string source))
            {
                text.text = Localize(source);
            }
        }
    }

    public void ReLocalizeVisible()
    {
        foreach (Text text in m_textStrings.Keys.ToList())
        {
            if (text && text.gameObject.activeInHierarchy && m_textStrings.TryGetValue(text, out string source))
            {
                text.text = Localize(source);
            }
        }
        foreach (TMP_Text text in m_textMeshStrings.Keys.ToList())
        {
            if (text && text.gameObject.activeInHierarchy && m_textMeshStrings.TryGetValue(text, out string source))
            {
                text.text = Localize(source);
            }
        }
    }
}
