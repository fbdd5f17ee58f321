using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>Перезапуск текущей сцены и выход в главное меню.</summary>
public class SceneLoader : MonoBehaviour
{
    [SerializeField] private string _mainMenuSceneName = "Menu";

    public void ReloadCurrentScene() => SceneManager.LoadScene(SceneManager.GetActiveScene().name);

    public void LoadMainMenu() => SceneManager.LoadScene(_mainMenuSceneName);
}
