/*
 * Holds the Default page's settings, with PageSize set to 10 when an instance is constructed.
 */
using System;

namespace CGSSDataTransfer.Web.ViewModels.FrmCGSSDataTransfer_CGSSDataTransfer
{
    /// <summary>
    /// Default.aspx 的預設值
    /// </summary>
    [Serializable]
    public class DefaultPageSettingViewModel
    {
        public DefaultPageSettingViewModel()
        {
            PageSize = 10;
        }
        public int PageSize { get; set; }
    }
   
}
