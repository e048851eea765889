namespace CGSSDataTransfer.DAT
{
    /// <summary>
    /// The shape of a successful upload response.
    /// </summary>
    public class Response_Successful
    {
        public string Status { get; set; }
        public string UploadID { get; set; }
    }//public class Response_Successful
}//namespace CGSSDataTransfer.DAT
