namespace Bradaza.Shared
{
    /// <summary>
    /// Kind of a pop-up notice; ToastHost picks its accent colour and icon from it.
    /// </summary>
    public enum ToastType
    {
        Info,
        Success,
        Warning,
        Error,
    }
}
