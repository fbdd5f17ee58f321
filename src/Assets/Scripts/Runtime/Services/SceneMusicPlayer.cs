/*
 * On scene start, asks the shared audio manager, if one exists, to play the configured clip with
 * the loop and restart flags.
 */
using UnityEngine;

public class SceneMusicPlayer : MonoBehaviour
{
    [SerializeField] private AudioClip _music;
    [SerializeField] private bool _loop = true;
    [SerializeField] private bool _restart;

    private void Start()
    {
        AudioManager.Instance?.PlayMusic(_music, _loop, _restart);
    }
}
