// Stand-in for the game's sound manager (AudioManager), written from the plug-in's calls.
using System.Runtime.CompilerServices;
using UnityEngine;

public class AudioManager : MonoBehaviour
{
    private static AudioManager instance;

    public float originalMasterVolume = 1f;
    public float currentMasterVolume = 1f;
    public float currentMusicVolume = 1f;
    private AudioSource musicPlayer;
    private AudioSource introMusicPlayer;

    public static AudioManager Get() => instance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        musicPlayer = gameObject.AddComponent<AudioSource>();
        introMusicPlayer = gameObject.AddComponent<AudioSource>();
        musicPlayer.loop = true;
        musicPlayer.clip = AudioClip.Create("Music", 44100, 1, 44100, false);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Play(string soundName)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEnteredMenus()
    {
        musicPlayer.volume = currentMusicVolume * currentMasterVolume;
        musicPlayer.Play();
    }

    public void PauseMusic() => musicPlayer.Pause();

    public void UnPauseMusic() => musicPlayer.Play();
}
