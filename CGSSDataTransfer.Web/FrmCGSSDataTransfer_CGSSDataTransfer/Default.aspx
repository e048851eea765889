<%@ Page Language="C#" AutoEventWireup="true" Inherits="CGSSDataTransfer.Web.FrmCGSSDataTransfer_CGSSDataTransfer.Default" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <meta charset="utf-8" />
    <title>CGSS 資料傳輸</title>
</head>
<body>
    <form id="form1" runat="server">
        <input type="hidden" id="hdfMenuID" runat="server" />
        <asp:Panel ID="pnlSearch" runat="server">
            <asp:TextBox ID="txttsbApplyWordNum" runat="server" placeholder="案號" />
            <asp:TextBox ID="txtOrganization" runat="server" placeholder="單位" />
            <asp:TextBox ID="txtFundName" runat="server" placeholder="基金" />
            <asp:TextBox ID="txtSubject" runat="server" placeholder="計畫名稱" />
            <asp:DropDownList ID="ddlSearchUpdateStatus" runat="server">
                <asp:ListItem Text="全部" Value="0" />
                <asp:ListItem>尚未上傳</asp:ListItem>
                <asp:ListItem>已上傳</asp:ListItem>
                <asp:ListItem>成功</asp:ListItem>
                <asp:ListItem>待回應</asp:ListItem>
                <asp:ListItem>失敗</asp:ListItem>
            </asp:DropDownList>
        </asp:Panel>
        <asp:Button ID="btnSearch" runat="server" Text="查詢" OnClick="btnSearch_Click" />
        <asp:Button ID="btnSearchClear" runat="server" Text="清除" OnClick="btnSearchClear_Click" />
        <p>
            <asp:Label ID="Label1" runat="server" Text="選取案件後送出：" />
            <asp:CheckBoxList ID="chkIscheck" runat="server" RepeatLayout="Flow">
                <asp:ListItem Text="與上次上傳資料比對" Selected="True" />
            </asp:CheckBoxList>
            <asp:Button ID="btnSendXml" runat="server" Text="送出XML" OnClick="btnSendXml_Click" />
            <asp:Button ID="btnSearchXml" runat="server" Text="查詢XML結果" OnClick="btnSearchXml_Click" />
            <asp:Button ID="btnSendXmlDelete" runat="server" Text="送出取消" OnClick="btnSendXmlDelete_Click" />
            <asp:Button ID="btnSearch2" runat="server" Text="重新查詢" OnClick="btnSearch2_Click" />
        </p>
        <asp:GridView ID="GridView1" runat="server" AutoGenerateColumns="false">
            <Columns>
                <asp:TemplateField HeaderText="選取">
                    <ItemTemplate>
                        <asp:CheckBox ID="chkSelect" runat="server" />
                        <asp:HiddenField ID="hdfCustomID" runat="server" Value='<%# Eval("CustomID") %>' />
                    </ItemTemplate>
                </asp:TemplateField>
                <asp:BoundField DataField="CustomID" HeaderText="案號" />
                <asp:BoundField DataField="Organization_Name" HeaderText="單位" />
                <asp:BoundField DataField="Fund_Name" HeaderText="基金" />
                <asp:BoundField DataField="Subject" HeaderText="計畫名稱" />
                <asp:TemplateField HeaderText="申請日期">
                    <ItemTemplate><%# ADtoToTaiwan((string)Eval("ApplyDate")) %></ItemTemplate>
                </asp:TemplateField>
                <asp:BoundField DataField="GV_ISUpload" HeaderText="上傳" />
                <asp:BoundField DataField="GV_UploadStauus" HeaderText="結果" />
                <asp:BoundField DataField="GV_CanUploadStatusErrorMessage" HeaderText="錯誤訊息" />
                <asp:BoundField DataField="UploadDateTime" HeaderText="上傳時間" />
            </Columns>
        </asp:GridView>
        <asp:Panel ID="divPagination" runat="server" />
    </form>
    <script>
        // Page links from the pager's PageIndex, PageSize and ItemsCount attributes.
        var pager = document.getElementById('divPagination');
        var pages = Math.ceil(pager.getAttribute('ItemsCount') / pager.getAttribute('PageSize'));
        for (var i = 0; i < pages; i++) {
            var link = document.createElement(i == pager.getAttribute('PageIndex') ? 'b' : 'a');
            link.href = '?pageIndex=' + i + '&selectedIndex=' + i;
            link.textContent = ' ' + (i + 1) + ' ';
            pager.appendChild(link);
        }
    </script>
</body>
</html>
