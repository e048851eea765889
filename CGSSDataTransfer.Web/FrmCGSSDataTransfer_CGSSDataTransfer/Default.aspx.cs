/*
 * Lists one year's transfer log records in a searchable, paged grid, and lets the user send,
 * delete or re-check XML uploads for the rows they tick. Search criteria live in Session.
 * Page_Load restores them or captures them from the controls, and the search buttons replace them
 * and reset the page. Page_PreRender then queries, labels, filters and pages the data, and binds
 * the grid and the pager attributes. Because PreRender runs after the click handlers, a new search
 * takes effect in the same postback. Every query and transfer call takes its year from the session
 * key default_Year.
 */
using Core.BaseForm;
using Core.Model;
using CGSSDataTransfer.Biz;
using CGSSDataTransfer.DAT;
using CGSSDataTransfer.Web.FrmCGSSDataTransfer_CGSSDataTransfer;
using CGSSDataTransfer.Web.ViewModels.FrmCGSSDataTransfer_CGSSDataTransfer;
using DB.sysMenu.DAT;
using MyLibrary;
using Newtonsoft.Json;
using shareFunction01;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using ToolsFun;

namespace CGSSDataTransfer.Web.FrmCGSSDataTransfer_CGSSDataTransfer
{
    public partial class Default : basePage
    {
        protected HtmlForm form1;
        protected Panel pnlSearch;
        protected TextBox txttsbApplyWordNum;
        protected TextBox txtFundName;
        protected TextBox txtOrganization;
        protected TextBox txtSubject;
        protected DropDownList ddlSearchUpdateStatus;
        protected Button btnSearch;
        protected Button btnSearch2;
        protected Button btnSearchClear;
        protected Button btnSendXml;
        protected Button btnSearchXml;
        protected Button btnSendXmlDelete;
        protected Label Label1;
        protected CheckBoxList chkIscheck;
        protected HtmlInputHidden hdfMenuID;
        protected GridView GridView1;
        protected Panel divPagination;
        /// <summary>
        /// Full, unpaged result of the latest ReLoad; it is rebuilt on every request and is not
        /// persisted.
        /// </summary>
        public List<CGSSLogDistinctDTO> tmpLS_CGSSLogDistinctDTO;

