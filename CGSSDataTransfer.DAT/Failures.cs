namespace CGSSDataTransfer.DAT
{
    /// <summary>
    /// One parsed failure entry for a single case.
    /// </summary>
    public class Failures
    {
        public string CustomID { get; set; }
        public string Error { get; set; }
        public string Description { get; set; }
    }//public class Failures
}//namespace CGSSDataTransfer.DAT
