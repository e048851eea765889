/*
 * Keeps a remote service in step with case records that have been approved or rejected, in three
 * steps that DoCGSSschedule runs in order: upload XML for approved cases that are new or changed,
 * send cancellations for rejected cases whose earlier upload was reported OK, then ask the service
 * for the processing status of each latest upload. Each step loads its own parameter table and
 * access token, and returns quietly if the token reply holds "Message". Each send the service
 * accepts adds one row to the CGSSLog history and inserts or updates the CustomID's row in
 * CGSSLogDistinct, which holds the latest upload per case. Later runs read CGSSLogDistinct to skip
 * unchanged data and to pick cancellations. The status step writes its result back to both tables,
 * keyed by CustomID and UploadDateTime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;
using System.Xml.Serialization;
using CGSSDataTransfer.DAT;
using Newtonsoft.Json;
using shareFunction01;
using System.Data;

namespace CGSSDataTransfer.Biz
{
    /// <summary>
    /// Holds only the three helper instances below, so each public method stands alone and takes
    /// its connection string on every call.
    /// </summary>
    public class CGSSDataTransferBiz01
    {
        /// <summary>
        /// Builds Application entities from data rows and turns entity lists into the XML string
        /// that is sent and logged.
        /// </summary>
        private XmlFormat tmpXD = new XmlFormat();
        /// <summary>
        /// Wraps the remote calls used here: the access token request, the data send and the status
        /// search, each given the parameter table.
        /// </summary>
        private CGSSProtocol tmpCP = new CGSSProtocol();
        /// <summary>
        /// Data access for the case rows, both log tables, the upload exclusion list and the
        /// CustomID remapping, plus the generic insert and update calls.
        /// </summary>
        private CGSSDataTransferDAT01 TRD = new CGSSDataTransferDAT01();

        /// <summary>
        /// 國貨署排程啟動入口
        /// </summary>
        /// <param name="sConnStr">資料庫連線Connection String</param>
        /// <param name="tmpYear">西元年</param>
        public void DoCGSSschedule(string sConnStr, int tmpYear)
        {

            // The order matters: a cancellation needs Status "OK" on the latest log row, which
            // only DoSearchStatus writes, so a case rejected after its upload is cancelled on a
            // later run than the one that searched its status.
            try
            {
                // Called with its defaults, so no CustomID filter is applied and unchanged XML is
                // skipped.
                this.DoTransData(sConnStr, tmpYear);

                this.DeleteTransData(sConnStr, tmpYear);

                this.DoSearchStatus(sConnStr, tmpYear);                

            }
            catch (Exception ex)
            {
                // Any exception, including the AggregateException from DoTransData, ends the run,
                // so a failed upload step also skips the cancellation and status steps that time.
                throw ex;
            }
        }

        /// <summary>
        /// 將資料庫報關資料檔轉換成XML上傳到國貨署並存在上傳紀錄檔
        /// </summary>
        /// <param name="tmpconnectionText"></param>
        public void DoTransData(string tmpconnectionText, int tmpYear = 0, List<string> tmpLSCustomID = null, bool IsComparisonData = true)
        {
            //撈取相關參數
            DataTable tmpCGSSParameter = this.getCGSSParameterDT(tmpconnectionText);

            //從國貨署取得Token
            // Each of the three steps fetches its own token. A reply containing "Message" is taken
            // as a failure, and the whole step is skipped silently.
            string OAuthToken = tmpCP.getCGSSAccessToken(tmpCGSSParameter);
            //是失敗訊息直接返回
            if (OAuthToken.Contains("Message"))
                return;

            //JSON 序列化物件內容並且加以輸出
            Response_AccessTokenStatus accessToken = JsonConvert.DeserializeObject<Response_AccessTokenStatus>(OAuthToken);

            //代表可以進行資料上傳
            if (accessToken.Status.Equals("0"))
            {
                // All four tables are loaded once before the loop, and none is reloaded, so log
                // rows written during this run are not seen by later records in the same loop.
                DataTable dt = TRD.GetTransCGSData(tmpconnectionText, tmpYear);//已審核核准或不核准的案件
                DataTable dt2 = TRD.GetCGSSLogDistinct(tmpconnectionText, tmpYear);//上傳紀錄檔(目前最新一筆)
                // Its CustomIDs become the exclusion list ls below; those cases are never sent by
                // this method.
                DataTable CGSSUploadIDs = TRD.GetNonUploadData(tmpconnectionText);//所有的送件編號(一直送不上去)
                // Maps CustomIDOld to CustomIDNew; it is applied to the entity just before it is
                // turned into XML.
                DataTable CGSSCustomIDChange = TRD.GetCGSSCustomIDModify(tmpconnectionText);//取得送件編號異動



                // List lookups are linear, so each record costs one scan of this list.
                List<string> ls = new List<string>();
                foreach (DataRow row in CGSSUploadIDs.Rows)
                {
                    ls.Add(row["CustomID"].ToString());
                }
                // The failures of single records, reported once every record has had its turn.
                List<Exception> tmpErrors = new List<Exception>();
                // dt holds both approved and rejected cases; only approved ones get past the two
                // checks below.
                foreach (DataRow row in dt.Rows)
                {

                    //若審核狀態為不核准時，則不上傳報關案件
                    if (row["核准狀態"].ToString().Equals("不核准"))
                    {
                        // Rejected cases are handled by DeleteTransData, which sends a
                        // cancellation instead.
                        continue;
                    }

                    //如果該送件編號在送不上去的清單中則不進行上傳
                    if (ls.Contains(row["CustomID"].ToString()))
                    {
                        // An excluded CustomID is skipped before any entity is built or any remote
                        // call is made.
                        continue;
                    }

                    //填入報關來文物件清單
                    List<Application> appList = new List<Application>();
                    // Holds the entities after CustomID remapping; this list, not appList, is what
                    // gets serialized.
                    List<Application> appList2 = new List<Application>();
                    // Built from the unchanged source row, so app.CustomID is the original ID at
                    // this point.
                    Application app = tmpXD.GetAPEntity(row);

                    // A non-empty tmpLSCustomID restricts the upload to the IDs it lists; null or
                    // an empty list lets every record through.
                    if (tmpLSCustomID != null && tmpLSCustomID.Count > 0)
                    {
                        if (tmpLSCustomID.Contains(app.CustomID))
                            appList.Add(app);
                    }
                    else
                        appList.Add(app);
                    
                    //there must to be only one fil row in appList
                    if (appList.Count > 0)
                    {
                        //開啟交易模式
                        using (TransactionScope Executing = new TransactionScope())
                        {
                            // An exception is caught per record, so one bad record never stops
                            // the rest of the batch; it is reported after the loop.
                            try
                            {
                                // appList holds at most one entity here, since one is built per
                                // source row.
                                foreach (Application tmpinfo in appList)
                                {
                                    //送件編號若需異動
                                    var result = from row1 in CGSSCustomIDChange.AsEnumerable()
                                                 where row1.Field<string>("CustomIDOld").ToString() == tmpinfo.CustomID
                                                 select row1;
                                    // The first matching mapping wins, so with old "A1" mapped to
                                    // "B2" the XML carries "B2"; the log rows below still store
                                    // row["CustomID"], which is "A1".
                                    if (result.Count() > 0)
                                        tmpinfo.CustomID = result.FirstOrDefault().Field<string>("CustomIDNew").ToString();
                                    appList2.Add(tmpinfo);
                                }
                                //將回傳的物件轉成XML
                                string SendXMLString = tmpXD.TurnXMLString(appList2);
                                // With comparison off, every record that passes the filters is
                                // sent, even when its XML matches the last upload.
                                if (IsComparisonData)
                                {
                                    // A false result means this XML equals the last logged upload
                                    // for the case, so nothing is sent or logged and the record
                                    // ends with no error.
                                    if (ComparisonData(SendXMLString, row, dt2))
                                    {
                                        //送出報關單資料到海關JAVA平台
                                        string tmpUploadReply = tmpCP.CGSSSendData(tmpCGSSParameter, SendXMLString, accessToken.AccessToken.ToString());

                                        //1. 是失敗訊息(集中送出或傳舊格式來文)
                                        if (tmpUploadReply.Contains("Message"))
                                        {
                                            // The error text becomes the exception message that is
                                            // collected in tmpErrors.
                                            Response_errorStatus tmperrorxml = JsonConvert.DeserializeObject<Response_errorStatus>(tmpUploadReply);
                                            throw new Exception(tmperrorxml.Message);
                                        }
                                        else
                                        {
                                            //JSON 序列化物件內容並且加以輸出
                                            Response_Successful tmpOKxml = JsonConvert.DeserializeObject<Response_Successful>(tmpUploadReply);

                                            //實得上傳成功，記入上傳紀錄檔
                                            System.Data.DataSet importDataset = new System.Data.DataSet();

                                            // Clone copies the columns of the latest-upload table
                                            // and no rows, so the new row fits the same layout for
                                            // both log writes.
                                            System.Data.DataTable importDatatable = dt2.Clone();
                                            // Named CGSSLog here; SaveLogDistinct_Import gives its
                                            // own copies the name CGSSLogDistinct.
                                            importDatatable.TableName = "CGSSLog";

                                            // UploadDeleteData stays unset on an upload row; the
                                            // cancellation rows fill it instead of UploadData.
                                            System.Data.DataRow newrow = importDatatable.NewRow();
                                            newrow["CustomID"] = row["CustomID"].ToString();
                                            newrow["UploadDateTime"] = System.DateTime.Now;
                                            newrow["UploadData"] = SendXMLString;
                                            newrow["UploadID"] = tmpOKxml.UploadID;
                                            newrow["UpLoadSuccessful"] = "1";
                                            // Action "1" marks an upload, "2" a cancellation sent
                                            // by DeleteTransData.
                                            newrow["Action"] = "1";//上傳
                                            importDatatable.Rows.Add(newrow);
                                            importDataset.Tables.Add(importDatatable);

                                            // The history insert comes first;
                                            // SaveLogDistinct_Import then reads this same one-row
                                            // table to insert or update the latest-upload row.
                                            SaveLog_Import(tmpconnectionText, importDataset);

                                            // dt2 is the snapshot loaded before the loop, and it
                                            // decides whether the latest-upload row is updated or
                                            // inserted.
                                            SaveLogDistinct_Import(tmpconnectionText, importDatatable, dt2);
                                        }
                                    }
                                }
                                else
                                {
                                    //送出報關單資料到海關JAVA平台
                                    string tmpUploadReply = tmpCP.CGSSSendData(tmpCGSSParameter, SendXMLString, accessToken.AccessToken.ToString());
                                    //1. 是失敗訊息(集中送出或傳舊格式來文)
                                    if (tmpUploadReply.Contains("Message"))
                                    {
                                        Response_errorStatus tmperrorxml = JsonConvert.DeserializeObject<Response_errorStatus>(tmpUploadReply);
                                        throw new Exception(tmperrorxml.Message);
                                    }
                                    else
                                    {
                                        //JSON 序列化物件內容並且加以輸出
                                        Response_Successful tmpOKxml = JsonConvert.DeserializeObject<Response_Successful>(tmpUploadReply);

                                        //實得上傳成功，記入上傳紀錄檔
                                        System.Data.DataSet importDataset = new System.Data.DataSet();

                                        // Same pair of log writes as the compared branch: one
                                        // history row, then the latest-upload row.
                                        System.Data.DataTable importDatatable = dt2.Clone();
                                        importDatatable.TableName = "CGSSLog";

                                        System.Data.DataRow newrow = importDatatable.NewRow();
                                        newrow["CustomID"] = row["CustomID"].ToString();
                                        newrow["UploadDateTime"] = System.DateTime.Now;
                                        newrow["UploadData"] = SendXMLString;
                                        newrow["UploadID"] = tmpOKxml.UploadID;
                                        newrow["UpLoadSuccessful"] = "1";
                                        newrow["Action"] = "1";//上傳
                                        importDatatable.Rows.Add(newrow);
                                        importDataset.Tables.Add(importDatatable);

                                        SaveLog_Import(tmpconnectionText, importDataset);

                                        SaveLogDistinct_Import(tmpconnectionText, importDatatable, dt2);
                                    }
                                }
                                // An exception above keeps the log writes made before it, so a
                                // send that has already reached the service stays logged, and the
                                // loop moves on to the next record.
                                Executing.Complete();
                            }
                            catch (Exception ex)
                            {
                                Executing.Complete();
                                // The loop goes on with the next source row after this.
                                tmpErrors.Add(ex);
                            }
                        }
                    }
                }
                // Thrown only after every record has had its turn, so the successful uploads are
                // already logged when the caller sees the failures.
                if (tmpErrors.Count > 0)
                    throw new AggregateException(tmpErrors);
            }
        }

        /// <summary>
        /// 比對資料，如果與該案件最新的一筆上傳紀錄相同則不重複上傳；如果不同就上傳。
        /// </summary>
        /// <param name="tmpSendXMLString">上傳的XMLString</param>
        /// <param name="tmpRow"></param>
        /// <param name="tmpDT2"></param>
        /// <returns></returns>
        public bool ComparisonData(string tmpSendXMLString, DataRow tmpRow, DataTable tmpDT2)
        {
            // Starts as true, meaning send, so a case with no logged upload, or an empty log
            // table, is always sent.
            bool IsResult = true;
            //比對資料，如果與該案件最新的一筆上傳紀錄相同則不重複上傳；如果不同就上傳。
            if(tmpDT2.Rows.Count > 0)
            {
                //取得最新一筆相對應的上傳紀錄
                string sqlText = @"CustomID='{@CustomID}'";
                // For CustomID "X123" the filter becomes CustomID='X123'.
                sqlText = sqlText.Replace("{@CustomID}", tmpRow["CustomID"].ToString());
                // Select returns an empty array, not null, when the case has no logged upload, and
                // the result then stays true.
                DataRow[] dRow = tmpDT2.Select(sqlText);

                // Only the first matching row is compared; the table is meant to hold one latest
                // row per CustomID.
                if (dRow != null && dRow.Count() > 0)
                {
                    // Equals is an exact ordinal comparison, so any change in the XML text,
                    // whitespace included, counts as changed data and leads to a new upload.
                    string tmpUploadData = dRow[0]["UploadData"].ToString();
                    //字串比較
                    if (tmpSendXMLString.Equals(tmpUploadData))
                        IsResult = false;
                }
            }
            else
            { 
                //第一次上傳
            }
            // true means upload now, false means skip this record.
            return IsResult;
        }

        /// <summary>
        /// 新增上傳記錄
        /// </summary>        
        /// <param name="tmpConnectionTxt"></param>
        /// <param name="tmpDataSet"></param>
        public void SaveLog_Import(string tmpConnectionTxt, System.Data.DataSet tmpDataSet)
        {
            // Passes the dataset as built by the caller; the caller has already set the table name
            // and filled the row.
            this.TRD.InsertDataFromDataTable(tmpConnectionTxt, tmpDataSet);
        }

        /// <summary>
        /// 儲存最新的一筆上傳記錄 上傳記錄()
        /// </summary>
        /// <param name="tmpConnectionTxt"></param>
        /// <param name="tmpDT_Log"></param>
        /// <param name="tmpDT_LogDistinct"></param>
        public void SaveLogDistinct_Import(string tmpConnectionTxt, System.Data.DataTable tmpDT_Log, System.Data.DataTable tmpDT_LogDistinct)
        {
            //修改資料庫上傳記錄檔 (上傳)
            string sqlText = @"CustomID='" + tmpDT_Log.Rows[0]["CustomID"].ToString() + "'";
            // Only Rows[0] of tmpDT_Log is read; both callers pass a table holding a single new
            // log row.
            DataRow[] dRow = tmpDT_LogDistinct.Select(sqlText);
            if (dRow != null && dRow.Count() > 0)
            {
                System.Data.DataSet updateDataset = new System.Data.DataSet();

                // A fresh clone with one row, so the update sends only this case's values and not
                // the snapshot rows.
                System.Data.DataTable updateDatatable = tmpDT_LogDistinct.Clone();
                updateDatatable.TableName = "CGSSLogDistinct";

                System.Data.DataRow Updaterow = updateDatatable.NewRow();

                // CustomID is the only key, so the update matches the case's single latest-upload
                // row.
                List<String> updateDatakey = new List<string>();

                Updaterow["CustomID"] = tmpDT_Log.Rows[0]["CustomID"];
                Updaterow["UploadDateTime"] = tmpDT_Log.Rows[0]["UploadDateTime"];
                Updaterow["UploadData"] = tmpDT_Log.Rows[0]["UploadData"];
                // Copied as it stands, so the latest row gets whichever of UploadData or
                // UploadDeleteData the log row carries.
                Updaterow["UploadDeleteData"] = tmpDT_Log.Rows[0]["UploadDeleteData"];
                Updaterow["UploadID"] = tmpDT_Log.Rows[0]["UploadID"];
                // Stored as a string, the same form as the "1" written by the callers.
                Updaterow["UpLoadSuccessful"] = tmpDT_Log.Rows[0]["UpLoadSuccessful"].ToString();
                Updaterow["Action"] = tmpDT_Log.Rows[0]["Action"];

                updateDatatable.Rows.Add(Updaterow);
                updateDataset.Tables.Add(updateDatatable);

                updateDatakey.Add("CustomID");

                // The update goes through the same data-access call that DoSearchStatus uses
                // through SaveLogDistinct_Search.
                this.TRD.UpdateDataFromDataTable(tmpConnectionTxt, updateDataset, updateDatakey);
            }
            else  //新增資料庫上傳記錄檔 (上傳)
            {
                // Reached when the snapshot has no row for the CustomID, which happens on a case's
                // first successful send.
                System.Data.DataSet importDataset = new System.Data.DataSet();

                System.Data.DataTable importDatatable = tmpDT_LogDistinct.Clone();
                importDatatable.TableName = "CGSSLogDistinct";

                System.Data.DataRow newrow = importDatatable.NewRow();

                newrow["CustomID"] = tmpDT_Log.Rows[0]["CustomID"];
                newrow["UploadDateTime"] = tmpDT_Log.Rows[0]["UploadDateTime"];
                newrow["UploadData"] = tmpDT_Log.Rows[0]["UploadData"];
                newrow["UploadDeleteData"] = tmpDT_Log.Rows[0]["UploadDeleteData"];
                newrow["UploadID"] = tmpDT_Log.Rows[0]["UploadID"];
                newrow["UpLoadSuccessful"] = tmpDT_Log.Rows[0]["UpLoadSuccessful"].ToString();
                newrow["Action"] = tmpDT_Log.Rows[0]["Action"];
                importDatatable.Rows.Add(newrow);

                importDataset.Tables.Add(importDatatable);

                // The same insert call as SaveLog_Import, with a table named CGSSLogDistinct
                // instead of CGSSLog.
                this.TRD.InsertDataFromDataTable(tmpConnectionTxt, importDataset);
            }            
        }

        /// <summary>
        /// 每次搜尋上傳紀錄時更新最新的一筆資料
        /// 搜尋的規格為問國貨署提供的API，一次回傳所有已搜尋完成的，有異常的排除，以更新結果，以減輕網路負荷
        /// </summary>
        /// <param name="tmpconnectionText"></param>
        /// <param name="tmpYear"></param>
        public void DoSearchStatus(string tmpconnectionText, int tmpYear = 0)
        {
            //每次預設Token都有效
            DataTable tmpCGSSParameter = this.getCGSSParameterDT(tmpconnectionText);

            //從海關取得Token
            string OAuthToken = tmpCP.getCGSSAccessToken(tmpCGSSParameter);
            //是失敗訊息直接返回
            if (OAuthToken.Contains("Message"))
                return;

            // JSON 序列化物件內容並且加以輸出
            Response_AccessTokenStatus tmpAccessToken = JsonConvert.DeserializeObject<Response_AccessTokenStatus>(OAuthToken);
            //代表可以進行資料上傳
            if (tmpAccessToken.Status.Equals("0"))
            {
                //取得案件異動資料
                DataTable dt = this.TRD.GetTransCGSData(tmpconnectionText, tmpYear);//已審核核准或不核准的案件
                //取得上傳記錄(最近一筆)
                DataTable dt2 = this.TRD.GetCGSSLogDistinct_Search(tmpconnectionText, tmpYear);//上傳紀錄檔(目前最新一筆)

                // One search request per latest-upload row, each using that row's UploadID; no
                // per-row exception is caught, so one failed search ends the loop.
                foreach (DataRow row in dt2.Rows)
                {
                    //搜尋
                    string[] Result = tmpCP.SearchImportResult(tmpCGSSParameter, tmpAccessToken.AccessToken.ToString(), row["UploadID"].ToString());

                    List<string> UpdateDataKey = new List<string>();
                    //修改資料庫上傳記錄檔 (搜尋)
                    System.Data.DataSet updateDataset = new System.Data.DataSet();

                    // Holds only the key columns CustomID and UploadDateTime and the two status
                    // columns, rather than a clone of the log layout.
                    System.Data.DataTable updateDatatable = new System.Data.DataTable();//存放回傳Status
                    updateDatatable.Columns.Add("CustomID");
                    updateDatatable.Columns.Add("Status");
                    updateDatatable.Columns.Add("StatusSearchDateTime", typeof(DateTime));
                    updateDatatable.Columns.Add("UploadDateTime", typeof(DateTime));
                    updateDatatable.TableName = "CGSSLogDistinct";

                    System.Data.DataRow Updaterow = updateDatatable.NewRow();

                    Updaterow["CustomID"] = row["CustomID"].ToString();
                    Updaterow["UploadDateTime"] = row["UploadDateTime"];
                    // The whole reply text is compared exactly, so a reply with IsCompleted true
                    // and an empty failure entry is stored as "OK", which DeleteTransData later
                    // requires.
                    string OK = "{\"Status\":0,\"IsCompleted\":true,\"Failures\":[\"\"]}";
                    // The same reply with IsCompleted false is stored as an empty string, meaning
                    // still processing, and is searched again on the next run.
                    string Process = "{\"Status\":0,\"IsCompleted\":false,\"Failures\":[\"\"]}";
                    // Result[1] holds the reply text; any other reply, a list of failures for
                    // example, is stored word for word as the status.
                    if (Result[1].ToString().Equals(OK))
                        Updaterow["Status"] = "OK";
                    else if (Result[1].ToString().Equals(Process))
                    {
                        Updaterow["Status"] = "";//空字串代表搜尋中
                    }
                    else
                        Updaterow["Status"] = Result[1].ToString();//異常訊息
                    // Taken from the local clock when the reply is processed, not from the
                    // service.
                    Updaterow["StatusSearchDateTime"] = System.DateTime.Now;

                    updateDatatable.Rows.Add(Updaterow);
                    updateDataset.Tables.Add(updateDatatable);

                    //搜尋之後，是否會修改到正式的記錄檔(上傳紀錄檔)
                    System.Data.DataTable updateDatatable2 = updateDatatable.Copy();
                    updateDatatable2.TableName = "CGSSLog";
                    updateDataset.Tables.Add(updateDatatable2);

                    // With UploadDateTime in the key, only the history row of this exact upload
                    // matches, not the case's older uploads.
                    UpdateDataKey.Add("CustomID");
                    UpdateDataKey.Add("UploadDateTime");

                    // Both tables go in one dataset and one update call.
                    SaveLogDistinct_Search(tmpconnectionText, updateDataset, UpdateDataKey);
                }
            }
        }

        /// <summary>
        /// 提供更新資料表
        /// </summary>
        /// <param name="tmpConnectionTxt"></param>
        /// <param name="tmpUpdateDataset"></param>
        public void SaveLogDistinct_Search(string tmpConnectionTxt, System.Data.DataSet tmpUpdateDataset, List<string> tmpUpdateKey)
        {
            // Updates each table in the dataset, matching rows on the given key columns.
            this.TRD.UpdateDataFromDataTable(tmpConnectionTxt, tmpUpdateDataset, tmpUpdateKey);
        }

        /// <summary>
        /// 刪除國貨署上傳資料，並且將KBN與國貨署的核准狀態不同的CustomID刪除
        /// </summary>
        /// <param name="tmpconnectionText"></param>
        /// <param name="tmpYear"></param>
        public void DeleteTransData(string tmpconnectionText, int tmpYear = 0, List<string> tmpLS_Cancellation = null)
        {
            //每次預設Token都有效
            DataTable tmpCGSSParameter = this.getCGSSParameterDT(tmpconnectionText);

            //從海關取得Token
            string OAuthToken = tmpCP.getCGSSAccessToken(tmpCGSSParameter);
            //是失敗訊息直接返回
            if (OAuthToken.Contains("Message"))
                return;

            //JSON 序列化物件內容並且加以輸出
            Response_AccessTokenStatus tmpAccessToken = JsonConvert.DeserializeObject<Response_AccessTokenStatus>(OAuthToken);

            //代表可以進行資料上傳
            if (tmpAccessToken.Status.Equals("0"))
            {
                //取得案件異動資料
                DataTable dt = this.TRD.GetTransCGSData(tmpconnectionText, tmpYear);//已審核核准或不核准的案件
                // The entity list is used only to look up each case's rejection reason for the
                // cancellation message.
                List<CGSSLogDistinctDTO> lsCGSS = DataToEntity.ToList<CGSSLogDistinctDTO>(dt);
                //取得上傳記錄(最近一筆)
                DataTable dt2 = this.TRD.GetCGSSLogDistinct(tmpconnectionText, tmpYear);//上傳紀錄檔(目前最新一筆)

                //如果沒有指定送件編號則進行計算出需取消的件數
                if (tmpLS_Cancellation == null)
                {
                    // Built only when the caller gives no list: rejected cases whose latest log
                    // row has upload XML and Status "OK", which DoSearchStatus sets.
                    tmpLS_Cancellation = new List<string>();
                    // Uses the same approval-status column that DoTransData checks, so this picks
                    // the cases that DoTransData skips.
                    foreach (DataRow row in dt.Select("核准狀態='不核准'"))
                    {
                        // Select returns an empty array when the case was never uploaded, so such
                        // a case is left out by the Count check below.
                        DataRow[] cgssca = dt2.Select("CustomID='" + row["CustomID"].ToString() + "'");
                        if (cgssca != null)
                        {
                            if (cgssca.Count() > 0)
                            {
                                // Status is compared as an object with Equals, so a DBNull status,
                                // meaning never searched, does not match "OK".
                                if (!string.IsNullOrEmpty(cgssca[0]["UploadData"].ToString()) && cgssca[0]["Status"].Equals("OK"))
                                    tmpLS_Cancellation.Add(row["CustomID"].ToString());
                            }
                        }
                    }
                }

                if (tmpLS_Cancellation != null)
                {
                    //開啟交易模式
                    using (TransactionScope Executing = new TransactionScope())
                    {
                        // All cancellations share one transaction, unlike uploads, which use one
                        // per record. A failure stops the batch and is reported to the caller; the
                        // log writes of the cancellations already sent are kept.
                        try
                        {
                        // Each cancellation is sent on its own; its log rows are written before
                        // the next one is sent.
                        foreach (string tmpCustomID in tmpLS_Cancellation)
                        {
                                // A CustomID passed in by the caller that is not in this year's
                                // source data gives null here, or an empty array in the Select
                                // below, and the resulting exception ends the batch.
                                CGSSLogDistinctDTO tmpCGSSinfo = lsCGSS.Where(x => x.CustomID == tmpCustomID).FirstOrDefault();
                                //刪除報關來文
                                Cancellation tmpCancel = new Cancellation();
                                tmpCancel.CustomID = tmpCustomID;
                                // The fixed Function value sent with every cancellation from this
                                // method.
                                tmpCancel.Function = "0";
                                // An empty or missing rejection reason falls back to "退件";
                                // otherwise the case's own reason is sent.
                                if (string.IsNullOrEmpty(tmpCGSSinfo.不核准原因))
                                    tmpCancel.Description = "退件";
                                else
                                    tmpCancel.Description = tmpCGSSinfo.不核准原因;


                                //填入報關來文物件清單
                                List<Cancellation> appList = new List<Cancellation>();
                                // A list of one Cancellation is turned into the XML sent to the
                                // service.
                                appList.Add(tmpCancel);

                                // The first source row for this CustomID decides below whether the
                                // cancellation is sent.
                                DataRow row = dt.Select("CustomID='" + tmpCustomID + "'")[0];
                                //這是KBN
                                if (row["核准狀態"].ToString().Equals("不核准"))
                                {
                                    //將回傳的物件轉成XML
                                    string SendXMLString = tmpXD.TurnXMLString(appList);

                                    //送出報關單資料到海關JAVA平台
                                    string tmpUploadReply = tmpCP.CGSSSendData(tmpCGSSParameter, SendXMLString, tmpAccessToken.AccessToken.ToString());
                                    //1. 是失敗訊息(集中送出或傳舊格式來文)
                                    if (tmpUploadReply.Contains("Message"))
                                    {
                                        Response_errorStatus tmperrorxml = JsonConvert.DeserializeObject<Response_errorStatus>(tmpUploadReply);
                                        throw new Exception(tmperrorxml.Message);
                                    }
                                    else
                                    {
                                        //JSON 序列化物件內容並且加以輸出
                                        Response_Successful tmpOKxml = JsonConvert.DeserializeObject<Response_Successful>(tmpUploadReply);

                                        //實得上傳成功，記入上傳紀錄檔
                                        System.Data.DataSet importDataset = new System.Data.DataSet();

                                        // Same log layout as an upload, but the XML goes into
                                        // UploadDeleteData and UploadData is left unset.
                                        System.Data.DataTable importDatatable = dt2.Clone();
                                        importDatatable.TableName = "CGSSLog";

                                        System.Data.DataRow newrow = importDatatable.NewRow();
                                        newrow["CustomID"] = row["CustomID"].ToString();
                                        newrow["UploadDateTime"] = System.DateTime.Now;
                                        newrow["UploadDeleteData"] = SendXMLString;
                                        newrow["UploadID"] = tmpOKxml.UploadID;
                                        newrow["UpLoadSuccessful"] = "1";
                                        // Action "2" tells cancellation rows apart from upload
                                        // rows, which carry "1".
                                        newrow["Action"] = "2";//刪除
                                        importDatatable.Rows.Add(newrow);
                                        importDataset.Tables.Add(importDatatable);

                                        SaveLog_Import(tmpconnectionText, importDataset);

                                        // Inserts or updates the latest-upload row from the dt2
                                        // snapshot loaded before the loop, in the same way as an
                                        // upload.
                                        SaveLogDistinct_Import(tmpconnectionText, importDatatable, dt2);
                                    }
                                }
                            }
                            Executing.Complete();
                        }
                        catch (Exception)
                        {
                            Executing.Complete();
                            // The bare throw passes the original exception on to DoCGSSschedule.
                            throw;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Creates its own data-access instance instead of using TRD; the table it returns is
        /// handed to every token, send and search call.
        /// </summary>
        public DataTable getCGSSParameterDT(string tmpconnectionText)
        {
            CGSSDataTransfer.DAT.CGSSDataTransferDAT01 tmpDAT = new CGSSDataTransfer.DAT.CGSSDataTransferDAT01();
            return tmpDAT.GetCGSSParameter(tmpconnectionText);
        }

        /// <summary>
        /// 取得上傳清單
        /// </summary>
        /// <param name="tmpYear"></param>
        /// <returns></returns>
        public DataTable GetCGSSLogDistinctALL(int tmpYear = 0)
        {
            // Unlike the DAT01 calls above, this takes no connection string, only the year.
            CGSSDataTransfer.DAT.CGSSDataTransferDAT02 service = new CGSSDataTransfer.DAT.CGSSDataTransferDAT02();
            return service.GetCGSSLogDistinctALL(tmpYear);
        }

        /// <summary>
        /// 查詢上傳清單
        /// </summary>
        /// <param name="tmpYear"></param>
        /// <param name="pSearchValue"></param>
        /// <returns></returns>
        public DataTable GetCGSSLogDistinctBySearch(int tmpYear, Dictionary<string, string> pSearchValue = null)
        {
            // A null search dictionary is passed on unchanged to the data layer.
            CGSSDataTransfer.DAT.CGSSDataTransferDAT02 service = new CGSSDataTransfer.DAT.CGSSDataTransferDAT02();
            return service.GetCGSSLogDistinctBySearch(tmpYear, pSearchValue);
        }
    }
}
