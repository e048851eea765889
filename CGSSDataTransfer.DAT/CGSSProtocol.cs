/*
 * Calls the remote service over HTTP, building each URL from a parameter DataTable. Each method
 * takes the first row whose ParemeterName is Url_upload, Url_uploadstatus or Url_auth, reading
 * Data1 as the base address and Data2 and Data3 as the names of two query parameters.
 * getCGSSAccessToken sends the CGSS_account credentials to the auth address. CGSSSendData posts an
 * XML document with an access token and a newly generated upload ID, and SearchImportResult
 * queries an upload ID with a token. Every method returns the raw response text without parsing
 * it.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Net;
using System.Xml;
using System.Data;

namespace CGSSDataTransfer.DAT
{
    public class CGSSProtocol
    {
        /// <summary>
        /// CGSSSendData
        /// </summary>
        /// <param name="tmpDT_CGSSParemeter"></param>
        /// <param name="tmpSendxml"></param>
        /// <param name="tmpAccessToken"></param>
        /// <returns></returns>
        public string CGSSSendData(DataTable tmpDT_CGSSParemeter , string tmpSendxml , string tmpAccessToken)
        {
            DataRow[] tmpURLs = tmpDT_CGSSParemeter.Select("ParemeterName='Url_upload'");
            
            string baseUrl = "";
            string baseParameter1 = "";
            string baseParameter2 ="";
   
            
            // Only the first matching row is read; if none matches, the address and both parameter
            // names stay empty and the URL starts with a question mark.
            if (tmpURLs.Count() > 0)
            {
                baseUrl = tmpURLs[0]["Data1"].ToString();
                baseParameter1 = tmpURLs[0]["Data2"].ToString();
                baseParameter2 = tmpURLs[0]["Data3"].ToString();
            }

            //====
            string url = "{@tmpUrl}?{@Parameter1}={@Access_Token}&{@Parameter2}={@UploadID}";
            // An empty format string gives the standard hyphenated 36-character GUID form. The ID
            // is sent in the query, but the method does not return it; it returns only the
            // response body.
            string tmpID = Guid.NewGuid().ToString("");
            // The token is URL-encoded, so one containing + / = or & reaches the service unchanged.
            url = url.Replace("{@tmpUrl}", baseUrl).Replace("{@Parameter1}", baseParameter1).Replace("{@Access_Token}", Uri.EscapeDataString(tmpAccessToken))
                                                   .Replace("{@Parameter2}", baseParameter2).Replace("{@UploadID}",tmpID);
            //====
            XmlDocument xmldoc = new XmlDocument();
            // With no resolver set, external entities and DTDs that the XML refers to are not
            // fetched while it loads.
            xmldoc.XmlResolver = null;
            // The XML is parsed before the request is created, so malformed input throws
            // XmlException and nothing is sent.
            xmldoc.LoadXml(tmpSendxml);


            // 向指定的URL发出请求  
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);

            request.ContentType = "application/xml";
            request.Method = "POST";
            using (Stream s = request.GetRequestStream())
            {
                // XmlDocument writes its parsed tree back out, so the bytes sent are a
                // re-serialization of tmpSendxml rather than the exact original text.
                xmldoc.Save(s);
            }



            //接收返回内容
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                // GetResponse throws WebException for an error status, so this point is reached
                // only with a success response. The body is decoded as UTF-8 whatever charset the
                // response declares.
                Stream myResponseStream = response.GetResponseStream();
                StreamReader myStreamReader = new StreamReader(myResponseStream, Encoding.UTF8);
                string retString = myStreamReader.ReadToEnd();
                return retString;
            }
        }//public string CGSSSendData(DataTable tmpDT_CGSSParemeter , string tmpSendxml , string tmpAccessToken)
        
        /// <summary>
        /// SearchImportResult
        /// </summary>
        /// <param name="tmpDT_CGSSParemeter"></param>
        /// <param name="tmpAccessToken"></param>
        /// <param name="tmpUploadID"></param>
        /// <param name="tmpwc"></param>
        /// <returns></returns>
        public string[] SearchImportResult(DataTable tmpDT_CGSSParemeter , string tmpAccessToken, string tmpUploadID, WebClient tmpwc = null)
        {
            DataRow[] tmpURLs = tmpDT_CGSSParemeter.Select("ParemeterName='Url_uploadstatus'");
            
            string baseUrl = "";
            string baseParameter1 = "";
            string baseParameter2 = "";

            if (tmpURLs.Count() > 0)
            {
                baseUrl = tmpURLs[0]["Data1"].ToString();
                baseParameter1 = tmpURLs[0]["Data2"].ToString();
                baseParameter2 = tmpURLs[0]["Data3"].ToString();
            }

            string url = "{@tmpUrl}?{@Parameter1}={@Access_Token}&{@Parameter2}={@UploadID}";
            url = url.Replace("{@tmpUrl}", baseUrl).Replace("{@Parameter1}", baseParameter1).Replace("{@Access_Token}", Uri.EscapeDataString(tmpAccessToken))
                                                   .Replace("{@Parameter2}", baseParameter2).Replace("{@UploadID}", tmpUploadID);

            // Index 0 holds the URL that was requested and index 1 holds the response text.
            string[] tmpRet = new string[2];
            tmpRet[0] = url;

            // A WebClient passed in by the caller is used with its existing encoding and settings
            // and is not disposed here. Otherwise a new client reads the response as UTF-8 and is
            // disposed after the call.
            if (tmpwc != null)
            {
                tmpRet[1] = tmpwc.DownloadString(url);
            }
            else
            {
                using (WebClient tmpWebClient = new WebClient())
                {
                    tmpWebClient.Encoding = Encoding.UTF8;
                    tmpRet[1] = tmpWebClient.DownloadString(url);
                }
            }
            return  tmpRet;
        }//public string[] SearchImportResult(DataTable tmpDT_CGSSParemeter, string tmpAccessToken, string tmpUploadID, WebClient tmpwc = null)

        /// <summary>
        /// getCGSSAccessToken
        /// </summary>
        /// <param name="tmpDT_CGSSParemeter"></param>
        /// <returns></returns>
        public string getCGSSAccessToken(DataTable tmpDT_CGSSParemeter)
        {
            DataRow[] tmpURLs = tmpDT_CGSSParemeter.Select("ParemeterName='Url_auth'");
            
            string baseUrl = "";
            string baseParameter1 = "";
            string baseParameter2 = "";
            
            if (tmpURLs.Count() > 0)
            {
                baseUrl = tmpURLs[0]["Data1"].ToString();
                baseParameter1 = tmpURLs[0]["Data2"].ToString();
                baseParameter2 = tmpURLs[0]["Data3"].ToString();
                
            }
            // The account row holds the login in Data1 and the password in Data2; both are sent,
            // URL-encoded, in the query string of a GET request.
            DataRow[] tmpAcounts = tmpDT_CGSSParemeter.Select("ParemeterName='CGSS_account'");
            string account = "";
            string pw = "";
            
            if (tmpAcounts.Count() > 0)
            {
                account = tmpAcounts[0]["Data1"].ToString();
                pw = tmpAcounts[0]["Data2"].ToString();
            }

            string url = "{@tmpUrl}?{@Parameter1}={@Account}&{@Parameter2}={@Password}";
            url = url.Replace("{@tmpUrl}", baseUrl).Replace("{@Parameter1}", baseParameter1).Replace("{@Account}", Uri.EscapeDataString(account))
                                                   .Replace("{@Parameter2}", baseParameter2).Replace("{@Password}", Uri.EscapeDataString(pw));


            // The response text is returned as it is, without parsing.
            string retString = "";
            //網路上撈資料
            using (WebClient tmpWebClient = new WebClient())
            {
                //字碼格式
                tmpWebClient.Encoding = Encoding.UTF8;
                //撈資料
                retString = tmpWebClient.DownloadString(url);
            }
            
            return retString;
        }//public string getCGSSAccessToken(DataTable tmpDT_CGSSParemeter)

    }//public class CGSSProtocol
}//namespace CGSSDataTransfer.DAT
