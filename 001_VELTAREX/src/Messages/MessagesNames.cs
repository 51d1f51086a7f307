namespace VELTAREX.Messages
{
    /// <summary>
    /// Names of the messages sent through MessagingCenter; each equals the literal its
    /// counterpart sends or subscribes.
    /// </summary>
    public static class MessagesNames
    {
        public const string MapViewLoaded = "MapViewLoaded";
        public const string PinClicked = "PinClicked";
        public const string MapDataLoaded = "MapDataLoaded";
        public const string ActionPlaningSelectedViewLoaded = "ActionPlaningSelectedViewLoaded";
    }
}
