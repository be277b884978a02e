// Stand-in for the game's visual helpers (camera shake), written from the plug-in's calls.
using UnityEngine;

public class ShakableCamera : MonoBehaviour
{
    public float trauma;
    public float traumaDecay = 1.5f;

    public void AddTrauma(float amount) => trauma = Mathf.Clamp01(trauma + amount);

    private void Update() => trauma = Mathf.Max(0f, trauma - traumaDecay * Time.deltaTime);
}
