namespace CGSSDataTransfer.DAT
{
    /// <summary>
    /// The shape of the auth response body.
    /// </summary>
    public class Response_AccessTokenStatus
    {
        public string Status { get; set; }
        public string AccessToken { get; set; }
        
    }//public class Response_AccessTokenStatus
}//namespace CGSSDataTransfer.DAT
