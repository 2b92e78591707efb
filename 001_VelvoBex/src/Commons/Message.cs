namespace VelvoBex.Commons
{
    /// <summary>
    /// Tokens of the messages sent between view models.
    /// </summary>
    public static class Message
    {
        public static class Update
        {
            public const string UserSetting_Update = "UserSetting_Update";
        }
    }
}
