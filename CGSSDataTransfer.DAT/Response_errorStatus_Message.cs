using System;
using System.Collections.Generic;


#region           
//  {
//   "Status": 11,
//   "IsCompleted": false,
//   "Failures": [
//       "P100005489 : Application Sequence can not be empty.",
//       "P100005490 : Application Sequence can not be empty."
//   ]
//}
#endregion

namespace CGSSDataTransfer.DAT
{
    /// <summary>
    /// The shape of an upload check-result body, as in the sample above; Failures holds one message
    /// per failed case.
    /// </summary>
    public class Response_errorStatus_Message
    {
        public Int32 Status { get; set; }
        public bool IsCompleted { get; set; }
        public List<string> Failures { get; set; }
    }//public class Response_errorStatus_Message
}//namespace CGSSDataTransfer.DAT
