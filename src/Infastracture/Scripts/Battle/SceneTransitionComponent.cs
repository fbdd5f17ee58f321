/*
 * Loads the named scene through SceneManager, replacing the scenes currently open.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class SceneTransitionComponent : MonoBehaviour
{
    public void SceneTransition(string sceneName)
    {
        SceneManager.LoadScene(sceneName);
    }
}
