namespace TelviLor
{
    /// <summary>
    /// This is the handler signature for events that deliver a ZeroconfRecord.
    /// </summary>
    public delegate void ServiceEventHandler(object source, ZeroconfRecord e);
}
