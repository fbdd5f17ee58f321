namespace Host
{
    /// <summary>The node-event part of the game scene: the event system, its view and presentation, and the win-battle reward.</summary>
    internal static class NodeEventScene
    {
        public static void Build(GameSceneRefs refs)
        {
        }
    }
}
