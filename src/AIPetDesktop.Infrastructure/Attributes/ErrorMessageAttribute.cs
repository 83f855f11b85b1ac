namespace AIPetDesktop.Infrastructure.Attributes
{
    /// <summary>
    /// The message shown for an enum member that stands for an error state.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class ErrorMessageAttribute : Attribute
    {
        public ErrorMessageAttribute(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }
}
