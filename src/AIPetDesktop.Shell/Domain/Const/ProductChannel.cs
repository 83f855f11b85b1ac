namespace AIPetDesktop.Domain.Const
{
    /// <summary>
    /// The channel the program is built for; BridaZa runs inside the partner host program.
    /// </summary>
    public enum ProductChannel
    {
        BridaZa,
        ai_spark,
    }
}
