namespace Host
{
    /// <summary>The "MapDialogueSystems_Sandbox" scene.</summary>
    public static class GameScene
    {
        public const string Name = "MapDialogueSystems_Sandbox";

        public static void Build()
        {
            BattleScene.Build();
        }
    }
}
