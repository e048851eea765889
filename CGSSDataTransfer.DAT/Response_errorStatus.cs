namespace CGSSDataTransfer.DAT
{
    /// <summary>
    /// The shape of a failed response body.
    /// </summary>
    public class Response_errorStatus
    {
        public string Status { get; set; }
        public string Message { get; set; }
    }//public class Response_errorStatus
}//namespace CGSSDataTransfer.DAT
