namespace Ralnono.Desktop.Application
{
    /// <summary>
    /// Subscribe event handler
    /// </summary>
    public delegate void SubscribeEventHandler();
} // namespace Ralnono.Desktop.Application
