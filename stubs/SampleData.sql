-- Sample data for the stand-ins, loaded by the SQL Server stand-in at start (run.sh):
-- the CGSS service stand-in on this machine, its account, and the cases of 2023 (and one of 2022).
INSERT INTO CGSSParameter (ParemeterName, Data1, Data2, Data3, Enable) VALUES
 (N'Url_auth', N'http://127.0.0.1:18090/auth', N'account', N'password', N'1'),
 (N'Url_upload', N'http://127.0.0.1:18090/upload', N'access_token', N'upload_id', N'1'),
 (N'Url_uploadstatus', N'http://127.0.0.1:18090/uploadstatus', N'access_token', N'upload_id', N'1'),
 (N'CGSS_account', N'cgss-demo', N'demo-pass', NULL, N'1')
GO
INSERT INTO CGSSCase (CustomID, ApplyDate, Fund_Name, Fund_Year, Fund_Category, Organization_Name, Organization_ID, Organization_Type, Subject,
  StartDate, EndDate, Budget_Total, Budget_SelfProvided, Budget_Applied, ExternalSubsidy_UnitName_Amount, AccountingReport, AuditAgency,
  Approval_Reference, Approval_Date, Confirm_Date, Confirm_Amount, Payment_Date, Payment_SourceFund_Name, Payment_SourceFund_Year,
  Payment_SourceFund_Category, Verify_Date, Verify_Amount, 核准狀態, 不核准原因, 階段) VALUES
 (N'A2023-001', N'2023/01/10', N'文化發展基金', 2023, 1, N'青山社區協會', N'10000001', 2, N'社區藝術節', N'2023/03/01', N'2023/06/30', 150000, 50000, 100000,
  N'<row>縣政府,20000</row><row>鄉公所,10000</row>', N'成果報告', N'文化局', N'府文字第1120001號', N'2023/02/01', N'2023/02/10', 100000,
  N'<row>2023/04/01,文化發展基金,60000</row><row>2023/07/15,文化發展基金,40000</row>', N'文化發展基金', 2023, 1, N'2023/08/01', 98000, N'核准', NULL, N'結案'),
 (N'A2023-002', N'2023/01/12', N'文化發展基金', 2023, 1, N'綠水文教基金會', N'10000002', 3, N'兒童讀書會', N'2023/04/01', N'2023/09/30', 80000, 30000, 50000,
  NULL, NULL, NULL, N'府文字第1120002號', N'2023/02/03', N'2023/02/12', 50000, NULL, NULL, NULL, NULL, NULL, NULL, N'核准', NULL, N'執行中'),
 (N'A2023-003', N'2023/01/15', N'青年創業基金', 2023, 2, N'晨光青年會', N'10000003', 2, N'青年創業講座', N'2023/05/01', N'2023/05/31', 40000, 10000, 30000,
  NULL, NULL, NULL, NULL, NULL, NULL, 0, NULL, NULL, NULL, NULL, NULL, NULL, N'核准', NULL, N'執行中'),
 (N'A2023-004', N'2023/02/01', N'青年創業基金', 2023, 2, N'北港商圈發展協會', N'10000004', 2, N'商圈導覽培訓', N'2023/06/01', N'2023/08/31', 60000, 20000, 40000,
  N'<row>經濟部,5000</row>', NULL, NULL, N'府經字第1120004號', N'2023/03/01', N'2023/03/05', 40000, NULL, NULL, NULL, NULL, NULL, NULL, N'核准', NULL, N'執行中'),
 (N'A2023-005', N'2023/02/05', N'文化發展基金', 2023, 1, N'南屏合唱團', N'10000005', 3, N'合唱音樂會', N'2023/07/01', N'2023/07/31', 90000, 40000, 50000,
  NULL, NULL, NULL, NULL, NULL, N'2023/03/10', 50000, NULL, NULL, NULL, NULL, NULL, NULL, N'核准', NULL, N'執行中'),
 (N'A2023-006', N'2023/02/10', N'環境保育基金', 2023, 3, N'海岸守護聯盟', N'10000006', 2, N'淨灘行動', N'2023/04/22', N'2023/04/22', 20000, 5000, 15000,
  NULL, NULL, NULL, NULL, NULL, N'2023/03/12', 15000, NULL, NULL, NULL, NULL, NULL, NULL, N'核准', NULL, N'結案'),
 (N'A2023-007', N'2023/02/15', N'環境保育基金', 2023, 3, N'西河生態協會', N'10000007', 2, N'濕地調查', N'2023/05/01', N'2023/10/31', 70000, 20000, 50000,
  NULL, NULL, NULL, NULL, NULL, NULL, 0, NULL, NULL, NULL, NULL, NULL, NULL, N'不核准', N'經費編列不符規定', N'退件'),
 (N'A2023-008', N'2023/02/20', N'文化發展基金', 2023, 1, N'東岳劇團', N'10000008', 3, N'', N'2023/06/01', N'2023/06/30', 50000, 20000, 30000,
  NULL, NULL, NULL, NULL, NULL, NULL, 0, NULL, NULL, NULL, NULL, NULL, NULL, N'核准', NULL, N'執行中'),
 (N'A2023-009', N'2023/03/01', N'青年創業基金', 2023, 2, N'新竹創客協會', N'10000009', 2, N'創客工作坊', N'2023/08/01', N'2023/08/31', 30000, 10000, 20000,
  NULL, NULL, NULL, NULL, NULL, NULL, 0, NULL, NULL, NULL, NULL, NULL, NULL, N'核准', NULL, N'執行中'),
 (N'A2023-010', N'2023/03/05', N'文化發展基金', 2023, 1, N'山城文史工作室', N'10000010', 2, N'老街口述歷史', N'2023/09/01', N'2023/12/31', 45000, 15000, 30000,
  NULL, NULL, NULL, NULL, NULL, NULL, 0, NULL, NULL, NULL, NULL, NULL, NULL, N'核准', NULL, N'執行中'),
 (N'A2023-011', N'2023/03/10', N'環境保育基金', 2023, 3, N'綠色校園聯盟', N'10000011', 3, N'校園植樹', N'2023/10/01', N'2023/10/31', 25000, 5000, 20000,
  NULL, NULL, NULL, NULL, NULL, NULL, 0, NULL, NULL, NULL, NULL, NULL, NULL, N'審核中', NULL, N'審查'),
 (N'A2023-012', N'2023/03/15', N'青年創業基金', 2023, 2, N'港都青年會', N'10000012', 2, N'青年市集', N'2023/11/01', N'2023/11/30', 35000, 15000, 20000,
  NULL, NULL, NULL, NULL, NULL, NULL, 0, NULL, NULL, NULL, NULL, NULL, NULL, N'核准', NULL, N'執行中'),
 (N'A2022-001', N'2022/03/01', N'文化發展基金', 2022, 1, N'青山社區協會', N'10000001', 2, N'社區市集', N'2022/05/01', N'2022/05/31', 30000, 10000, 20000,
  NULL, NULL, NULL, NULL, NULL, NULL, 0, NULL, NULL, NULL, NULL, NULL, NULL, N'核准', NULL, N'結案')
GO
-- A2023-007 was uploaded and accepted before it was turned down.
INSERT INTO CGSSLog (CustomID, UploadDateTime, UploadData, Status, StatusSearchDateTime, UploadID, UpLoadSuccessful, Action) VALUES
 (N'A2023-007', '2023-03-01 10:00:00', N'<Import><Application CustomID="A2023-007" /></Import>', N'OK', '2023-03-01 12:00:00', N'sample-upload-007', N'1', N'1')
GO
INSERT INTO CGSSLogDistinct (CustomID, UploadDateTime, UploadData, Status, StatusSearchDateTime, UploadID, UpLoadSuccessful, Action) VALUES
 (N'A2023-007', '2023-03-01 10:00:00', N'<Import><Application CustomID="A2023-007" /></Import>', N'OK', '2023-03-01 12:00:00', N'sample-upload-007', N'1', N'1')
GO
INSERT INTO CGSSNonUpload (CustomID, Enable) VALUES (N'A2023-009', 1)
GO
INSERT INTO CGSSCustomIDModify (CustomIDOld, CustomIDNew) VALUES (N'A2023-010', N'A2023-010-R')
GO