        public string Mod
        {
            get { return this.ViewState["Mod"] != null ? this.ViewState["Mod"] as string : null; }
            set { this.ViewState["Mod"] = value; }
        }
        /// <summary>
        /// Kept in Session rather than ViewState, so returning through a paging or selection link
        /// can restore the criteria.
        /// </summary>
        Dictionary<string, string> SearchValue
        {
            get { return Session["SearchValue"] != null ? (Dictionary<string, string>)Session["SearchValue"] : null; }
            set { Session["SearchValue"] = value; }
        }
        public DefaultPageSettingViewModel PageSetting { get; set; }
        PageBar PageBar { get; set; }
        bool isRefresh { get; set; }
        /// <summary>
        /// ReLoad must run before both binds: it fills the ViewState page slice that BindGridData
        /// reads and the ItemsCount that BindPagination reads.
        /// </summary>
        protected void Page_PreRender(object sender, EventArgs e)
        {
            ReLoad();
            BindGridData();
            BindPagination();
        }
        protected void Page_Load(object sender, EventArgs e)
        {
            sysMenuBZ.CheckMenuID();

            if (PageSetting == null)
            {
                // GetType() returns the generated page subclass, so BaseType.Name is the
                // code-behind class name, Default, and that name is the settings key.
                PageSetting = WebPage.GetPageSettingsByModel<DefaultPageSettingViewModel>(this.GetType().BaseType.Name);
            }
            // PageIndex is zero-based: ReLoad skips PageIndex × PageSize rows, so pageIndex 2 with
            // size 10 shows rows 21 to 30.
            PageBar = new PageBar { PageSize = PageSetting.PageSize, PageIndex = QueryString.GetValue("pageIndex", true).GetInt(), ItemsCount = 0, SelectedIndex = QueryString.GetValue("selectedIndex", true).GetInt() };

            if (!IsPostBack)
            {
                // A query string with a selectedIndex, WIN or pageIndex marker means the user came
                // back through paging or a link, so the saved criteria are written back into the
                // search controls.
                if (Request.Url.Query.IndexOf("selectedIndex") > -1 | Request.Url.Query.IndexOf("WIN") > -1 | Request.Url.Query.ToLower().IndexOf("pageindex") > -1)
                    SetSearchValue(SearchValue);
                else
                {
                    // A plain visit to the first page drops old criteria. Clear empties the
                    // session dictionary itself, so the check below sees zero entries and captures
                    // the current controls instead.
                    if (SearchValue != null && SearchValue.Count > 0 && PageBar.PageIndex == 0)
                        SearchValue.Clear();
                    else
                        SetSearchValue(SearchValue);
                }
            }
            // Covers first use and cleared criteria, so ReLoad has a dictionary to pass to the
            // query.
            if (SearchValue == null || SearchValue.Count == 0)
                SearchValue = GetSearchData();
        }
        public void ReLoad(bool isResetIndex = false)
        {
            
            var tmpdt = new CGSSDataTransferBiz01().GetCGSSLogDistinctBySearch(Session["default_Year"].atoi(), SearchValue);
            tmpLS_CGSSLogDistinctDTO = shareFunction01.DataToEntity.ToList<CGSSLogDistinctDTO>(tmpdt);

            var tmpValue = ddlSearchUpdateStatus.SelectedValue;
            List<CGSSLogDistinctDTO> tmpLS_DTO;
            // A selected status of at most one character, such as an empty value, skips filtering.
            // Longer values are matched as substrings of the labels that GVshowDataChange sets, so
            // the list must be labelled before this filter runs.
            if (tmpValue.Length > 1)
            {
                tmpLS_DTO = GVshowDataChange(tmpLS_CGSSLogDistinctDTO)
                     .Where(x => (x.GV_UploadStauus ?? "").Contains(ddlSearchUpdateStatus.SelectedValue) || (x.GV_ISUpload ?? "").Contains(ddlSearchUpdateStatus.SelectedValue)).ToList();
            }
            else
                tmpLS_DTO = GVshowDataChange(tmpLS_CGSSLogDistinctDTO);
            int aItemsCount = tmpLS_DTO.Count();
            // Only the current page slice goes to ViewState for BindGridData, while ItemsCount
            // keeps the filtered total for the pager. A PageIndex past the end gives an empty
            // page.
            var aPageData = tmpLS_DTO.Skip(PageBar.PageIndex * PageBar.PageSize).Take(PageBar.PageSize).ToList();

            ViewState["tmpLS_CGSSLogDistinctDTO"] = aPageData;
            PageBar.ItemsCount = aItemsCount;
        }
        public void BindGridData()
        {
            // Labelling again yields the same text as in ReLoad, because the labels depend only on
            // CustomID1 and Status.
            GridView1.DataSource = GVshowDataChange((List<CGSSLogDistinctDTO>)this.ViewState["tmpLS_CGSSLogDistinctDTO"]);
            GridView1.DataBind();
        }
        void BindPagination()
        {
            // Paging state reaches the rendered page only as these attributes on the pagination
            // panel.
            this.divPagination.Attributes.Add("PageIndex", PageBar.PageIndex.ToString());
            this.divPagination.Attributes.Add("PageSize", PageBar.PageSize.ToString());
            this.divPagination.Attributes.Add("ItemsCount", PageBar.ItemsCount.ToString());
            this.divPagination.Attributes.Add("SelectedIndex", PageBar.SelectedIndex.ToString());
        }
        protected void btnSearch_Click(object sender, EventArgs e)
        {
            try
            {
                // Only the criteria and page position are reset here; the query itself runs later
                // in Page_PreRender.
                SearchValue = GetSearchData();
                PageBar.PageIndex = 0;
                PageBar.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                // Only one level of InnerException is unwrapped; its message replaces the outer
                // one before DBConver.ToErrorMsg formats it.
                string message = "資料查詢發生錯誤！" + Environment.NewLine;
                if (ex.InnerException != null)
                {
                    ex = ex.InnerException;
                    message += DBConver.ToErrorMsg(ex.Message);
                }
                else
                    message += DBConver.ToErrorMsg(ex.Message);

                MyLibrary.JavaScriptExt.Alert(message);
            }
        }
        /// <summary>
        /// Behaves exactly like btnSearch_Click, for the second search button.
        /// </summary>
        protected void btnSearch2_Click(object sender, EventArgs e)
        {
            try
            {
                SearchValue = GetSearchData();
                PageBar.PageIndex = 0;
                PageBar.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                string message = "資料查詢發生錯誤！" + Environment.NewLine;
                if (ex.InnerException != null)
                {
                    ex = ex.InnerException;
                    message += DBConver.ToErrorMsg(ex.Message);
                }
                else
                    message += DBConver.ToErrorMsg(ex.Message);

                MyLibrary.JavaScriptExt.Alert(message);
            }
        }
        public Dictionary<string, string> GetSearchData()
        {
            var pSearch = new Dictionary<string, string>();
            var resultSearch = new Dictionary<string, string>();
            // Each search control's value is read into pSearch and passed through CleanInput, so
            // criteria saved from here are cleaned values.
            pnlSearch.GetControlsValue(pSearch);
            foreach (var item in pSearch) resultSearch.Add(item.Key, new CGSSDataTransferDAT01().CleanInput(item.Value));
            return resultSearch;
        }
        public void SetSearchValue(Dictionary<string, string> Search)
        {
            if (Search != null)
            {
                foreach (System.Web.UI.Control c in pnlSearch.Controls)
                {
                    // Treats the first three characters of the client ID as a type prefix, so
                    // txtFundName becomes FundName; an ID shorter than three characters throws.
                    var ControlName = c.ClientID.Substring(3);
                    // Takes the first key that contains the name. If none matches, the default
                    // pair has a null Value, which blanks a TextBox.
                    var item = Search.FirstOrDefault(x => x.Key.Contains(ControlName));
                    if (c is System.Web.UI.WebControls.TextBox) ((System.Web.UI.WebControls.TextBox)c).Text = item.Value;
                    if (c is System.Web.UI.WebControls.DropDownList) ((System.Web.UI.WebControls.DropDownList)c).SelectedValue = item.Value;
                }
            }
        }
        protected void btnSearchClear_Click(object sender, EventArgs e)
        {
            // Only empties the controls. SearchValue keeps the old criteria, so the grid still
            // shows them until a search button is pressed.
            shareFunction01.DataFunc.ClearCtrlsData(pnlSearch.Controls);
        }
        public void SetDropDownValue(string objName, string text, string value, IEnumerable<object> dataSource)
        {
            // Looks only inside pnlSearch and does nothing if no DropDownList has that ID; text
            // and value name the data source properties to display and to submit.
            var ddl = pnlSearch.FindControl(objName) as DropDownList;
            if (ddl != null)
            {
                ddl.DataSource = dataSource;
                ddl.DataValueField = value;
                ddl.DataTextField = text;
                ddl.DataBind();
            }
        }
        /// <summary>
        /// Mutates each item in place and returns the same list, so repeated calls are harmless.
        /// CustomID1 set with Status OK gives 已上傳/成功, and set with empty Status gives 待回應. An empty
        /// CustomID1 gives 尚未上傳 and leaves the status label unset.
        /// </summary>
        public List<CGSSLogDistinctDTO> GVshowDataChange(List<CGSSLogDistinctDTO> tmpLS_DTO)
        {
            foreach (var item in tmpLS_DTO)
            {
                if (string.IsNullOrEmpty(item.CustomID1))
                    item.GV_ISUpload = "尚未上傳";
                else
                {
                    item.GV_ISUpload = "已上傳";
                    if (!string.IsNullOrEmpty(item.Status) && item.Status == "OK")
                        item.GV_UploadStauus = "成功";
                    else
                    {
                        if (string.IsNullOrEmpty(item.Status))
                            item.GV_UploadStauus = "待回應";
                        else
                        {
                            item.GV_UploadStauus = "失敗";
                            // A status that is not JSON of this shape is shown as it is, and an
                            // empty failure list leaves no message.
                            try
                            {
                                var tmpJ = JsonConvert.DeserializeObject<Response_errorStatus_Message>(item.Status);                                
                                if (tmpJ.IsCompleted && tmpJ.Failures.Count > 0)                                    
                                {
                                    List<Failures> itemlists = new List<Failures>();
                                    // The first failure entry is turned back into text with
                                    // ToString and parsed as a list of Failures; only the first
                                    // item's Description is shown.
                                    var strResult = tmpJ.Failures.FirstOrDefault().ToString();
                                    itemlists = JsonConvert.DeserializeObject<List<Failures>>(strResult);
                                    item.GV_CanUploadStatusErrorMessage = itemlists?.FirstOrDefault()?.Description;
                                }
                            }
                            catch (JsonException)
                            {
                                item.GV_CanUploadStatusErrorMessage = item.Status;
                            }
                                
                        }
                    }
                }
            }                
            return tmpLS_DTO;
        }
        protected void btnSendXml_Click(object sender, EventArgs e)
        {
            List<string> tmpCustomID = new List<string>();
            // On postback, Rows holds only the page rendered last time, so only ticks on that page
            // are sent. Each row must yield Select and CustomID entries, or the indexer throws
            // KeyNotFoundException.
            foreach (GridViewRow row in GridView1.Rows)
            {
                var pairs = new Dictionary<string, string>();
                row.GetControlsValue(pairs);
                if (pairs["Select"].ToString().ToLower().Equals("true"))
                {
                    var value = pairs["CustomID"].ToString();
                    //获取选中行的CustomID
                    tmpCustomID.Add(value);
                }
            }
            if (tmpCustomID.Count() > 0)
            {
                // The state of the first checkbox item is passed to DoTransData as its boolean
                // option.
                var tmpbool = this.chkIscheck.Items[0].Selected;
                string tmpconnectionString = ConfigExt.GetConnectionString("SqlDbConnStr");
                new CGSSDataTransferBiz01().DoTransData(tmpconnectionString, Session["default_Year"].atoi(), tmpCustomID, tmpbool);
                // The confirmation appears whenever DoTransData returns without throwing; it does
                // not reflect the remote result.
                MyLibrary.JavaScriptExt.Alert("已送出XML資料");
            }
            else
                MyLibrary.JavaScriptExt.Alert("尚未選取上傳資料");
        }
        protected void btnSearchXml_Click(object sender, EventArgs e)
        {
            string tmpconnectionString = ConfigExt.GetConnectionString("SqlDbConnStr");
            // Refreshes stored statuses for the whole year. The grid shows any update when
            // PreRender re-queries in this same request.
            new CGSSDataTransferBiz01().DoSearchStatus(tmpconnectionString, Session["default_Year"].atoi());            
                MyLibrary.JavaScriptExt.Alert("已更新資料，若尚未更新則伺服器尚在處理中");
        }
        protected void btnSendXmlDelete_Click(object sender, EventArgs e)
        {
            List<string> tmpCustomID = new List<string>();
            foreach (GridViewRow row in GridView1.Rows)
            {
                var pairs = new Dictionary<string, string>();
                row.GetControlsValue(pairs);
                if (pairs["Select"].ToString().ToLower().Equals("true"))
                {
                    
                    var value = pairs["CustomID"].ToString();

                    //获取选中行的CustomID
                    tmpCustomID.Add(value);
                }
            }
            // Unlike sending, no message is shown either when nothing is ticked or after deleting.
            if (tmpCustomID.Count() > 0)
            {
                string tmpconnectionString = ConfigExt.GetConnectionString("SqlDbConnStr");
                new CGSSDataTransferBiz01().DeleteTransData(tmpconnectionString, Session["default_Year"].atoi(), tmpCustomID);
            }
        }
        /// <summary>
        /// Builds an ROC-style date by printing t1's year minus 1911, so a year of 2024 prints as
        /// 113年. Any conversion error returns an empty string instead of throwing.
        /// </summary>
        public string ADtoToTaiwan(string tmpDate)
        {
            try
            {
                var t0 = Convert.ToDateTime(tmpDate);

                DateTime t1;
                DateTimeExt.IsValidDateTime(t0.ToTaiwanCalendar(), out t1);
                string showString = (t1.Year - 1911) + "年" + t1.Month + "月" + t1.Day + "日";
                return showString;
            }
            catch { return ""; }
            
        }
    }
    /// <summary>
    /// A separate page class with only a form field and an empty Page_Load; it shares nothing with
    /// Default.
    /// </summary>
    public class WebForm1 : System.Web.UI.Page
    {
        protected System.Web.UI.HtmlControls.HtmlForm form1;
        protected void Page_Load(object sender, EventArgs e)
        {
        }
    }
}
