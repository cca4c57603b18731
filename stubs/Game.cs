// Stand-in for the game's settings classes: one option row of its settings menu and its kinds.
using UnityEngine;

public enum SettingsOptionType { Title, Slider, Button }

public class SettingsOption : MonoBehaviour
{
    public SettingsOptionType optionType;

    // The game refreshes the row's display here; the stand-in has nothing to refresh.
    private void OnEnable()
    {
    }
}
