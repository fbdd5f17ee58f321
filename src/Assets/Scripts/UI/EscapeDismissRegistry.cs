/*
 * Keeps open dismissible panels in registration order so one escape press closes only the newest
 * panel still open; Register moves a repeated panel to the top, and TryDismissTop drops the null
 * or closed entries it passes.
 */
using System.Collections.Generic;
using UnityEngine;

public static class EscapeDismissRegistry
{
    private static readonly List<IEscapeDismissible> OpenPanels = new List<IEscapeDismissible>();

    public static void Register(IEscapeDismissible panel)
    {
        if (panel == null)
        {
            return;
        }

        OpenPanels.Remove(panel);
        OpenPanels.Add(panel);
    }

    public static void Unregister(IEscapeDismissible panel)
    {
        if (panel != null)
        {
            OpenPanels.Remove(panel);
        }
    }

    public static bool TryDismissTop()
    {
        for (int index = OpenPanels.Count - 1; index >= 0; index--)
        {
            IEscapeDismissible panel = OpenPanels[index];
            if (panel == null || !panel.IsOpen)
            {
                OpenPanels.RemoveAt(index);
                continue;
            }

            panel.Close();
            return true;
        }

        return false;
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetState()
    {
        // Static lists outlive a play session when domain reload is off, so the list is emptied
        // before scenes load.
        OpenPanels.Clear();
    }
}
