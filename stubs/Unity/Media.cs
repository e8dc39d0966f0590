// Stand-in for the Unity engine (UnityEngine): lights, particle systems and audio. The sound device is the
// console: each played clip prints one line. Plain code written from the plug-in's callers.
using System.Globalization;

namespace UnityEngine;

public enum LightType { Spot, Directional, Point }

public class Light : Behaviour
{
    public LightType type { get; set; } = LightType.Point;
    public Color color { get; set; } = Color.white;
    public float range { get; set; } = 10f;
    public float intensity { get; set; } = 1f;
}

public class ParticleSystem : Component
{
    public bool isPlaying { get; private set; }
    public void Play() => isPlaying = true;
}

public sealed class AudioClip : Object
{
    public AudioClip(string name) { this.name = name; }
}

public class AudioSource : Behaviour
{
    public AudioClip clip { get; set; }
    public bool loop { get; set; }
    public float volume { get; set; } = 1f;
    public float spatialBlend { get; set; }
    public bool playOnAwake { get; set; } = true;

    public void Play() => Print(clip, volume);

    // The one-shot's loudness is the source volume scaled by volumeScale.
    public void PlayOneShot(AudioClip clip, float volumeScale = 1f) => Print(clip, volume * volumeScale);

    static void Print(AudioClip clip, float v)
    {
        if (clip != null) System.Console.WriteLine($"[Sound] {clip.name} (volume {v.ToString("0.00", CultureInfo.InvariantCulture)})");
    }
}
