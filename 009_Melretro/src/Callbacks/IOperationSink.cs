namespace Callbacks
{
    /// <summary>
    /// A destination of alert reports (SMTP or none), one per worker of the message server.
    /// </summary>
    internal interface IOperationSink
    {
    }
}
