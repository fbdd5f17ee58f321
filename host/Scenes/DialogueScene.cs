namespace Host
{
    /// <summary>The dialogue part of the game scene: DialogueManager with its database and bubble, the battle bridge and hints.</summary>
    internal static class DialogueScene
    {
        public static void Build(GameSceneRefs refs)
        {
        }
    }
}
