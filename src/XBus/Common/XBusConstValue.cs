namespace Zennenex.XBus.Common
{
    public enum XBusLanguage
    {
        CNS,
        CNT,
        ENU,
        ZHTW
    }

    public static class XBusConstValue
    {
        public static class SystemLanguage
        {
            /// <summary>
            /// The host's language, set by the host before it creates the container.
            /// </summary>
            public static XBusLanguage CurrentLanguage { get; set; }
        }
    }
}
