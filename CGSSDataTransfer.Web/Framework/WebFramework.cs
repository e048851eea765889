using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace Core.BaseForm
{
    /// <summary>The pages' base Page.</summary>
    public class basePage : Page
    {
    }
}

namespace Core.Model
{
    public class PageBar
    {
        public int PageSize { get; set; }
        public int PageIndex { get; set; }
        public int ItemsCount { get; set; }
        public int SelectedIndex { get; set; }
    }
}

namespace MyLibrary
{
    public static class JavaScriptExt
    {
        /// <summary>Shows an alert on the current page once it loads.</summary>
        public static void Alert(string message)
        {
            Page page = (Page)HttpContext.Current.Handler;
            page.ClientScript.RegisterStartupScript(page.GetType(), "alert" + Guid.NewGuid().ToString("N"),
                "alert('" + HttpUtility.JavaScriptStringEncode(message) + "');", true);
        }
    }

    public static class WebPage
    {
        /// <summary>A new T whose properties are overridden by the appSettings keys "pageName.Property".</summary>
        public static T GetPageSettingsByModel<T>(string pageName) where T : new()
        {
            T model = new T();
            foreach (var p in typeof(T).GetProperties())
            {
                string value = ConfigurationManager.AppSettings[pageName + "." + p.Name];
                if (value != null && p.CanWrite)
                    p.SetValue(model, Convert.ChangeType(value, p.PropertyType, CultureInfo.InvariantCulture));
            }
            return model;
        }
    }

    public static class QueryString
    {
        /// <summary>The query-string value of the current request, trimmed and HTML-encoded when asked.</summary>
        public static string GetValue(string name, bool isEncode)
        {
            string value = HttpContext.Current.Request.QueryString[name];
            if (value == null)
                return null;
            return isEncode ? HttpUtility.HtmlEncode(value.Trim()) : value;
        }

        /// <summary>The text as a whole number; 0 when missing or not a number.</summary>
        public static int GetInt(this string value)
        {
            int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int result);
            return result;
        }
    }
}

namespace shareFunction01
{
    public static class DataFunc
    {
        /// <summary>Empties the text boxes and resets the drop-downs of the collection, nested ones too.</summary>
        public static void ClearCtrlsData(ControlCollection controls)
        {
            foreach (Control c in controls)
            {
                if (c is TextBox box)
                    box.Text = "";
                else if (c is DropDownList list)
                    list.ClearSelection();
                ClearCtrlsData(c.Controls);
            }
        }
    }

    public static class ControlExt
    {
        /// <summary>
        /// Walks the control tree and stores each input's value under its ID less its three-letter
        /// prefix: txtSubject gives Subject, chkSelect gives Select, hdfCustomID gives CustomID.
        /// </summary>
        public static void GetControlsValue(this Control parent, Dictionary<string, string> values)
        {
            foreach (Control c in parent.Controls)
            {
                string value = null;
                if (c is TextBox box) value = box.Text;
                else if (c is DropDownList list) value = list.SelectedValue;
                else if (c is CheckBox check) value = check.Checked.ToString();
                else if (c is HiddenField hidden) value = hidden.Value;
                else if (c is HtmlInputHidden input) value = input.Value;
                else if (c is Label label) value = label.Text;
                if (value != null && c.ID != null && c.ID.Length > 3)
                    values[c.ID.Substring(3)] = value;
                c.GetControlsValue(values);
            }
        }
    }
}

namespace ToolsFun
{
    public static class DBConver
    {
        /// <summary>A database error text made fit for one alert line.</summary>
        public static string ToErrorMsg(string message)
        {
            return (message ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
        }
    }

    public static class DateTimeExt
    {
        private static readonly TaiwanCalendar Taiwan = new TaiwanCalendar();

        /// <summary>
        /// True when the text is a date, read as a Taiwan (Minguo) date when its year is below 1000
        /// ("112/05/01" gives 2023-05-01).
        /// </summary>
        public static bool IsValidDateTime(string text, out DateTime result)
        {
            result = DateTime.MinValue;
            string[] parts = (text ?? "").Split('/', '-');
            if (parts.Length == 3 && int.TryParse(parts[0], out int year) && year > 0 && year < 1000
                && int.TryParse(parts[1], out int month) && int.TryParse(parts[2], out int day))
            {
                try { result = new DateTime(year, month, day, Taiwan); return true; }
                catch (ArgumentException) { return false; }
            }
            return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out result);
        }

        /// <summary>The date in the Taiwan (Minguo) calendar as yyy/MM/dd: 2023-05-01 gives 112/05/01.</summary>
        public static string ToTaiwanCalendar(this DateTime date)
        {
            return Taiwan.GetYear(date) + "/" + date.Month.ToString("00") + "/" + date.Day.ToString("00");
        }
    }
}
