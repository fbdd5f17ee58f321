namespace Host
{
    /// <summary>The "Menu" scene. Empty until the main menu's files come into the build.</summary>
    public static class MenuScene
    {
        public static void Build()
        {
        }
    }
}
