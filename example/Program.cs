using System;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

// Plays the engine's part: loads the outdoor scene, then runs frames of 1/60 s on the commands
// typed on standard input, one a line, until the input ends.
OutdoorsScene.Load(args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : null);

string line;
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0 || words[0].StartsWith("#"))
    {
        continue;
    }

    string rest = string.Join(" ", words.Skip(1));
    try
    {
        Run(words, rest);
    }
    catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException)
    {
        Console.WriteLine($"Cannot read the command: {line}");
    }
}

// The number of frames at that word, one when it is left out.
static int Count(string[] words, int index) => index < words.Length ? int.Parse(words[index]) : 1;

static void Run(string[] words, string rest)
{
    switch (words[0])
    {
        case "key":
            Host.Press(Enum.Parse<KeyCode>(rest));
            Host.Frame();
            break;
        case "hold":
            for (int i = Count(words, 2); i > 0; i--)
            {
                Host.Hold(int.Parse(words[1]));
                Host.Frame();
            }
            break;
        case "axis":
            // The axis name can hold a space ("Mouse X"): the value is the first number after it.
            int at = Array.FindIndex(words, 2, w => float.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out _));
            for (int i = Count(words, at + 1); i > 0; i--)
            {
                Host.Axis(string.Join(" ", words[1..at]), float.Parse(words[at], CultureInfo.InvariantCulture));
                Host.Frame();
            }
            break;
        case "click":
            Button button = UnityEngine.Object.FindObjectsOfType<Button>().FirstOrDefault(b => b.GetComponentInChildren<TextMeshProUGUI>()?.text == rest);
            if (button == null)
            {
                Console.WriteLine($"No button labelled {rest} is shown");
                break;
            }
            button.onClick.Invoke();
            Host.Frame();
            break;
        case "wait":
            for (int i = Count(words, 1); i > 0; i--)
            {
                Host.Frame();
            }
            break;
        case "scene":
            SceneManager.LoadScene(rest);
            Host.Frame();
            break;
        default:
            throw new ArgumentException(words[0]);
    }
}
