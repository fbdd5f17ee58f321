/*
 * Chooses the opening dialogue line id for a run: a one-time line after a failed run, a first-ever
 * line tracked in PlayerPrefs, or otherwise a random repeat line.
 */
using UnityEngine;

public static class DialogueRunStartState
{
    private const string HasStartedKey = "RAID.Dialogue.Limba.HasStarted";
    /// <summary>
    /// This flag lives only in memory, so it is lost on restart, and it is cleared when read.
    /// </summary>
    private static bool _returningAfterFailure;

    public static void MarkRunFailed() => _returningAfterFailure = true;

    public static string ConsumeOpeningDialogueId()
    {
        if (_returningAfterFailure)
        {
            _returningAfterFailure = false;
            return "limba.run.start.after_failure";
        }

        // The flag is saved straight away, so only the very first start on this device gets the
        // first line.
        if (PlayerPrefs.GetInt(HasStartedKey, 0) == 0)
        {
            PlayerPrefs.SetInt(HasStartedKey, 1);
            PlayerPrefs.Save();
            return "limba.run.start.first";
        }

        // The upper bound is exclusive, so this picks 1 to 3, written with two digits, for example
        // "repeat.02".
        int repeated = UnityEngine.Random.Range(1, 4);
        return $"limba.run.start.repeat.{repeated:00}";
    }

    public static string GetLocationReturnDialogueId()
    {
        const float returnLineProbability = 0.25f;
        // About one call in four returns the alternate id.
        return UnityEngine.Random.value < returnLineProbability ? "limba.location.enter.02" : "limba.location.enter";
    }
}
