namespace DDEngine
{
    /// <summary>
    /// Outcome of a discovery run; it starts successful, as DropBoxFileDetail does.
    /// </summary>
    public class ErrorDetail
    {
        public ErrorDetail()
        {
            bIsSuccess = true;
            strErrorMessage = null;
        }

        public bool bIsSuccess { get; set; }
        public string strErrorMessage { get; set; }
    }
}
